// Stand-in for the .NET Desktop Runtime installer (windowsdesktop-runtime-<major>-win-x64.exe): with
// /install it records the runtime as installed the way the real one does, a value named <major>.0.0
// under HKLM\SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App
// (Mono's registry), <major> taken from its own file name, and exits 0.
using System;
using System.IO;
using Microsoft.Win32;

static class WindowsDesktopRuntime
{
    static int Main(string[] args)
    {
        // Ignores /quiet and /norestart, which the real installer honours.
        if (Array.IndexOf(args, "/install") < 0)
            return 0;

        string major = Path.GetFileName(typeof(WindowsDesktopRuntime).Assembly.Location).Split('-')[2];
        using (RegistryKey reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey key = reg.CreateSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App"))
        {
            key.SetValue(major + ".0.0", 1, RegistryValueKind.DWord);
        }
        return 0;
    }
}
