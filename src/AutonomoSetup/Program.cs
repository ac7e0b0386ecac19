/*
 * Bootstraps an install or uninstall. It parses the command line into CLI or GUI mode, takes a
 * named mutex so one instance runs per session, then runs a fixed sequence of steps and returns a
 * numeric exit code. In CLI mode Main calls RunSetupSteps directly. In GUI mode
 * RunWithProgressForm runs the same steps on a background thread while the UI thread pumps the
 * progress form, and the two threads share only the form and a captured result variable. The steps
 * fetch the release manifest once, compare this executable's SHA-256 against it, install the .NET
 * 8 and .NET 10 desktop runtimes when absent, download the installer and run it with the original
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AutonomoSetup
{
    class Program
    {
        /// <summary>
        /// Process exit codes grouped by tens per phase. A launched installer's own exit code is
        /// returned unchanged, in the same integer range as these values.
        /// </summary>
        private enum SetupErrorCode
        {
            None = 0,
            InvalidCommandLine = 10,
            AlreadyRunning = 20,
            SetupUpdateCheckFailed = 30,
            SetupOutdated = 31,
            Dotnet8RuntimeInstallFailed = 40,
            Dotnet10RuntimeInstallFailed = 41,
            InstallerDownloadFailed = 50,
            InstallerLaunchFailed = 60,
        }

        /// <summary>
        /// Immutable outcome passed from each step back up to Main, which only uses ExitCode.
        /// </summary>
        private readonly struct SetupOperationResult
        {
            public bool Success { get; }
            public int ExitCode { get; }
            public string Message { get; }

            public SetupOperationResult(bool success, int exitCode, string message)
            {
                Success = success;
                ExitCode = exitCode;
                Message = message;
            }

            public static SetupOperationResult Ok(string message = "Setup completed successfully")
            {
                return new SetupOperationResult(true, 0, message);
            }

            public static SetupOperationResult Fail(SetupErrorCode errorCode, string message)
            {
                return new SetupOperationResult(false, (int)errorCode, message);
            }

            /// <summary>
            /// Zero maps to success, and any other value is kept verbatim: 1603, for example,
            /// becomes a failed result with ExitCode 1603.
            /// </summary>
            public static SetupOperationResult FromInstallerExitCode(int exitCode)
            {
                return new SetupOperationResult(exitCode == 0, exitCode,
                    exitCode == 0 ? "Installer completed successfully" : "Installer exited with a failure code");
            }
        }

        /// <summary>
        /// The Local\ prefix scopes the mutex to the current logon session, so instances in
        /// different sessions do not block each other.
        /// </summary>
        private const string SingleInstanceMutexName = @"Local\Talvidex.Autonomo.Setup";
        /// <summary>
        /// These URLs are read from appSettings once, in the static initializer, and fall back to
        /// the built-in defaults when a key is absent.
        /// </summary>
        private static readonly string Dotnet8RuntimeUrl = ConfigurationManager.AppSettings["Dotnet8RuntimeUrl"] ?? "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe";
        private static readonly string Dotnet10RuntimeUrl = ConfigurationManager.AppSettings["Dotnet10RuntimeUrl"] ?? "https://aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x64.exe";
        private static readonly string ManifestUrl = ConfigurationManager.AppSettings["ManifestUrl"] ?? "https://releases.talvidex.com/latest/manifest.json";
        /// <summary>
        /// The set is case-insensitive and ParseCommandLine also lowercases, so --INSTALL is
        /// accepted.
        /// </summary>
        private static readonly HashSet<string> ValidCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "--install", "--uninstall"
        };

        /// <summary>
        /// Options honoured in both modes. A key found in neither this set nor CliOnlyOptions makes
        /// ParseCommandLine reject the whole command line.
        /// </summary>
        private static readonly HashSet<string> CommonOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "LOGFILE"
        };

        /// <summary>
        /// These only take effect when a command is given; in GUI mode they are dropped into
        /// IgnoredOptions. They still reach the installer, because RunInstaller receives the raw
        /// argument array.
        /// </summary>
        private static readonly HashSet<string> CliOnlyOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "USERNAME", "PASSWORD", "CATEGORY", "SUBCATEGORY", "RELEASE_CHANNEL", "AUTO_UPDATE", "ASSETGROUP",
            "CURRENTUSER", "AUTONOMOMODE", "APIHOST", "CHECKINFREQ", "OBSWINDOW", "ENABLEDEBUG", "APP_VERSION",
            "SKIPSETUPUPDATECHECK", "INSTALLERURL"
        };

        private const int SW_HIDE = 0;

        /// <summary>
        /// Used only in GUI mode, to hide the console window the process may have been started
        /// with.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Derived from the parsed options by ParseSetupOptions just before the steps run.
        /// </summary>
        private class SetupOptions
        {
            public bool SkipSetupUpdateCheck { get; set; }
            public string InstallerUrlOverride { get; set; }
        }

        /// <summary>
        /// A non-null ErrorMessage marks a rejected command line. Args always holds the untouched
        /// original array, which is later forwarded to the installer.
        /// </summary>
        private sealed class ParsedCommandLine
        {
            public string[] Args { get; set; } = Array.Empty<string>();
            public bool IsCliMode { get; set; } = false;
            public string Command { get; set; } = string.Empty;
            public Dictionary<string, string> Options { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Only filled in GUI mode, with CLI-only keys that were supplied but will not be
            /// honoured.
            /// </summary>
            public List<string> IgnoredOptions { get; set; } = new List<string>();
            public SetupErrorCode ErrorCode { get; set; } = SetupErrorCode.None;
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Each property is whatever ExtractManifestValue matched, and any of them can be null.
        /// </summary>
        private class ReleaseManifestInfo
        {
            public string InstallerUrl { get; set; }
            public string SetupUrl { get; set; }
            public string SetupSha256 { get; set; }
        }

        /// <summary>
        /// Lets every return in Main log the exit code inside one expression.
        /// </summary>
        private static int ReturnWithLoggedExitCode(int exitCode)
        {
            SetupLog.Write($"Setup exiting with code {exitCode}");
            return exitCode;
        }

        /// <summary>
        /// In CLI mode the message goes only to stderr and the log. In GUI mode it is logged and
        /// shown in a modal box that blocks until dismissed.
        /// </summary>
        private static void ReportStartupMessage(ParsedCommandLine commandLine, string message, MessageBoxIcon icon)
        {
            if (commandLine.IsCliMode)
            {
                LogError(message);
                return;
            }

            SetupLog.Write(message);
            MessageBox.Show(message, "Talvidex Autonomo Setup", MessageBoxButtons.OK, icon);
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Parsing comes first because LOGFILE must be known before the log is cleared or
            // written.
            ParsedCommandLine commandLine = ParseCommandLine(args);

            // Redirect the log file to %LOGFILE_DIR%\AutonomoSetup.log if
            // LOGFILE was supplied. Default is %TEMP%\AutonomoSetup.log so
            // GUI runs still produce a diagnostic file with no configuration.
            if (commandLine.Options.TryGetValue("LOGFILE", out string logPathArg))
            {
                // Only the directory of LOGFILE is used and the file name is always
                // AutonomoSetup.log, so LOGFILE=C:\logs\install.log logs to
                // C:\logs\AutonomoSetup.log. A bare file name has no directory and keeps the
                // default path.
                var logDir = Path.GetDirectoryName(logPathArg);
                if (!string.IsNullOrWhiteSpace(logDir))
                    SetupLog.SetLogPath(Path.Combine(logDir, "AutonomoSetup.log"));
            }

            // Start with a clean log so the diagnostic file reflects this
            // run only.
            SetupLog.Clear();
            var bootstrapVersion = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString(3) ?? "unknown";
            SetupLog.Write("Setup " + bootstrapVersion + " starting (" +
                (commandLine.IsCliMode ? "CLI" : "GUI") + "). Log: " + SetupLog.LogPath);

            // GUI initialisation happens before any MessageBox, so even parse-error dialogs get
            // visual styles.
            if (!commandLine.IsCliMode)
            {
                IntPtr handle = GetConsoleWindow();
                if (handle != IntPtr.Zero)
                    ShowWindow(handle, SW_HIDE);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
            }

            // Parse errors are reported only after the log is set up, so they are recorded. The
            // exit code is InvalidCommandLine (10).
            if (commandLine.ErrorMessage != null)
            {
                ReportStartupMessage(commandLine, commandLine.ErrorMessage, MessageBoxIcon.Error);
                return ReturnWithLoggedExitCode((int)commandLine.ErrorCode);
            }

            if (!commandLine.IsCliMode && commandLine.IgnoredOptions.Count > 0)
            {
                SetupLog.Write("GUI mode ignoring CLI-only options: " + string.Join(", ", commandLine.IgnoredOptions));
            }

            // This is a process-wide setting, so it is set before any WebClient opens a
            // connection.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            // Asking for initial ownership and then checking initiallyOwned shows whether another
            // instance already holds the mutex. The handle stays open for the whole run inside
            // this using block.
            using (var singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool initiallyOwned))
            {
                if (!initiallyOwned)
                {
                    ReportStartupMessage(commandLine,
                        "Autonomo Setup is already running. Close the existing instance before starting another one.",
                        MessageBoxIcon.Information);
                    return ReturnWithLoggedExitCode((int)SetupErrorCode.AlreadyRunning);
                }

                if (commandLine.IsCliMode)
                    return ReturnWithLoggedExitCode(RunSetupSteps(commandLine).ExitCode);
                else
                    return ReturnWithLoggedExitCode(RunWithProgressForm(commandLine).ExitCode);
            }
        }

        /// <summary>
        /// The UI thread must run the message loop, so the steps run on a background thread that
        /// closes the form when done. Application.Run returns once the form closes, and Join makes
        /// sure result is final before it is read. If the user closes the form early, Join still
        /// waits for the steps to finish.
        /// </summary>
        private static SetupOperationResult RunWithProgressForm(ParsedCommandLine commandLine)
        {
            var form = new SetupProgressForm();
            // Placeholder that the worker thread overwrites; the lambda captures this same
            // variable.
            var result = SetupOperationResult.Fail(SetupErrorCode.InstallerLaunchFailed, "Setup did not complete");

            var thread = new Thread(() =>
            {
                result = RunSetupSteps(commandLine, form);
                if (!form.IsDisposed)
                {
                    // Close must run on the UI thread that owns the form, hence Invoke.
                    form.Invoke(new MethodInvoker(() => form.Close()));
                }
            }) { IsBackground = true };
            thread.Start();

            Application.Run(form);
            thread.Join();
            return result;
        }

        /// <summary>
        /// Runs the steps in order and stops at the first failure: self-update check, .NET 8, .NET
        /// 10, installer download, installer run. With form null it only logs; with a form it also
        /// reports progress and errors through it.
        /// </summary>
        private static SetupOperationResult RunSetupSteps(ParsedCommandLine commandLine, SetupProgressForm form = null)
        {
            var options = ParseSetupOptions(commandLine);
            // Logs each status and mirrors it to the form when there is one.
            Action<string> setStatus = msg =>
            {
                LogInfo(msg);
                form?.SetStatus(msg);
            };
            // In GUI mode this blocks the worker thread, polling every 100 ms until the user
            // closes the form. The failure result is therefore returned only after the error has
            // been dismissed.
            Action<string> showError = msg =>
            {
                LogError(msg);
                if (form != null)
                {
                    form.ShowError(msg);
                    while (!form.IsDisposed) Thread.Sleep(100);
                }
            };

            // Fetched once and shared by the self-update check and the installer download. It is
            // null when the fetch failed, and it is fetched even when SKIPSETUPUPDATECHECK and
            // INSTALLERURL make it unnecessary; a failure then only logs.
            ReleaseManifestInfo manifestInfo = GetManifestInfo();

            if (!string.IsNullOrEmpty(options.InstallerUrlOverride))
            {
                LogInfo("  INSTALLERURL override enabled. Setup will download the installer from the provided URL.");
            }

            if (options.SkipSetupUpdateCheck)
            {
                LogInfo("  SKIPSETUPUPDATECHECK enabled. Skipping setup self-update hash validation.");
            }
            else
            {
                setStatus("Checking for updates...");
                // CheckSetupVersion returns -1 when the manifest is unreachable, 1 when the hash
                // differs, and 0 on a match or when no comparison is possible.
                int versionCheckResult = CheckSetupVersion(manifestInfo);
                if (versionCheckResult == -1)
                {
                    showError("Cannot reach releases.talvidex.com.\nPlease check your internet connection and try again.");
                    return SetupOperationResult.Fail(SetupErrorCode.SetupUpdateCheckFailed, "Cannot reach releases.talvidex.com.");
                }
                if (versionCheckResult == 1)
                {
                    // Falls back to ManifestUrl when the manifest gave no setup.url.
                    showError("A newer version of Autonomo Setup is available.\nPlease download the latest from:\n"
                        + (manifestInfo?.SetupUrl ?? ManifestUrl));
                    return SetupOperationResult.Fail(SetupErrorCode.SetupOutdated, "A newer version of Autonomo Setup is available.");
                }
            }

            // Each runtime is installed only when detection fails, and then detected again, so a
            // zero exit code from the runtime installer alone does not count as success.
            setStatus("Checking for .NET 8 Desktop Runtime...");
            if (!IsDotnetDesktopInstalled("8."))
            {
                setStatus("Downloading .NET 8 Desktop Runtime...");
                int dotnet8Result = DownloadAndInstallDotnetRuntime(Dotnet8RuntimeUrl, "8", form);
                if (dotnet8Result != 0)
                {
                    showError(".NET 8 Desktop Runtime installation failed.\n"
                        + "Please install it manually from:\nhttps://dotnet.microsoft.com/download/dotnet/8.0");
                    return SetupOperationResult.Fail(SetupErrorCode.Dotnet8RuntimeInstallFailed, ".NET 8 Desktop Runtime installation failed.");
                }

                setStatus("Verifying .NET 8 installation...");
                if (!IsDotnetDesktopInstalled("8."))
                {
                    showError(".NET 8 Desktop Runtime installation completed but was not detected.\n"
                        + "Please install it manually from:\nhttps://dotnet.microsoft.com/download/dotnet/8.0");
                    return SetupOperationResult.Fail(SetupErrorCode.Dotnet8RuntimeInstallFailed, ".NET 8 Desktop Runtime installation completed but was not detected.");
                }
                LogInfo("  .NET 8 Desktop Runtime installed successfully.");
            }
            else
            {
                LogInfo("  .NET 8 Desktop Runtime: installed");
            }

            // The same install-then-verify sequence is used for .NET 10. A .NET 8 failure returns
            // before this point is reached.
            setStatus("Checking for .NET 10 Desktop Runtime...");
            if (!IsDotnetDesktopInstalled("10."))
            {
                setStatus("Downloading .NET 10 Desktop Runtime...");
                int dotnet10Result = DownloadAndInstallDotnetRuntime(Dotnet10RuntimeUrl, "10", form);
                if (dotnet10Result != 0)
                {
                    showError(".NET 10 Desktop Runtime installation failed.\n"
                        + "Please install it manually from:\nhttps://dotnet.microsoft.com/download/dotnet/10.0");
                    return SetupOperationResult.Fail(SetupErrorCode.Dotnet10RuntimeInstallFailed, ".NET 10 Desktop Runtime installation failed.");
                }

                setStatus("Verifying .NET 10 installation...");
                if (!IsDotnetDesktopInstalled("10."))
                {
                    showError(".NET 10 Desktop Runtime installation completed but was not detected.\n"
                        + "Please install it manually from:\nhttps://dotnet.microsoft.com/download/dotnet/10.0");
                    return SetupOperationResult.Fail(SetupErrorCode.Dotnet10RuntimeInstallFailed, ".NET 10 Desktop Runtime installation completed but was not detected.");
                }
                LogInfo("  .NET 10 Desktop Runtime installed successfully.");
            }
            else
            {
                LogInfo("  .NET 10 Desktop Runtime: installed");
            }

            setStatus("Downloading Autonomo Installer...");
            // Null covers every download failure; the specific reason is logged inside
            // DownloadInstaller.
            string tempInstaller = DownloadInstaller(manifestInfo, options);
            if (tempInstaller == null)
            {
                showError("Failed to download the installer.\nPlease check your internet connection and try again.");
                return SetupOperationResult.Fail(SetupErrorCode.InstallerDownloadFailed, "Failed to download the installer.");
            }

            setStatus("Launching installer...");
            // The form is hidden, not closed, so the installer's UI comes to the front while the
            // worker can still Close the form afterwards.
            if (form != null)
            {
                form.Invoke(new MethodInvoker(() => form.Hide()));
            }

            // The raw arguments are forwarded, including the --install/--uninstall command and
            // options that GUI mode ignored.
            SetupOperationResult installerResult = RunInstaller(tempInstaller, commandLine.Args);
            // In GUI mode nothing extra is logged here; the result is only returned.
            if (!installerResult.Success && form == null)
            {
                LogInfo("Installer exited with code: " + installerResult.ExitCode);
                LogInfo("See installer log for details.");
            }

            // RunInstaller has already waited for the installer to exit, so the file is no longer
            // in use by it.
            TryDelete(tempInstaller);

            return installerResult;
        }

        /// <summary>
        /// Checks if a newer version of the setup exe is available by comparing hashes.
        /// Returns 0 if up-to-date, 1 if newer available, -1 on error (cannot connect).
        /// </summary>
        private static int CheckSetupVersion(ReleaseManifestInfo manifestInfo)
        {
            try
            {
                // A null manifest means GetManifestInfo failed, which is treated the same as a
                // network failure.
                if (manifestInfo == null)
                {
                    LogError("  Setup version check failed because manifest info could not be loaded from: " + ManifestUrl);
                    return -1;
                }

                // A missing or malformed hash counts as up to date. ExtractManifestValue accepts
                // only 64 hex characters, so any other value arrives here as null.
                if (string.IsNullOrEmpty(manifestInfo.SetupSha256))
                {
                    LogInfo("  No setup hash published in latest manifest. Skipping setup self-update check.");
                    return 0;
                }

                string expectedHash = manifestInfo.SetupSha256.ToLowerInvariant();
                // Hashes the executing assembly's file on disk. Any difference from the manifest
                // counts as newer, because there is only an equality test and no version ordering.
                string bootstrapperPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string currentHash = ComputeSha256(bootstrapperPath);

                bool matches = string.Equals(expectedHash, currentHash, StringComparison.OrdinalIgnoreCase);
                if (!matches)
                {
                    LogError("  Setup hash does not match latest manifest. A newer setup bootstrapper is available.");
                }
                return matches ? 0 : 1;
            }
            catch (WebException wex)
            {
                LogError("  Setup version check hit a network error: " + DescribeException(wex));
                return -1;
            }
            catch (Exception ex)
            {
                // Non-network errors, such as failing to read the executable, let setup continue
                // as if it were up to date, whereas a WebException returns -1 and stops setup.
                LogError("  Setup version check hit a non-network error and will continue: " + DescribeException(ex));
                return 0;
            }
        }

        private static string ComputeSha256(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                byte[] hash = sha256.ComputeHash(stream);
                // BitConverter yields dash-separated uppercase pairs such as 0A-1B. Removing the
                // dashes and lowercasing gives the 64-character hex form.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Tries three detections in order and returns on the first hit: versioned folders under
        /// Program Files, then registry value names, then dotnet --list-runtimes. The trailing dot
        /// in the prefix lets "8." match 8.0.11 but not a name such as 80.1.0.
        /// </summary>
        private static bool IsDotnetDesktopInstalled(string versionPrefix)
        {
            string dotnetPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "dotnet", "shared", "Microsoft.WindowsDesktop.App"
            );
            if (Directory.Exists(dotnetPath))
            {
                foreach (string dir in Directory.GetDirectories(dotnetPath))
                {
                    if (Path.GetFileName(dir).StartsWith(versionPrefix))
                        return true;
                }
            }

            try
            {
                // The 64-bit registry view is opened explicitly, so a 32-bit process still reads
                // the x64 entries. Registry errors are swallowed and detection moves on to the
                // process check.
                using (RegistryKey reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = reg.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App"))
                {
                    if (key != null)
                    {
                        foreach (string value in key.GetValueNames())
                        {
                            if (value.StartsWith(versionPrefix))
                                return true;
                        }
                    }
                }
            }
            catch { }

            return CheckDotnetViaProcess(versionPrefix);
        }

        /// <summary>
        /// Depends on a dotnet host being on PATH. Any failure to start it, or any other exception,
        /// yields false.
        /// </summary>
        private static bool CheckDotnetViaProcess(string versionPrefix)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "dotnet",
                    Arguments = "--list-runtimes",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process p = Process.Start(psi))
                {
                    // Output is read to the end before waiting, so the child cannot stall on a
                    // full stdout pipe.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(10000);
                    // Lines look like "Microsoft.WindowsDesktop.App 8.0.11 [path]", so the name, a
                    // space and the prefix are enough to match.
                    return output.Contains("Microsoft.WindowsDesktop.App " + versionPrefix);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the runtime installer's exit code, or -1 when the download or launch throws;
        /// callers treat any nonzero value as failure. The finally block removes the temp file on
        /// every path.
        /// </summary>
        private static int DownloadAndInstallDotnetRuntime(string downloadUrl, string majorVersion, SetupProgressForm form)
        {
            // The file name is fixed per major version, so a rerun overwrites the previous
            // download.
            string tempRuntime = Path.Combine(Path.GetTempPath(), "windowsdesktop-runtime-" + majorVersion + "-win-x64.exe");
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(downloadUrl, tempRuntime);
                }

                form?.SetStatus("Installing .NET " + majorVersion + " Desktop Runtime...");

                // Shell execute with the runas verb requests elevation. Declining the UAC prompt
                // makes Process.Start throw, which is caught and turned into -1.
                var psi = new ProcessStartInfo
                {
                    FileName = tempRuntime,
                    Arguments = "/install /quiet /norestart",
                    UseShellExecute = true,
                    Verb = "runas"
                };

                using (Process p = Process.Start(psi))
                {
                    // Waits with no timeout for the runtime installer to finish.
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                LogError("  " + ex.Message);
                return -1;
            }
            finally
            {
                TryDelete(tempRuntime);
            }
        }

        /// <summary>
        /// An INSTALLERURL override wins, so it works even when the manifest could not be loaded.
        /// Returns the temp path of AutonomoInstaller.exe, or null on any failure.
        /// </summary>
        private static string DownloadInstaller(ReleaseManifestInfo manifestInfo, SetupOptions options)
        {
            string tempInstaller = Path.Combine(Path.GetTempPath(), "AutonomoInstaller.exe");
            try
            {
                string installerUrl = options.InstallerUrlOverride;
                if (string.IsNullOrEmpty(installerUrl))
                {
                    if (manifestInfo == null)
                    {
                        LogError("  Could not load latest manifest info while trying to download the installer.");
                        return null;
                    }

                    if (string.IsNullOrEmpty(manifestInfo.InstallerUrl))
                    {
                        LogError("  latest/manifest.json does not contain installer.url.");
                        return null;
                    }

                    installerUrl = manifestInfo.InstallerUrl;
                }

                LogInfo("  Downloading installer from: " + installerUrl);

                using (var client = new WebClient())
                {
                    client.DownloadFile(installerUrl, tempInstaller);
                }

                var fi = new FileInfo(tempInstaller);
                // Files under 1 MiB (1,048,576 bytes) are rejected; a 20 KB response, for example,
                // is deleted and reported as a failure.
                if (fi.Length < 1048576)
                {
                    LogError("  Downloaded file is too small (" + fi.Length + " bytes). Possible download error.");
                    TryDelete(tempInstaller);
                    return null;
                }

                return tempInstaller;
            }
            catch (Exception ex)
            {
                LogError("  " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Missing fields are only logged here, and each caller decides what to do:
        /// CheckSetupVersion tolerates a missing hash, while DownloadInstaller rejects a missing
        /// installer url. Returns null only when something in the try throws.
        /// </summary>
        private static ReleaseManifestInfo GetManifestInfo()
        {
            try
            {
                LogInfo("  Fetching manifest: " + ManifestUrl);

                string manifestJson;
                using (var client = new WebClient())
                {
                    manifestJson = client.DownloadString(ManifestUrl);
                }

                var info = new ReleaseManifestInfo
                {
                    InstallerUrl = ExtractManifestValue(manifestJson, "installer", "url"),
                    SetupUrl = ExtractManifestValue(manifestJson, "setup", "url"),
                    SetupSha256 = ExtractManifestValue(manifestJson, "setup", "sha256", @"[a-fA-F0-9]{64}")
                };

                if (string.IsNullOrEmpty(info.InstallerUrl))
                {
                    LogError("  Manifest is missing installer.url.");
                }

                if (string.IsNullOrEmpty(info.SetupUrl))
                {
                    LogError("  Manifest is missing setup.url.");
                }

                if (string.IsNullOrEmpty(info.SetupSha256))
                {
                    LogInfo("  Manifest does not include setup.sha256.");
                }

                return info;
            }
            catch (Exception ex)
            {
                LogError("  Failed to fetch or parse latest manifest: " + DescribeException(ex));
                return null;
            }
        }

        /// <summary>
        /// A WebException gets its Status and, when a response came back, the HTTP code, as in
        /// "ProtocolError: ... (HTTP 404 NotFound)". Other exceptions get their type name and
        /// message.
        /// </summary>
        private static string DescribeException(Exception ex)
        {
            if (ex is WebException webEx)
            {
                string detail = $"{webEx.Status}: {webEx.Message}";
                if (webEx.Response is HttpWebResponse httpResponse)
                {
                    detail += $" (HTTP {(int)httpResponse.StatusCode} {httpResponse.StatusCode})";
                }

                return detail;
            }

            return ex.GetType().Name + ": " + ex.Message;
        }

        /// <summary>
        /// Scans with a regex rather than a JSON parser. It finds the quoted section key followed
        /// by an opening brace, then lazily skips to the first quoted property key and captures its
        /// string value. The lazy skip can cross the section's closing brace, and values that are
        /// not quoted strings never match.
        /// </summary>
        private static string ExtractManifestValue(string manifestJson, string sectionName, string propertyName, string valuePattern = @"[^""]+")
        {
            var pattern = "\"" + sectionName + "\"\\s*:\\s*\\{[\\s\\S]*?\"" + propertyName + "\"\\s*:\\s*\"(" + valuePattern + ")\"";
            var match = Regex.Match(manifestJson, pattern, RegexOptions.Singleline);

            if (!match.Success)
                return null;

            return match.Groups[1].Value;
        }

        /// <summary>
        /// Launch exceptions map to InstallerLaunchFailed (60); otherwise the installer's own exit
        /// code is returned after an unbounded wait.
        /// </summary>
        private static SetupOperationResult RunInstaller(string installerPath, string[] args)
        {
            // Each argument is quoted so that the installer's parser rebuilds the same argument
            // array.
            string arguments = string.Join(" ", Array.ConvertAll(args, QuoteArgument));

            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = arguments,
                UseShellExecute = false
            };

            try
            {
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return SetupOperationResult.FromInstallerExitCode(p.ExitCode);
                }
            }
            catch (Exception ex)
            {
                LogError("ERROR: Failed to launch installer: " + ex.Message);
                return SetupOperationResult.Fail(SetupErrorCode.InstallerLaunchFailed, "Failed to launch installer.");
            }
        }

        /// <summary>
        /// Follows the Windows argument-quoting rules: backslashes are literal unless they come
        /// before a quote, where they are doubled, plus one more to escape the quote. The input
        /// a\"b (a, backslash, quote, b) becomes "a\\\"b", with three backslashes before the quote.
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            if (string.IsNullOrEmpty(arg))
                return "\"\"";
            // Arguments without whitespace or quotes pass through as-is, backslashes included.
            if (arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return arg;

            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\My Dir\
            // becomes "C:\My Dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Writes to stdout and the log; in GUI mode the console is hidden, so only the log file
        /// keeps it.
        /// </summary>
        private static void LogInfo(string message)
        {
            Console.WriteLine(message);
            SetupLog.Write(message);
        }

        private static void LogError(string message)
        {
            Console.Error.WriteLine(message);
            SetupLog.Write(message);
        }

        /// <summary>
        /// SKIPSETUPUPDATECHECK needs a truthy value, while INSTALLERURL takes any value, and an
        /// empty one counts as no override. In GUI mode ParseCommandLine has already dropped both
        /// keys, so neither takes effect there.
        /// </summary>
        private static SetupOptions ParseSetupOptions(ParsedCommandLine commandLine)
        {
            var options = new SetupOptions();

            if (commandLine.Options.TryGetValue("SKIPSETUPUPDATECHECK", out string skip) && IsTruthy(skip))
            {
                options.SkipSetupUpdateCheck = true;
            }

            if (commandLine.Options.TryGetValue("INSTALLERURL", out string url))
            {
                options.InstallerUrlOverride = url;
            }

            return options;
        }

        /// <summary>
        /// A single pass sorts the arguments into at most one -- command, key=value options (keys
        /// and values trimmed, last duplicate wins) and the first bare argument. It then validates
        /// the keys and splits by mode. Errors are returned in the result rather than thrown.
        /// </summary>
        private static ParsedCommandLine ParseCommandLine(string[] args)
        {
            string command = string.Empty;
            string positionalArg = null;
            var allOptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (string arg in args)
            {
                if (arg.StartsWith("--", StringComparison.Ordinal))
                {
                    // Lowercased before the lookup, so Command and any error message use the
                    // lowercase form.
                    var cmd = arg.ToLowerInvariant();
                    if (!ValidCommands.Contains(cmd))
                    {
                        return new ParsedCommandLine
                        {
                            Args = args,
                            IsCliMode = true,
                            Command = cmd,
                            Options = allOptions,
                            ErrorCode = SetupErrorCode.InvalidCommandLine,
                            ErrorMessage = "Unknown command: " + cmd
                        };
                    }
                    // Any second command is rejected, even a repeat such as --install --install.
                    if (!string.IsNullOrEmpty(command))
                    {
                        return new ParsedCommandLine
                        {
                            Args = args,
                            IsCliMode = true,
                            Command = cmd,
                            Options = allOptions,
                            ErrorCode = SetupErrorCode.InvalidCommandLine,
                            ErrorMessage = "Only one command can be specified"
                        };
                    }
                    command = cmd;
                }
                else
                {
                    int idx = arg.IndexOf('=');
                    // idx > 0 requires a non-empty key, so "=x" falls through to positional
                    // handling, and "A=B=C" splits at the first = into A and B=C.
                    if (idx > 0)
                    {
                        string key = arg.Substring(0, idx).Trim();
                        string val = arg.Substring(idx + 1).Trim();
                        allOptions[key] = val;
                    }
                    else if (positionalArg == null)
                    {
                        // Only the first positional argument is kept; later ones are dropped
                        // without notice.
                        positionalArg = arg;
                    }
                }
            }

            // Validate all named options
            foreach (string key in allOptions.Keys)
            {
                // IsCliMode here reflects whether a command appeared anywhere in the arguments,
                // because the loop has already finished.
                if (!CommonOptions.Contains(key) && !CliOnlyOptions.Contains(key))
                {
                    return new ParsedCommandLine
                    {
                        Args = args,
                        IsCliMode = !string.IsNullOrEmpty(command),
                        Command = command,
                        Options = allOptions,
                        ErrorCode = SetupErrorCode.InvalidCommandLine,
                        ErrorMessage = "Unknown option: " + key
                    };
                }
            }

            // A command (--install/--uninstall) always implies CLI mode
            if (!string.IsNullOrEmpty(command))
            {
                // In CLI mode a stray positional argument is not rejected, and all options are
                // kept.
                return new ParsedCommandLine
                {
                    Args = args,
                    IsCliMode = true,
                    Command = command,
                    Options = allOptions
                };
            }

            // GUI mode: only common options are applicable
            var commonOptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // GUI mode keeps common options and records CLI-only keys as ignored; unknown keys
            // were already rejected above.
            var ignoredOptions = new List<string>();
            foreach (var kvp in allOptions)
            {
                string key = kvp.Key;
                if (CommonOptions.Contains(key))
                {
                    commonOptions[key] = kvp.Value;
                }
                else if (CliOnlyOptions.Contains(key))
                {
                    ignoredOptions.Add(key);
                }
            }

            // A positional argument is an error only in GUI mode.
            if (positionalArg != null)
            {
                return new ParsedCommandLine
                {
                    Args = args,
                    IsCliMode = false,
                    Options = commonOptions,
                    IgnoredOptions = ignoredOptions,
                    ErrorCode = SetupErrorCode.InvalidCommandLine,
                    ErrorMessage = "Unknown argument: " + positionalArg
                };
            }

            return new ParsedCommandLine
            {
                Args = args,
                IsCliMode = false,
                Options = commonOptions,
                IgnoredOptions = ignoredOptions
            };
        }

        /// <summary>
        /// Accepts 1, true, yes or on in any letter case. Null and any other value are false.
        /// </summary>
        private static bool IsTruthy(string value)
        {
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Swallows every failure, such as a file still locked by another process, in which case
        /// the file stays in the temp folder.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
