/*
 * Lets the user choose a Windows directory, either from found installations labelled with their
 * product names or by browsing to a folder. Pick builds and shows the dialog modally. It returns
 * the folder that the OK, double-click or browse handlers stored in _chosen, or null if the dialog
 * closed without one.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using MelsaRa.ValnoLio.Offline.Target;
using MessageBox = System.Windows.MessageBox;
using OpenFolderDialog = Microsoft.Win32.OpenFolderDialog;

namespace MelsaRa.ValnoLio.DeviceManager.WinApp
{
    /// <summary>
    /// Dialog for choosing the Windows installation to work on.
    /// </summary>
    public partial class TargetDialog : Window
    {
        internal TargetDialog(string? current)
        {
            InitializeComponent();

            // 1) find installations
            List<Candidate> candidates = TargetRoot.FindInstallations()
                                                   .Select(Describe)
                                                   .ToList();

            // 2) include 'current' installation if it's not listed yet
            if (current is not null &&
                !candidates.Any(c => string.Equals(c.Folder, current, StringComparison.OrdinalIgnoreCase)))
            {
                // Inserted at the front so a current folder the search missed still appears first
                // and can be selected below.
                candidates.Insert(0, Describe(current));
            }

            // 3) fill the list
            TargetList.ItemsSource = candidates;
            // Prefers the current folder when listed, else the first candidate; an empty list
            // leaves nothing selected.
            TargetList.SelectedItem = candidates.FirstOrDefault(c => string.Equals(c.Folder, current, StringComparison.OrdinalIgnoreCase)) ??
                                      candidates.FirstOrDefault();

            if (candidates.Count == 0)
            {
                IntroText.Text = Loc.Text("Target.None");
            }
        }

        /// <summary>
        /// Returns the windows directory chosen, or null.
        /// </summary>
        public static string? Pick(Window? owner = null, string? current = null)
        {
            TargetDialog dialog = new(current);

            if (owner is not null)
            {
                dialog.Owner = owner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // DialogResult becomes true only in handlers that assign _chosen first, so a null
            // result means cancelled or closed.
            return dialog.ShowDialog() != true
                       ? null
                       : dialog._chosen;
        }

        /// <summary>
        /// Reads the installation's offline SOFTWARE hive for a label: ProductName plus
        /// DisplayVersion gives "Name (display)", and without DisplayVersion, CurrentBuildNumber
        /// gives "Name (build N)".
        /// </summary>
        private static Candidate Describe(string windowsDirectory)
        {
            // Stays "Windows" when the hive file is absent or ProductName is missing.
            string product = "Windows";
            try
            {
                string hive = Path.Combine(windowsDirectory, "System32", "config", "SOFTWARE");
                if (File.Exists(hive))
                {
                    Registry.Abstractions.RegistryKey? version = new Registry.RegistryHiveOnDemand(hive)
                        .GetKey(@"Microsoft\Windows NT\CurrentVersion");
                    string? name = version?.Values.FirstOrDefault(v => v.ValueName == "ProductName")?.ValueData;
                    string? display = version?.Values.FirstOrDefault(v => v.ValueName == "DisplayVersion")?.ValueData;
                    string? build = version?.Values.FirstOrDefault(v => v.ValueName == "CurrentBuildNumber")?.ValueData;

                    product = name ?? "Windows";
                    if (!string.IsNullOrEmpty(display))
                    {
                        product += $" ({display})";
                    }
                    else if (!string.IsNullOrEmpty(build))
                    {
                        product += $" (build {build})";
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
            {
                // An unreadable hive does not drop the installation; it is listed with the error
                // text in place of the product.
                product = ex.Message;
            }

            return new Candidate(windowsDirectory, product);
        }

        private string? _chosen;


        public record Candidate(string Folder, string Product);
        /// <summary>
        /// OK is enabled only while a candidate is selected.
        /// </summary>
        private void TargetList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => OkButton.IsEnabled = TargetList.SelectedItem is Candidate;
        /// <summary>
        /// Reuses the OK path, so a double-click without a selection does nothing.
        /// </summary>
        private void TargetList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Ok_Click(sender, e);
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (TargetList.SelectedItem is not Candidate candidate)
            {
                return;
            }

            _chosen = candidate.Folder;
            DialogResult = true;
        }
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog browse = new OpenFolderDialog
            {
                Title = Loc.Text("Target.Title"),
            };

            if (browse.ShowDialog(this) != true)
            {
                return;
            }

            // Someone points at 'C:\' or at 'D:\Windows' - the same two ways it is always written.
            string folder = Path.TrimEndingDirectorySeparator(browse.FolderName);
            // For a chosen drive root lacking System32\config but holding Windows\System32\config,
            // "Windows" is appended, e.g. "D:\" becomes "D:\Windows"; a Windows folder itself
            // passes unchanged.
            if (!Directory.Exists(Path.Combine(folder, "System32", "config")) &&
                Directory.Exists(Path.Combine(folder, "Windows", "System32", "config")))
            {
                folder = Path.Combine(folder, "Windows");
            }

            // The browsed folder is accepted even when neither layout was found.
            _chosen = folder;
            DialogResult = true;
        }
    }
}
