// Stand-in for the maker's editor window: it shows the command line it was handed.
using System.Windows;
using NationalInstruments.VeriStand.Internal;

namespace NationalInstruments.VeriStand.StimulusEditor
{
    public partial class StimulusProfileEditorUI : Window
    {
        public StimulusProfileEditorUI()
        {
            InitializeComponent();
        }

        public void ProcessCommandLine()
        {
            CommandLineText.Text = EnvironmentUtilities.CommandLine;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The first launch's command line is never queued to the server, so the window
            // takes it here.
            ProcessCommandLine();
            // Nothing else closes the splash screen that Main showed.
            CommonUI.SplashScreen.Singleton.Close();
        }
    }
}
