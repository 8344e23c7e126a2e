using System;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace EventViewerNET {
    public partial class MainWindow : Window {
        public MainWindow() {
            this.InitializeComponent();
            this.Title = Strings.AppTitle;
            this.OpenButton.Content = Strings.OpenFile;
            // The first argument that is no switch (such as /LANG:de-DE) names the file to open.
            var filename = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(arg => !arg.StartsWith("/"));
            if (filename != null) {
                this.Open(filename);
            }
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e) {
            var dialog = new OpenFileDialog { Filter = Strings.OpenFileFilter };
            if (dialog.ShowDialog(this) == true) {
                this.Open(dialog.FileName);
            }
        }

        private void Open(string filename) {
            // The viewer stays disabled until a file is open: its filters need a loaded log.
            this.EventView.IsEnabled = true;
            this.EventView.LoadFile(filename);
            this.Title = $"{Path.GetFileName(filename)} - {Strings.AppTitle}";
        }
    }
}
