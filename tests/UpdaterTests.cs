/*
 * Checks the updater in two parts. Options.Parse turns --Name=value arguments into Options.
 * MainViewModel.UpdateAsync fetches a zip from UpdateUri and unpacks it over AddinDir, reporting
 * through Status and IsUpdating and refusing to close while it runs. A file: URI serves the zip,
 * so no server is needed.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using AddinUpdater;
using Xunit;

namespace Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void ParsesTheArgumentsTheAddinPasses()
        {
            // Values keep their embedded spaces, and RestartCad=True parses to true; TempDir is
            // parsed but not checked here.
            Options options = Options.Parse(new[] { "--AddinDir=/addin", "--TempDir=/temp", "--UpdateUri=http://127.0.0.1/update.zip", "--RestartCad=True", "--CadPath=C:\\Program Files\\CAD\\cad.exe" });

            Assert.Equal("/addin", options.AddinDir);
            Assert.Equal("http://127.0.0.1/update.zip", options.UpdateUri);
            Assert.True(options.RestartCad);
            Assert.Equal("C:\\Program Files\\CAD\\cad.exe", options.CadPath);
            // With only --TempDir given, Parse returns null rather than partly filled Options.
            Assert.Null(Options.Parse(new[] { "--TempDir=/temp" }));
        }

        [Fact]
        public async Task UpdateUnpacksOverTheAddinFolderAndRefusesClosingMeanwhile()
        {
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // The zip holds VelbeBex.dll with the text new and lib/Helper.dll, while the add-in
            // folder starts with an old VelbeBex.dll, so the test sees both an overwrite and a
            // created subfolder.
            string source = Directory.CreateDirectory(Path.Combine(root, "source", "lib")).Parent.FullName;
            File.WriteAllText(Path.Combine(source, "VelbeBex.dll"), "new");
            File.WriteAllText(Path.Combine(source, "lib", "Helper.dll"), "helper");
            string zipPath = Path.Combine(root, "update.zip");
            ZipFile.CreateFromDirectory(source, zipPath);
            string addinDir = Directory.CreateDirectory(Path.Combine(root, "addin")).FullName;
            File.WriteAllText(Path.Combine(addinDir, "VelbeBex.dll"), "old");
            var viewModel = new MainViewModel(new Options { UpdateUri = new System.Uri(zipPath).AbsoluteUri, TempDir = Path.Combine(root, "temp"), AddinDir = addinDir, CadPath = "" });
            bool? refusedWhileUpdating = null;
            // When IsUpdating turns true, the handler asks to close, and the recorded Cancel shows
            // whether closing is refused mid-update.
            viewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.IsUpdating) && viewModel.IsUpdating)
                {
                    var closing = new CancelEventArgs();
                    viewModel.OnClosing(viewModel, closing);
                    refusedWhileUpdating = closing.Cancel;
                }
            };

            await viewModel.UpdateAsync();

            Assert.Equal("Update complete", viewModel.Status);
            Assert.Equal("new", File.ReadAllText(Path.Combine(addinDir, "VelbeBex.dll")));
            Assert.Equal("helper", File.ReadAllText(Path.Combine(addinDir, "lib", "Helper.dll")));
            Assert.True(refusedWhileUpdating);
            // Once the update has finished, closing is allowed again.
            var afterwards = new CancelEventArgs();
            viewModel.OnClosing(viewModel, afterwards);
            Assert.False(afterwards.Cancel);
        }

        [Fact]
        public async Task FailedDownloadShowsInTheStatus()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // root is never created, so the file URI points at a missing zip. The failure must
            // show in Status, and IsUpdating must drop back to false.
            var viewModel = new MainViewModel(new Options { UpdateUri = new System.Uri(Path.Combine(root, "missing.zip")).AbsoluteUri, TempDir = root, AddinDir = root, CadPath = "" });

            await viewModel.UpdateAsync();

            Assert.StartsWith("Update failed", viewModel.Status);
            Assert.False(viewModel.IsUpdating);
        }
    }
}
