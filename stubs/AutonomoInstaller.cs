// Stand-in for the Autonomo installer that setup downloads and runs (the real one is not in this
// repository): writes the arguments it was started with, one per line, to the file that
// INSTALLER_ARGS_FILE names, and exits with INSTALLER_EXIT_CODE (0 when unset).
using System;
using System.IO;

static class AutonomoInstaller
{
    static int Main(string[] args)
    {
        string argsFile = Environment.GetEnvironmentVariable("INSTALLER_ARGS_FILE");
        if (!string.IsNullOrEmpty(argsFile))
            File.WriteAllLines(argsFile, args);

        int exitCode;
        int.TryParse(Environment.GetEnvironmentVariable("INSTALLER_EXIT_CODE"), out exitCode);
        return exitCode;
    }
}
