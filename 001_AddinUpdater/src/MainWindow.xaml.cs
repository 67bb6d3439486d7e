/*
 * Builds the main window around a supplied view model, which becomes its binding context and
 * handles its Closing event.
 */
using System.Windows;

namespace AddinUpdater
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(MainViewModel viewModel)
        {
            DataContext = viewModel;

            Closing += viewModel.OnClosing;

            InitializeComponent();
        }
    }
}
