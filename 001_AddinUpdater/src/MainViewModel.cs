/*
 * Runs one update. UpdateAsync downloads the zip named by the options into TempDir, extracts it
 * over AddinDir on a pool thread, and may then start the CAD executable, reporting each step
 * through Status. Status and IsUpdating raise PropertyChanged, so a bound view follows the
 * progress. OnClosing reads IsUpdating to refuse closing the window until the run ends, whether it
 * succeeded or failed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;

namespace AddinUpdater
{
    /// <summary>
    /// Downloads the update, unpacks it over the add-in folder and restarts the CAD program.
    /// Holds no WPF type, so the update can run without a window.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        private readonly Options _options;
        private string _status = "";
        private bool _isUpdating;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Status
        {
            get { return _status; }
            private set
            {
                _status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }

        public bool IsUpdating
        {
            get { return _isUpdating; }
            private set
            {
                _isUpdating = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUpdating)));
            }
        }

        public MainViewModel(Options options)
        {
            _options = options;
        }

        public async Task UpdateAsync()
        {
            // Set before the try and cleared in finally, so closing is blocked for the whole run
            // and allowed again even after a failure.
            IsUpdating = true;
            try
            {
                Directory.CreateDirectory(_options.TempDir);
                string zipPath = Path.Combine(_options.TempDir, "AddinUpdate.zip");
                Status = "Downloading " + _options.UpdateUri;
                using (var client = new WebClient())
                {
                    // A malformed UpdateUri makes the Uri constructor throw; like a failed
                    // download, it lands in the catch below and shows as the status.
                    await client.DownloadFileTaskAsync(new Uri(_options.UpdateUri), zipPath);
                }

                Status = "Installing into " + _options.AddinDir;
                // Extraction runs off the UI thread; the await resumes on the caller's context, so
                // the later Status changes are raised there.
                await Task.Run(() => ExtractOver(zipPath, _options.AddinDir));

                // The restart needs both the flag and a path, and an exception anywhere above
                // skips it.
                if (_options.RestartCad && !string.IsNullOrEmpty(_options.CadPath))
                {
                    Status = "Starting " + _options.CadPath;
                    Process.Start(_options.CadPath);
                }
                Status = "Update complete";
            }
            catch (Exception ex)
            {
                Status = "Update failed: " + ex.Message;
            }
            finally
            {
                IsUpdating = false;
            }
        }

        private static void ExtractOver(string zipPath, string targetDirectory)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entry paths are relative, so "bin/a.dll" under C:\Addin gives
                    // C:\Addin\bin/a.dll; its folder is created first, and an existing file is
                    // overwritten.
                    string targetPath = Path.Combine(targetDirectory, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                    // Entries ending in a slash are folders.
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        entry.ExtractToFile(targetPath, true);
                    }
                }
            }
        }

        public void OnClosing(object sender, CancelEventArgs e)
        {
            // The add-in folder must not be left half written.
            e.Cancel = IsUpdating;
        }
    }
}
