// Stand-in for MahApps.Metro, which NuGet does not serve: the window and progress bar that
// MainWindow.xaml names, as plain WPF controls with no theme of their own.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    public class ProgressIndicator : ProgressBar
    {
        public ProgressIndicator()
        {
            IsIndeterminate = true;
        }
    }
}
