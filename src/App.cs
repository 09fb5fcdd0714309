/*
 * Makes the stimulus profile editor run as a single instance. The first launch becomes a server
 * that owns a named memory-mapped file, and later launches write their command line into it and
 * exit. A named mutex serializes launches, so only one process at a time checks for, creates or
 * writes to the mapping. The server thread queues each received line, a pool task hands lines one
 * at a time to the WPF dispatcher, and the App reprocesses the command line in the open window.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using Divelements.SandDock;
using NationalInstruments.VeriStand.CommonUI;
using NationalInstruments.VeriStand.Internal;

namespace NationalInstruments.VeriStand.StimulusEditor
{
    class App : System.Windows.Application
    {
        private const string ExceptionWindowTitle = "An error occurred";
        private const string MemoryMappedFileName = "National Instruments StimulusProfileEditor Memory Mapped File";
        private const int MemoryMappedFileSize = 8192;

        private static readonly AutoResetEvent StartProcessing = new AutoResetEvent(false);
        private static readonly AutoResetEvent ProcessingCompleted = new AutoResetEvent(false);
        /// <summary>
        /// Holds lines read by the server thread. On shutdown a null entry is added so that a
        /// blocked Take wakes up.
        /// </summary>
        private static readonly BlockingCollection<string> CommandLinesToProcess = new BlockingCollection<string>();
        private static readonly AutoResetEvent ServerInitialized = new AutoResetEvent(false);
        private static readonly ManualResetEvent ShutdownServer = new ManualResetEvent(false);
        /// <summary>
        /// Named, so the client and server processes share this event. A client sets it after
        /// writing, and the server answers with MessageReceived.
        /// </summary>
        private static readonly EventWaitHandle MessageSent = new EventWaitHandle(false, EventResetMode.AutoReset, "MessageSent");
        private static readonly EventWaitHandle MessageReceived = new EventWaitHandle(false, EventResetMode.AutoReset, "MessageReceived");

        [STAThread]
        private static void Main()
        {
            CommonUI.SplashScreen.Singleton.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            if (LicenseUtilities.LicenseDialog() == LicenseStatus.Uninitialized)
            {
                return;
            }

            using (Mutex clientMutex = new Mutex(false, "StimulusProfileEditorClientMutex"))
            {
                bool createdServer = false;
                Thread serverThread = null;
                try
                {
                    try
                    {
                        // If an earlier holder died without releasing, the wait still grants
                        // ownership, so the exception is ignored.
                        clientMutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                    }

                    // No existing mapping means no server is running, so this process becomes the
                    // server. Otherwise it forwards its own command line and exits.
                    using (MemoryMappedFile mmf = OpenExisting())
                    {
                        if (mmf == null)
                        {
                            CommonUI.SplashScreen.Singleton.Show();
                            serverThread = StartServer();
                            createdServer = true;
                        }
                        else
                        {
                            SendMessageToServer(mmf, Environment.CommandLine);
                        }
                    }
                }
                finally
                {
                    clientMutex.ReleaseMutex();
                }

                if (createdServer)
                {
                    new App(new Uri($"pack://application:,,,/{typeof(StimulusProfileEditorUI).Assembly.GetName().Name};component/{typeof(StimulusProfileEditorUI).Name}.xaml", UriKind.Absolute));
                    try
                    {
                        // Keeps later launches out until the mapping is gone, so that none opens
                        // it while no server is left to answer.
                        clientMutex.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                    }

                    // Stops the server loop, which disposes the mapping as it returns. Join waits
                    // for that before the mutex is released.
                    ShutdownServer.Set();
                    serverThread.Join();
                    clientMutex.ReleaseMutex();
                }
            }
        }

        private static Thread StartServer()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Waits until the App has been constructed, so that Current is not null when
                    // the first command line comes in.
                    StartProcessing.WaitOne();
                    while (!CommandLinesToProcess.IsCompleted)
                    {
                        // Blocks until the server thread adds a line.
                        string commandLineInfo = CommandLinesToProcess.Take();
                        Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            (Current as App)?.ProcessCommandLine(commandLineInfo);
                            ProcessingCompleted.Set();
                        }), DispatcherPriority.Normal);
                        // Waits until the dispatcher has handled this line, so lines are processed
                        // one at a time in arrival order.
                        ProcessingCompleted.WaitOne();
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            });

            Thread serverThread = new Thread(ServerMain);
            serverThread.Start();
            // Returns only once the mapping exists, so Main releases the mutex only after later
            // launches can find it.
            ServerInitialized.WaitOne();
            return serverThread;
        }

        private static void ServerMain(object state)
        {
            MemoryMappedFile mmf = null;
            try
            {
                mmf = MemoryMappedFile.CreateNew(MemoryMappedFileName, MemoryMappedFileSize);
                ServerInitialized.Set();
                while (true)
                {
                    // Index 0 is ShutdownServer, so a shutdown request wins over a message when
                    // both are signalled.
                    if (WaitHandle.WaitAny(new[] { ShutdownServer, MessageSent }) == 0)
                    {
                        CommandLinesToProcess.Add(null);
                        CommandLinesToProcess.CompleteAdding();
                        return;
                    }

                    MemoryMappedViewStream messageStream = mmf.CreateViewStream();
                    // Reads the first line the client wrote from offset 0 of the view.
                    string message = new StreamReader(messageStream).ReadLine();
                    CommandLinesToProcess.Add(message);

                    using (StreamWriter streamWriter = new StreamWriter(messageStream))
                    {
                        // Overwrites the first byte of the mapping with a zero before
                        // acknowledging. Disposing the writer also disposes the view stream.
                        streamWriter.BaseStream.Seek(0, SeekOrigin.Begin);
                        streamWriter.Write((char)0);
                        streamWriter.Flush();
                    }

                    // Lets the waiting client return, and with it release the mutex for the next
                    // launch.
                    MessageReceived.Set();
                }
            }
            finally
            {
                mmf?.Dispose();
            }
        }

        private static MemoryMappedFile OpenExisting()
        {
            try
            {
                // Write access is required because the client writes its command line into the
                // view.
                return MemoryMappedFile.OpenExisting(MemoryMappedFileName, MemoryMappedFileRights.ReadWrite);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        private static void SendMessageToServer(MemoryMappedFile mmf, string commandLine)
        {
            using (StreamWriter messenger = new StreamWriter(mmf.CreateViewStream()))
            {
                messenger.WriteLine(commandLine);
                messenger.Flush();
            }

            MessageSent.Set();
            // Holds the client until the server has copied the line. Because the caller still
            // holds the mutex, no other client can overwrite the mapping meanwhile.
            MessageReceived.WaitOne();
        }

        /// <summary>
        /// Accepts a relative path to the startup XAML.
        /// </summary>
        public App(string selection) : this(new Uri(selection, UriKind.Relative))
        {
        }

        public App(Uri selection)
        {
            DockSite.ActivateProduct("<SANDDOCK_LICENSE_KEY>");
            StartupUri = selection;
            DispatcherUnhandledException += UnhandledException;
            // Lets the queue task start taking lines. The work it posts to the dispatcher runs
            // once Run starts the message loop.
            StartProcessing.Set();
            Run();
        }

        internal void ProcessCommandLine(string updatedCommandLine)
        {
            // The null shutdown entry and empty lines keep the current command line.
            if (!String.IsNullOrEmpty(updatedCommandLine))
            {
                EnvironmentUtilities.UpdateCommandLine(updatedCommandLine);
            }

            if (Current.MainWindow is StimulusProfileEditorUI ui)
            {
                ui.ProcessCommandLine();

                // Restores a minimized window so that the relaunch brings the editor into view.
                if (ui.WindowState == WindowState.Minimized)
                {
                    ui.WindowState = WindowState.Maximized;
                }
            }
        }

        private void UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageDialog.ShowException(e.Exception, ExceptionWindowTitle);
            // Marks the exception handled after showing it, so the application keeps running
            // instead of terminating.
            e.Handled = true;
        }
    }
}
