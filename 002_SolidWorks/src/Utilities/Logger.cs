/*
 * Writes one line per call to IxlatoAddin.LogPath, creating its folder when needed. A lock keeps
 * concurrent writers in this process from interleaving, and any I/O error is swallowed.
 */
using System;
using System.IO;
using VelbeBex;

namespace Utilities
{
    /// <summary>
    /// Appends timestamped lines to the add-in log. Logging never throws.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static void Log(string message, LogLevel level)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(IxlatoAddin.LogPath));
                    File.AppendAllText(IxlatoAddin.LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch (Exception)
            {
            }
        }

        public static void Exception(Exception ex, LogLevel level)
        {
            // ToString carries the type, message and stack trace.
            Log(ex.ToString(), level);
        }
    }
}
