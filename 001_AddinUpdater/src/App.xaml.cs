/*
 * Parses the command line into Options and exits with code 1 when that gives null; otherwise it
 * shows the window and starts the update.
 */
using System.Windows;

namespace AddinUpdater
{
    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            Options options = Options.Parse(e.Args);
            if (options == null)
            {
                Shutdown(1);
                return;
            }

            var viewModel = new MainViewModel(options);
            MainWindow = new MainWindow(viewModel);
            MainWindow.Show();
            // Not awaited, since UpdateAsync catches its own errors and reports them through
            // Status.
            _ = viewModel.UpdateAsync();
        }
    }
}
