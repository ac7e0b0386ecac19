using System;
using System.IO;

namespace AutonomoSetup
{
    /// <summary>
    /// Lightweight file logger for the AutonomoSetup bootstrapper.
    /// Writes to %TEMP%\AutonomoSetup.log (or a caller-specified path)
    /// on every run, regardless of whether the installer succeeds.
    /// </summary>
    internal static class SetupLog
    {
        private static readonly object LockObj = new object();
        private static string _logPath = Path.Combine(Path.GetTempPath(), "AutonomoSetup.log");

        /// <summary>
        /// Full path of the file being written to. Updated by SetLogPath.
        /// </summary>
        public static string LogPath => _logPath;

        /// <summary>
        /// Redirects all subsequent Write() calls to the given log file.
        /// Creates parent directories if missing. Cheap; safe to call once
        /// at startup after parsing LOGFILE.
        /// </summary>
        public static void SetLogPath(string path)
        {
            // A relative path is resolved against the current directory now, so later directory
            // changes don't move the log.
            _logPath = Path.GetFullPath(path);
            var dir = Path.GetDirectoryName(_logPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Appends one timestamped line to the log file. Thread-safe.
        /// </summary>
        public static void Write(string message)
        {
            // Local time with milliseconds, built before taking the lock.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
            lock (LockObj)
            {
                // AppendAllText opens, appends and closes the file on each call, so no handle
                // stays open between writes. The lock keeps lines from concurrent callers from
                // interleaving.
                File.AppendAllText(_logPath, line + Environment.NewLine);
            }
        }

        /// <summary>
        /// Deletes any prior log file so each run starts fresh. Safe to call
        /// even when the file doesn't exist.
        /// </summary>
        public static void Clear()
        {
            if (File.Exists(_logPath))
                File.Delete(_logPath);
        }
    }
}
