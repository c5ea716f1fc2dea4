using System.Collections.Generic;
using System.Windows;
using Wpf.Ui.Controls;

namespace App;

internal sealed partial class MainWindow : FluentWindow
{
    private struct CaptionContext
    {
        public MainWindow OwnerWindow;
        public DependencyObject root;
    }

    private struct DirectoryCheckState
    {
        public List<string> checks;
        public string directory;
        public MainWindow window;
    }
}
