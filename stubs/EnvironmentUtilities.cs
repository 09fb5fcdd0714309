// Stand-in for the maker's environment helpers: holds the command line that the editor window
// works from.
using System;

namespace NationalInstruments.VeriStand.Internal
{
    public static class EnvironmentUtilities
    {
        // Starts from this process's own command line. Later launches replace it through App.
        public static string CommandLine { get; private set; } = Environment.CommandLine;

        public static void UpdateCommandLine(string commandLine)
        {
            CommandLine = commandLine;
        }
    }
}
