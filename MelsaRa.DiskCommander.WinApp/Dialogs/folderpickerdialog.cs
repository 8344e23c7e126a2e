/*
 * Builds a modal folder picker entirely in code. It shows a tree of ready drives whose subfolders
 * are read lazily, plus a path box that the tree selection fills and that can also be typed into.
 * OK is enabled only while the box names an existing directory, and Ask returns the trimmed box
 * text after OK, or null otherwise. Each node stores its full path in Tag. Unread nodes hold a
 * single NotRead placeholder, which Node_Expanded replaces with the visible subfolders on first
 * expansion.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.UI.Support;

using UP = MelsaRa.Shared.Lib.UI.Properties;
using P = MelsaRa.DiskCommander.WinApp.Properties;

namespace MelsaRa.DiskCommander.WinApp.Dialogs
{
    /// <summary>Picks a local folder in-app: a tree of this computer's drives, plus a
    /// typable path box.</summary>
    public sealed class FolderPickerDialog : Window
    {
        // Marker for a directory whose children haven't been read yet — lets a
        // folder with no subfolders be told apart from one expanded once already.
        private static readonly object NotRead = new();
        /// <summary>
        /// Holds the dialog's result: Ask reads the final text from here, whether it was typed or
        /// set by a tree selection.
        /// </summary>
        private readonly TextBox _path;
        private readonly Button _ok;

        private FolderPickerDialog(string initial)
        {
            SetResourceReference(StyleProperty, "MetroDialogStyle");
            Title = P.Resources.FolderPicker_Title;
            Width = 480;
            Height = 520;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            var prompt = new TextBlock
            {
                Text = P.Resources.FolderPicker_Prompt,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
            prompt.SetResourceReference(StyleProperty, "SettingsExplanation");

            var tree = new TreeView { MinHeight = 200 };
            // Only drives whose IsReady check succeeds appear, and each root node starts collapsed
            // with the placeholder as its only child.
            foreach (var drive in ReadyDrives())
                tree.Items.Add(CreateNode(drive.RootDirectory.FullName, DriveLabel(drive)));

            _path = new TextBox
            {
                Text = initial ?? string.Empty,
                Margin = new Thickness(0, 8, 0, 12)
            };
            // Selecting a node overwrites any typed path with the node's full path, and that text
            // change then re-evaluates OK.
            tree.SelectedItemChanged += (_, e) =>
            {
                if (e.NewValue is TreeViewItem item && item.Tag is string folder)
                    _path.Text = folder;
            };

            _ok = new Button
            {
                Content = UP.Resources.Button_OK,
                IsDefault = true,
                MinWidth = 90
            };
            _ok.SetResourceReference(StyleProperty, "ActionButtonNoMarginStyle");
            _ok.Click += (_, _) => { DialogResult = true; Close(); };

            var cancel = new Button
            {
                Content = UP.Resources.Button_Cancel,
                IsCancel = true,
                MinWidth = 90,
                Margin = new Thickness(8, 0, 0, 0)
            };
            cancel.SetResourceReference(StyleProperty, "ButtonNoMarginStyle");

            // OK state follows the text from here on; the direct call covers the initial path, so
            // an empty or nonexistent starting path begins with OK disabled.
            _path.TextChanged += (_, _) => _ok.IsEnabled = Exists(_path.Text);
            _ok.IsEnabled = Exists(_path.Text);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(_ok);
            buttons.Children.Add(cancel);

            // DockPanel places children in add order: the prompt on top, the buttons at the very
            // bottom, and the path box just above them. The tree, added last, fills the remaining
            // space.
            var dock = new DockPanel { Margin = new Thickness(10) };
            DockPanel.SetDock(prompt, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            DockPanel.SetDock(_path, Dock.Bottom);
            dock.Children.Add(prompt);
            dock.Children.Add(buttons);
            dock.Children.Add(_path);
            dock.Children.Add(tree);
            Content = dock;
            Loaded += (_, _) => tree.Focus();
            WindowEx.CenterWindow(this);
        }

        /// <summary>Shows the picker and returns the chosen folder, or null when cancelled.</summary>
        public static string Ask(Window owner, string initial)
        {
            var dialog = new FolderPickerDialog(initial) { Owner = owner };
            // Any close other than OK leaves ShowDialog not true, so null is returned.
            return dialog.ShowDialog() == true ? dialog._path.Text.Trim() : null;
        }

        private static bool Exists(string path)
        {
            // Blank text or any exception while checking counts as missing, which keeps OK
            // disabled.
            try { return !string.IsNullOrWhiteSpace(path) && System.IO.Directory.Exists(path.Trim()); }
            catch { return false; }
        }

        /// <summary>The drives that report themselves ready.</summary>
        private static System.IO.DriveInfo[] ReadyDrives()
        {
            try { return System.IO.DriveInfo.GetDrives().Where(IsReady).ToArray(); }
            catch { return System.Array.Empty<System.IO.DriveInfo>(); }
        }

        private static bool IsReady(System.IO.DriveInfo drive)
        {
            try { return drive.IsReady; }
            catch { return false; } // an unavailable mapped drive throws; hide it
        }

        private static string DriveLabel(System.IO.DriveInfo drive)
        {
            // For example, drive "D:\" labelled "Data" gives "Data (D:)", and with no label just
            // "D:". Reading the label can throw, which also falls back to the root.
            var root = drive.Name.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            try
            {
                return string.IsNullOrEmpty(drive.VolumeLabel) ? root : $"{drive.VolumeLabel} ({root})";
            }
            catch { return root; }
        }

        private static TreeViewItem CreateNode(string path, string header)
        {
            var node = new TreeViewItem { Header = header, Tag = path };
            // The placeholder makes the node show an expander before its real children are known.
            node.Items.Add(NotRead);
            node.Expanded += Node_Expanded;
            return node;
        }

        private static void Node_Expanded(object sender, RoutedEventArgs e)
        {
            // Reads only while the placeholder is the sole child, so a node expanded once is not
            // read again. A folder found empty keeps no children afterwards.
            if (sender is not TreeViewItem node || node.Tag is not string path
                || node.Items.Count != 1 || node.Items[0] != NotRead)
            {
                return;
            }
            node.Items.Clear();
            try
            {
                // Hidden and system folders are left out, and the rest are sorted by name,
                // ignoring case in the current culture.
                foreach (var folder in new System.IO.DirectoryInfo(path)
                                           .EnumerateDirectories()
                                           .Where(folder => (folder.Attributes
                                                             & (System.IO.FileAttributes.Hidden
                                                                | System.IO.FileAttributes.System)) == 0)
                                           .OrderBy(folder => folder.Name, System.StringComparer.CurrentCultureIgnoreCase))
                {
                    node.Items.Add(CreateNode(folder.FullName, folder.Name));
                }
            }
            catch (System.UnauthorizedAccessException) { } // leave the node childless
            catch (System.IO.IOException) { }
            catch (System.Security.SecurityException) { }
            // Marks the bubbling Expanded event handled, so handlers on ancestor nodes do not
            // receive it as well.
            e.Handled = true;
        }
    }
}
