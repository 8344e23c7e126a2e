/*
 * Lists each entry of FileObject.AllDrives that is folder-analyzed, virtual or a disk image in two
 * list boxes. On Compare it hands the two chosen entries back through SelectedAnalysis1 and
 * SelectedAnalysis2 and sets DialogResult to true. A caller should show the dialog modally and
 * read both properties only after a true result. Loading another analysis file adds it to the
 * shared configuration, asks the main window to reload its virtual drives, and later rebuilds both
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskStat.WinApp.Properties;

namespace MelsaRa.DiskStat.WinApp.UI.Dialogs
{
    public partial class ComparisonDialog : Window
    {
        /// <summary>
        /// Stays null until Compare passes both checks; it is set together with SelectedAnalysis2
        /// just before the dialog closes.
        /// </summary>
        public FileObject? SelectedAnalysis1 { get; private set; }
        public FileObject? SelectedAnalysis2 { get; private set; }

        public ComparisonDialog()
        {
            InitializeComponent();
            LoadAnalyses();
        }

        /// <summary>
        /// Rebuilds both lists from scratch each time it runs, which discards any current
        /// selection; a null AllDrives gives two empty lists.
        /// </summary>
        private void LoadAnalyses()
        {
            var analyses = new List<AnalysisItem>();
            
            if (FileObject.AllDrives != null)
            {
                foreach (var drive in FileObject.AllDrives)
                {
                    // Only analysed folders, virtual drives and disk images can be compared; other
                    // drives are skipped.
                    if (drive.IsFolderAnalyzed || drive.IsVirtual || drive.IsDiskImage)
                    {
                        var displayName = drive.Name ?? "";
                        if (drive.AnalysisCreated.HasValue)
                        {
                            // The creation time is appended in parentheses as year-month-day
                            // hour:minute, which helps tell apart entries that share a name.
                            displayName += $" ({drive.AnalysisCreated:yyyy-MM-dd HH:mm})";
                        }
                        
                        analyses.Add(new AnalysisItem()
                        {
                            FileObject = drive,
                            DisplayName = displayName
                        });
                    }
                }
            }

            Analysis1ListBox.ItemsSource = analyses;
            // The second list box gets its own list, so the two boxes do not share one collection
            // and its default view; the items are the same objects.
            Analysis2ListBox.ItemsSource = analyses.ToList();

            // With fewer than two analyses nothing is preselected; with two or more, the first and
            // second entries are preselected so Compare works at once.
            if (analyses.Count >= 2)
            {
                Analysis1ListBox.SelectedIndex = 0;
                Analysis2ListBox.SelectedIndex = 1;
            }
        }

        private void CompareButton_Click(object sender, RoutedEventArgs e)
        {
            var selected1 = Analysis1ListBox.SelectedItem as AnalysisItem;
            var selected2 = Analysis2ListBox.SelectedItem as AnalysisItem;

            if (selected1 == null || selected2 == null)
            {
                MessageBoxEx.Show(Properties.Resources.ComparisonDialog_Error_SelectBoth ?? "Please select two analyses to compare.",
                    Properties.Resources.ComparisonDialog_Title ?? "Compare Analyses",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Comparing an analysis with itself is refused; the two FileObject values are compared
            // with ==.
            if (selected1.FileObject == selected2.FileObject)
            {
                MessageBoxEx.Show(Properties.Resources.ComparisonDialog_Error_SameAnalysis ?? "Please select two different analyses.",
                    Properties.Resources.ComparisonDialog_Title ?? "Compare Analyses",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SelectedAnalysis1 = selected1.FileObject;
            SelectedAnalysis2 = selected2.FileObject;
            // On a modal window this ends ShowDialog with true, so both selection properties must
            // already be set.
            DialogResult = true;
            Close();
        }

        private void LoadAnalysisButton_Click(object sender, RoutedEventArgs e)
        {
            var filePath = MelsaRa.DiskCommander.LibUI.UI.FileDialogs.BrowseForFileToOpen(
                null,
                Properties.Resources.MainWindow_LoadOneVirtualDrive_Title,
                string.Format(Properties.Resources.MainWindow_LoadOneVirtualDrive_Filter, "oods"),
                "oods");

            if (!String.IsNullOrEmpty(filePath) && filePath is not null)
            {
                SharedConfig.AddNewAnalysisFile(filePath);
                Main.MainWindow.Instance?.LoadVirtualDrives();
                
                // Wait a bit for the load to complete, then refresh
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Runs later from the dispatcher queue at Background priority, after pending
                    // higher-priority work, instead of inside this click handler.
                    LoadAnalyses();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        public class AnalysisItem
        {
            public FileObject FileObject { get; set; }
            public string DisplayName { get; set; } = string.Empty;
        }
    }
}
