/*
 * Launches the updater for the add-in. It passes the add-in's own folder, WorkingPath as the
 * download folder, the update URL and, when asked, the running CAD executable's path as
 * --Key=Value arguments. It then copies the updater's whole folder into WorkingPath and starts
 * that copy through the shell without waiting.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Utilities;

namespace VelbeBex
{
    /// <summary>
    /// Copies the updater to the working folder and starts it.
    /// </summary>
    public class UpdateHandler
    {
        public void StartUpdater(string updateUrl, bool restartCad)
        {
            var arguments = new Dictionary<string, string>
            {
                { "AddinDir", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) },
                { "TempDir", IxlatoAddin.WorkingPath },
                { "UpdateUri", updateUrl }
            };
            if (restartCad)
            {
                arguments["RestartCad"] = bool.TrueString;
                // The executable of this process, which the updater starts again after installing.
                arguments["CadPath"] = Process.GetCurrentProcess().MainModule.FileName;
            }
            SystemUtils.GetMacAddress();
            string updaterPath = typeof(AddinUpdater.App).Assembly.Location;
            CopyUpdaterToTempDirectory(updaterPath, IxlatoAddin.WorkingPath);
            string updaterNewPath = GetUpdaterNewPath(updaterPath);
            foreach (KeyValuePair<string, string> pair in arguments)
            {
                Logger.Log("key " + pair.Key + " val : " + pair.Value, LogLevel.Info);
            }
            Logger.Log("updaterNewPath " + updaterNewPath, LogLevel.Info);
            SystemUtils.ExecuteCommand(updaterNewPath, FlattenArguments(arguments), false, true);
        }

        private string FlattenArguments(IDictionary<string, string> argumentsDictionary)
        {
            // A value containing a space or a quote is wrapped in quotes, with inner quotes
            // backslash-escaped, so C:\Program Files\X becomes --AddinDir="C:\Program Files\X";
            // other values stay bare.
            return string.Join(" ", argumentsDictionary.Select(arg =>
                "--" + arg.Key + "=" + (arg.Value.Contains(" ") || arg.Value.Contains("\"")
                    ? "\"" + arg.Value.Replace("\"", "\\\"") + "\""
                    : arg.Value)));
        }

        private void CopyUpdaterToTempDirectory(string updaterPath, string temporaryDirectory)
        {
            string sourceDirectory = Path.GetDirectoryName(updaterPath);
            string directoryName = Path.GetFileName(sourceDirectory);
            string targetDirectory = Path.Combine(temporaryDirectory, directoryName);
            // Overwrite is on, so a copy already in WorkingPath is replaced.
            Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(sourceDirectory, targetDirectory, true);
        }

        private string GetUpdaterNewPath(string updaterPath)
        {
            string fileName = Path.GetFileName(updaterPath);
            string directoryName = Path.GetFileName(Path.GetDirectoryName(updaterPath));
            // The same file name inside the copied folder, so D:\bin\Upd\U.exe becomes
            // WorkingPath\Upd\U.exe.
            return Path.Combine(IxlatoAddin.WorkingPath, directoryName, fileName);
        }
    }
}
