/*
 * Builds a read-only, two-column grid of keyboard shortcuts when the window is created. Table
 * supplies the groups and rows in display order, and Fill walks it once. Fill adds a heading row
 * spanning both columns for each group, then one row per shortcut with the keys on the left and
 * the wrapped action on the right. Add appends one auto-height row per call, and the action cell
 * reuses the row just added by reading the last row index. Key text passes through
 * NavigationControl.Gesture, and action labels through Plain, which strips the access-key
 * underscore and trailing dots.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskCommander.WinApp.Dialogs;

/// <summary>
/// Read-only cheat sheet of the keyboard shortcuts, grouped by what they are used for.
/// </summary>
public partial class KeyboardShortcutsDialog : Window
{
    public KeyboardShortcutsDialog()
    {
        // This must run before Fill, because Fill adds rows and children to the Rows grid declared
        // in the XAML.
        InitializeComponent();
        this.CenterWindow();

        Fill();
    }

    /// <summary>
    /// The shortcuts, in the order they are shown.
    /// </summary>
    internal static IReadOnlyList<(string Group, IReadOnlyList<Shortcut> Shortcuts)> Table() =>
    [
        (
            Properties.Resources.KeyboardShortcuts_Navigation,
            [
                Entry("Alt+Left", Properties.Resources.MainMenu_Back),
                Entry("Alt+Right", Properties.Resources.MainMenu_Forward),
                Entry("Alt+Up", Properties.Resources.MainMenu_Up),
                Entry("Alt+Home", Properties.Resources.MainMenu_Home),
                Entry("Ctrl+L", Properties.Resources.MainMenu_EditAddress),
                Entry("Ctrl+R", Properties.Resources.MainMenu_Refresh),
                Entry("Ctrl+Shift+E", Properties.Resources.Menu_View_NavigationPane),
                Entry("Ctrl+Shift+T", Properties.Resources.MainMenu_SplitView),
                Entry("Tab", Properties.Resources.MainMenu_SwitchPane)
            ]
        ),
        (
            Properties.Resources.KeyboardShortcuts_SearchAnalyze,
            [
                new Shortcut(Alternatives("Ctrl+F", "Ctrl+E"), Plain(Properties.Resources.MainMenu_Search)),
                Entry("Ctrl+2", Properties.Resources.Command_Analyze),
                Entry("Ctrl+3", Properties.Resources.MainMenu_FindDuplicates),
                Entry("Ctrl+4", Properties.Resources.MainMenu_SystemCleaner)
            ]
        ),
        (
            Properties.Resources.KeyboardShortcuts_Results,
            [
                Entry("Ctrl+W", Properties.Resources.Result_CloseResult)
            ]
        ),
        (
            Properties.Resources.KeyboardShortcuts_Files,
            [
                Entry("Ctrl+C", Properties.Resources.Menu_Edit_Copy),
                Entry("Ctrl+X", Properties.Resources.Menu_Edit_Cut),
                Entry("Ctrl+V", Properties.Resources.Menu_Edit_Paste),
                Entry("F5", Properties.Resources.MainMenu_CopyToOtherPane),
                Entry("F6", Properties.Resources.MainMenu_MoveToOtherPane),
                Entry("F7", Properties.Resources.Menu_Edit_NewFolder),
                Entry("F2", Properties.Resources.Toolbar_Rename),
                new Shortcut(Alternatives("Del", "F8"), Plain(Properties.Resources.Menu_Edit_Delete)),
                Entry("Shift+Del", Properties.Resources.Menu_Edit_DeletePermanently),
                Entry("Ctrl+A", Properties.Resources.Menu_SelectAll),
                new Shortcut(Alternatives("Space", "Ctrl+M"), Plain(Properties.Resources.Menu_Mark))
            ]
        )
    ];

    /// <summary>
    /// Turns a menu label into plain text: the "_" that marks the access key must go, and so must the
    /// trailing dots that say a dialog follows.
    /// </summary>
    private static string Plain(string header) =>
        header.Replace("_", string.Empty).TrimEnd('.', '…').Trim();

    private void Fill()
    {
        foreach (var (group, shortcuts) in Table())
        {
            // Only the first heading, added while the grid still has no rows, gets a zero top
            // margin. Every later group gets 16 to set it apart from the group above.
            var heading = new System.Windows.Controls.TextBlock
            {
                Text = group,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new(0d, Rows.RowDefinitions.Count == 0 ? 0 : 16, 0d, 6d)
            };
            // A resource reference, rather than a fixed style, is resolved by key at run time, so
            // the heading takes whatever "SettingsLabel" style the resources supply.
            heading.SetResourceReference(FrameworkElement.StyleProperty, "SettingsLabel");
            // Spanning both columns lets the group title sit above the keys and actions alike.
            Add(heading, 0, 2);

            foreach (var shortcut in shortcuts)
            {
                var keys = new System.Windows.Controls.TextBlock
                {
                    Text = shortcut.Keys,
                    Margin = new(0d, 2d, 16d, 2d)
                };
                var action = new System.Windows.Controls.TextBlock
                {
                    Text = shortcut.Action,
                    Margin = new(0d, 2d, 0d, 2d),
                    TextWrapping = TextWrapping.Wrap
                };

                keys.SetResourceReference(FrameworkElement.StyleProperty, "SettingsExplanation");
                action.SetResourceReference(FrameworkElement.StyleProperty, "SettingsExplanation");

                // Add creates the new row for this shortcut. The action below is placed by hand in
                // that same last row, because calling Add for it would open a second row and split
                // the pair.
                Add(keys, 0, 1);
                Grid.SetRow(action, Rows.RowDefinitions.Count - 1);
                Grid.SetColumn(action, 1);
                Rows.Children.Add(action);
            }
        }
    }

    /// <summary>
    /// Each call appends exactly one row and puts the element in it, so the row count equals the
    /// number of Add calls. Span defaults to a single column.
    /// </summary>
    private void Add(UIElement element, int column, int span = 1)
    {
        Rows.RowDefinitions.Add(new() { Height = GridLength.Auto });

        Grid.SetRow(element, Rows.RowDefinitions.Count - 1);
        Grid.SetColumn(element, column);
        Grid.SetColumnSpan(element, span);

        Rows.Children.Add(element);
    }

    /// <summary>
    /// Joins each converted chord with the localized "or" word padded by spaces. For example,
    /// ("Del", "F8") becomes Gesture("Del") + " or " + Gesture("F8"), using whatever that resource
    /// holds.
    /// </summary>
    internal static string Alternatives(params string[] chords) =>
        string.Join(" " + Properties.Resources.KeyboardShortcuts_Or + " ", chords.Select(NavigationControl.Gesture));

    /// <summary>
    /// Single-chord row. It applies the same key conversion and label cleanup as the rows built
    /// with Alternatives in Table.
    /// </summary>
    internal static Shortcut Entry(string keys, string action) => new(NavigationControl.Gesture(keys), Plain(action));

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// One row: the keys, in the written form a keyboard map uses, and what they do, named as the menu
    /// names it.
    /// </summary>
    internal sealed record Shortcut(string Keys, string Action);
}
