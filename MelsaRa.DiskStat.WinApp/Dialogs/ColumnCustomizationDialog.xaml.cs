/*
 * Shows a dialog where the user switches table columns on and off, seeded from the caller's
 * column-visibility map. The constructor copies that map, builds one row per known column with its
 * saved state or a built-in default, and binds the rows to the grid. The buttons then act on these
 * rows: OK writes their states back into the copied map, which the caller reads after a true
 * dialog result; Reset restores defaults in the rows only; Cancel leaves the copy as it was.
 */
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Support;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.Dialogs
{
    /// <summary>
    /// Interaction logic for ColumnCustomizationDialog.xaml
    /// </summary>
    public partial class ColumnCustomizationDialog : Window
    {
        /// <summary>
        /// Keyed by column key such as "Size"; keys that have no row here are carried through
        /// unchanged.
        /// </summary>
        public Dictionary<string, bool> ColumnVisibility { get; private set; }
        public ObservableCollection<ColumnItem> Columns { get; private set; }

        public ColumnCustomizationDialog(Dictionary<string, bool> currentColumnVisibility)
        {
            // Must run first, because it creates the named DataGrid used further down.
            InitializeComponent();

            // Kopie der aktuellen Sichtbarkeitseinstellungen
            ColumnVisibility = new Dictionary<string, bool>(currentColumnVisibility);

            // Spalten erstellen
            Columns = new ObservableCollection<ColumnItem>();

            // Standard-Spalten
            Columns.Add(new ColumnItem("Name", Properties.Resources.NameHeader, isActive: true, isDefault: true, isAlwaysVisible: true));
            // Each call falls back to its second argument only when the copied map lacks the key.
            Columns.Add(new ColumnItem("Drive", Properties.Resources.Drive, GetColumnVisibility("Drive", false), isDefault: true, isAlwaysVisible: false));
            Columns.Add(new ColumnItem("Modified", Properties.Resources.ModifiedHeader, GetColumnVisibility("Modified", true), isDefault: true, isAlwaysVisible: false));
            Columns.Add(new ColumnItem("Filetype", Properties.Resources.FiletypeHeader, GetColumnVisibility("Filetype", true), isDefault: true, isAlwaysVisible: false));
            Columns.Add(new ColumnItem("Size", Properties.Resources.SizeHeader, GetColumnVisibility("Size", true), isDefault: true, isAlwaysVisible: false));
            Columns.Add(new ColumnItem("SizeOnDisk", Properties.Resources.SizeOnDiskHeader, GetColumnVisibility("SizeOnDisk", true), isDefault: true, isAlwaysVisible: false));
            Columns.Add(new ColumnItem("Files", Properties.Resources.FilesHeader, GetColumnVisibility("Files", true), isDefault: true, isAlwaysVisible: false));
            Columns.Add(new ColumnItem("Folders", Properties.Resources.FoldersHeader, GetColumnVisibility("Folders", true), isDefault: true, isAlwaysVisible: false));

            // Optionale Spalten
            Columns.Add(new ColumnItem("Owner", Properties.Resources.OwnerHeader, GetColumnVisibility("Owner", false), isDefault: false, isAlwaysVisible: false));
            Columns.Add(new ColumnItem("AccessRights", Properties.Resources.AccessRightsHeader, GetColumnVisibility("AccessRights", false), isDefault: false, isAlwaysVisible: false));
            Columns.Add(new ColumnItem("DigitalSignature", Properties.Resources.DigitalSignatureHeader, GetColumnVisibility("DigitalSignature", false), isDefault: false, isAlwaysVisible: false));
            Columns.Add(new ColumnItem("SHA256", Properties.Resources.SHA256Header, GetColumnVisibility("SHA256", false), isDefault: false, isAlwaysVisible: false));

            // The grid edits these ColumnItem objects directly, so the OK and Reset handlers read
            // and change the same instances.
            DataGrid.ItemsSource = Columns;

            DataGrid.Sort(0, System.ComponentModel.ListSortDirection.Descending, -1, System.ComponentModel.ListSortDirection.Ascending, true);
            WindowEx.CenterWindow(this);
        }

        private bool GetColumnVisibility(string key, bool defaultValue)
        {
            // Example: with an empty input map, "Modified" resolves to true and "Owner" resolves
            // to false.
            return ColumnVisibility.ContainsKey(key) ? ColumnVisibility[key] : defaultValue;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Update des ColumnVisibility-Dictionary basierend auf den aktuellen Einstellungen
            foreach (var col in Columns)
            {
                // "Name" is skipped, so the dialog never adds or changes a "Name" entry; any
                // existing entry stays as it was.
                if (col.Key != "Name") // Name immer anzeigen
                {
                    // The indexer adds missing keys, so after OK every column except Name has an
                    // entry.
                    ColumnVisibility[col.Key] = col.IsActive;
                }
            }

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var col in Columns)
            {
                // Reset changes only the rows; the map is updated only if OK follows.
                if (!col.IsAlwaysVisible && col.Key != "Name")
                {
                    col.IsActive = col.IsDefault;
                }
            }
        }
    }
}
