/*
 * A WPF window that lists the services and drivers of a ServiceSnapshot read from a target Windows
 * directory, filters them by kind and search text, and shows details for the rows the user
 * selects. Start-type changes are confirmed by the user, written through StartTypeWriter, and then
 * the snapshot is read again with the selection restored by name. The target can also change from
 * outside, through the optional TargetWatcher or a WM_COMMAND message. Those changes pass through
 * TargetFollowing, and while an Operation is running they are held back and handled once it
 * finishes. The fields _target, _snap, _view and _lastChange are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Data;
using System.ComponentModel;
using MelsaRa.ValnoLio;
using MelsaRa.ValnoLio.Offline;
using MelsaRa.ValnoLio.Offline.Target;
using MelsaRa.ValnoLio.UserManager.WinApp;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.ValnoLio.DeviceManager.WinApp;

public partial class MainWindow : Window
{
    /// <summary>
    /// These are routed commands; the matching *_Executed handlers below carry them out. The first
    /// argument is the display text and the second is the command name.
    /// </summary>
    public static readonly RoutedUICommand ReloadCommand = new("Reload", nameof(ReloadCommand), typeof(MainWindow));
    public static readonly RoutedUICommand ToggleServicesCommand = new("Services", nameof(ToggleServicesCommand), typeof(MainWindow));
    public static readonly RoutedUICommand ToggleDriversCommand = new("Drivers", nameof(ToggleDriversCommand), typeof(MainWindow));
    public static readonly RoutedUICommand SearchCommand = new("Search", nameof(SearchCommand), typeof(MainWindow));

    /// <summary>
    /// This is the Win32 WM_COMMAND message number, checked in WndProc.
    /// </summary>
    private const int WmCommand = 0x0111;
    /// <summary>
    /// The ellipsis ends a shortened name list and is also trimmed off a button caption in
    /// OnTargetChanged.
    /// </summary>
    private const char Ellipsis = '…';

    private readonly Listing _listing;

    private readonly TargetFollowing _following;
    private readonly TargetWatcher _watcher;
    private string _target;
    private ServiceSnapshot _snap;
    /// <summary>
    /// It is assigned by Fill during construction, but View_Changed still checks for null because
    /// checkbox and search events can fire before the first Fill.
    /// </summary>
    private ListCollectionView _view = null!;
    /// <summary>
    /// It is true while UpdateDetails fills StartCombo, so the SelectionChanged events raised by
    /// that filling are not taken as a user's choice of a new start type.
    /// </summary>
    private bool _updatingDetails;
    /// <summary>
    /// It holds the status message for the last successful write, is shown by UpdateStatus, and is
    /// cleared when the target switches.
    /// </summary>
    private string? _lastChange;

    /// <summary>
    /// The listing picks the initial checkboxes: Services unchecks Drivers, Drivers unchecks
    /// Services, and All keeps both checked. With watchTarget false no watcher is created, which is
    /// why the Closed handler uses ?.
    /// </summary>
    internal MainWindow(string targetWindowsDirectory, ServiceSnapshot snapshot, Listing listing = Listing.All, bool watchTarget = true)
    {
        _listing = listing;
        _target = targetWindowsDirectory;
        _snap = snapshot;
        _following = new TargetFollowing(_target);
        InitializeComponent();

        Title = Loc.Title(listing) + (TargetRoot.DemoRoot != null ? " – Demo" : "");
        ServicesCheck.IsChecked = listing != Listing.Drivers;
        DriversCheck.IsChecked = listing != Listing.Services;
        TargetText.Text = _target;

        Fill(Array.Empty<string>());

        if (watchTarget)
        {
            _watcher = new TargetWatcher();
            // BeginInvoke moves the handler onto the window's dispatcher, whatever thread raises
            // the event.
            _watcher.Changed += target => Dispatcher.BeginInvoke(() => OnTargetChanged(target));
        }
        // The hook is added at SourceInitialized because the window handle only exists from that
        // point on.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
        Closed += (_, _) => _watcher?.Dispose();
    }

    internal string Target => _target;
    internal ServiceSnapshot Snapshot => _snap;

    private void Fill(IReadOnlyCollection<string> select)
    {
        // Fresh rows are built on every fill, so any earlier selection has to be found again by
        // name.
        var rows = _snap.Entries.Select(e => new EntryRow(e, _snap)).ToList();
        _view = new ListCollectionView(rows)
        {
            Filter = o => o is EntryRow v && Shows(v),
        };
        _view.SortDescriptions.Add(new SortDescription(nameof(EntryRow.Name), ListSortDirection.Ascending));
        ItemGrid.ItemsSource = _view;

        // Names are compared case-insensitively, so "Tcpip" selected before a re-read picks the
        // new row named "tcpip".
        foreach (var row in rows.Where(r => select.Contains(r.Entry.Name, StringComparer.OrdinalIgnoreCase)))
            ItemGrid.SelectedItems.Add(row);
        if (ItemGrid.SelectedItems.Count > 0)
            ItemGrid.ScrollIntoView(ItemGrid.SelectedItems[0]);

        // This runs after _view is assigned, because the status includes the count of visible
        // rows.
        UpdateStatus();
        UpdateDetails();
    }

    private bool Shows(EntryRow row)
    {
        // A null IsChecked counts as unchecked. A driver row is hidden while Drivers is unchecked,
        // whatever the search text.
        var kind = row.Entry.Kind == EntryKind.Service ? ServicesCheck.IsChecked == true : DriversCheck.IsChecked == true;
        return kind && row.Matches(SearchBox.Text.Trim());
    }

    private void Refresh()
    {
        // The names are captured before the re-read because the current rows are about to be
        // replaced.
        var selected = SelectedEntries().Select(e => e.Name).ToList();
        try
        {
            using var wait = new WaitCursor();
            _snap = ServiceDatabase.Read(_target, App.Languages());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            ShowError(ex.Message);
            return;
        }
        Fill(selected);
    }

    /// <summary>
    /// It returns an empty list while ItemGrid is still null.
    /// </summary>
    private List<ServiceEntry> SelectedEntries() =>
        ItemGrid?.SelectedItems.OfType<EntryRow>().Select(r => r.Entry).ToList() ?? new List<ServiceEntry>();

    // ------- state and details --------------------------------------------

    private void UpdateStatus()
    {
        // Every entry that is not a Service is counted in the second number. For example, 300
        // entries with 120 services and 40 visible rows give Status.Count(120, 180, 40).
        var services = _snap.Entries.Count(e => e.Kind == EntryKind.Service);
        var parts = new List<string>
        {
            Loc.Format("Status.Count", services, _snap.Entries.Count - services, _view?.Count ?? 0),
        };
        var missing = _snap.Entries.Count(e => e.FileMissing);
        if (missing > 0) parts.Add(Loc.Format("Status.Missing", missing));
        if (_lastChange != null) parts.Add(_lastChange);
        StatusText.Text = string.Join("  ·  ", parts);

        // The notes line is collapsed when the snapshot has no warnings; the tooltip puts each
        // warning on its own line.
        NotesText.Text = _snap.Warnings.Count == 0 ? "" : string.Join(" ", _snap.Warnings);
        NotesText.ToolTip = _snap.Warnings.Count == 0 ? null : string.Join(Environment.NewLine, _snap.Warnings);
        NotesText.Visibility = _snap.Warnings.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateDetails()
    {
        var selected = SelectedEntries();
        // The finally block resets the flag on every early return as well.
        _updatingDetails = true;
        try
        {
            // The start row needs at least one selected row, the fields need exactly one, and the
            // missing-file note needs exactly one whose file is missing.
            StartRow.Visibility = selected.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            FieldsPanel.Visibility = selected.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
            MissingText.Visibility = selected.Count == 1 && selected[0].FileMissing ? Visibility.Visible : Visibility.Collapsed;

            if (selected.Count == 0)
            {
                DetailsTitle.Text = Loc.Text("Details.None");
                return;
            }

            // Only the start types every selected item allows are offered.
            var allowed = Enum.GetValues<StartType>().Where(s => selected.All(e => e.Allows(s))).ToArray();
            // Each choice pairs a StartType with its localized label.
            StartCombo.ItemsSource = allowed.Select(s => new StartChoice(s, Loc.Start(s))).ToList();
            var first = selected[0];
            // The combo shows a value only when every selected entry has the same raw StartValue
            // and the first entry's start is known. For example, values 2 and 3 leave it blank.
            var same = selected.All(e => e.StartValue == first.StartValue) && first.HasKnownStart;
            // FirstOrDefault gives null when the common start is not among the allowed choices.
            StartCombo.SelectedItem = same ? StartCombo.Items.OfType<StartChoice>().FirstOrDefault(c => c.Start == first.Start) : null;

            // With several rows selected, only the title is set, and the single-entry fields stay
            // hidden.
            if (selected.Count > 1)
            {
                DetailsTitle.Text = Loc.Format("Details.Multiple", selected.Count);
                return;
            }

            DetailsTitle.Text = first.DisplayName;
            ServiceNameValue.Text = first.Name;
            TypeValue.Text = Loc.TypeDetail(first);
            FileValue.Text = first.File ?? "";
            CommandLineLabel.Text = Loc.Text(first.Kind == EntryKind.Service ? "Details.CommandLine" : "Details.ImagePath");
            Field(CommandLineLabel, CommandLineValue, first.ImagePath);
            Field(LogOnAsLabel, LogOnAsValue, first.LogOnAs);
            Field(GroupLabel, GroupValue, first.Group);
            // Required services are shown by display name when the snapshot has them and by raw
            // name otherwise, and groups are appended unchanged, one per line.
            Field(DependsOnLabel, DependsOnValue, string.Join(Environment.NewLine,
                first.DependOnService.Select(n => _snap.Find(n)?.DisplayName ?? n).Concat(first.DependOnGroup)));
            Field(RequiredByLabel, RequiredByValue, string.Join(Environment.NewLine, _snap.RequiredBy(first.Name).Select(e => e.DisplayName)));
            Field(DescriptionLabel, DescriptionValue, first.Description);
        }
        finally { _updatingDetails = false; }
    }

    /// <summary>An empty field disappears together with its label rather than showing a blank box.</summary>
    private static void Field(TextBlock label, TextBox value, string? text)
    {
        // Whitespace-only text counts as empty, but the text is still assigned.
        var visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        label.Visibility = value.Visibility = visibility;
        value.Text = text ?? "";
    }

    // ------- start type ----------------------------------------------------

    private void ChangeStart(StartType start)
    {
        var selected = SelectedEntries();
        if (selected.Count == 0) return;
        // If any selected entry does not allow the start type, the whole change is refused.
        if (selected.Any(e => !e.Allows(start)))
        {
            Inform(Loc.Text("Error.NotAllowed"), MessageBoxImage.Error);
            return;
        }

        // Entries whose raw value already equals the enum's number are dropped, and nothing
        // happens if none remain.
        var changing = selected.Where(e => e.StartValue != (uint)start).ToList();
        if (changing.Count == 0) return;

        var question = changing.Count == 1
            ? Loc.Format("Confirm.Start", changing[0].DisplayName, Loc.Start(start))
            : Loc.Format("Confirm.StartMany", changing.Count, Loc.Start(start));

        // Boot-critical entries moved to a start type later than System may leave
        // the target unable to boot.
        var critical = changing.Where(e => e.IsBootCritical && start > StartType.System).Select(e => e.DisplayName).ToList();
        if (critical.Count > 0)
            question += Environment.NewLine + Environment.NewLine + Loc.Format("Confirm.BootCritical", Names(critical));

        if (start == StartType.Disabled)
        {
            // Entries that require a disabled one and are not disabled themselves
            // can no longer start.
            var needed = changing.SelectMany(e => _snap.RequiredBy(e.Name))
                .Where(d => !changing.Contains(d) && (!d.HasKnownStart || d.Start != StartType.Disabled))
                .Select(d => d.DisplayName).Distinct().ToList();
            if (needed.Count > 0)
                question += Environment.NewLine + Environment.NewLine + Loc.Format("Confirm.RequiredBy", Names(needed));
        }
        question += Environment.NewLine + Environment.NewLine + Loc.Text("Confirm.Backup");

        // Target changes that arrive while the dialog is open or the write runs are deferred until
        // this finishes.
        Operation(() =>
        {
            // Cancelling leaves the hive untouched and skips the re-read.
            if (!Ask(question, Loc.Text("Confirm.Change"), Loc.Text("Cancel"), critical.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question))
                return;

            HiveWriteResult result;
            using (new WaitCursor())
                result = StartTypeWriter.SetStart(_snap, changing, start);

            if (result.Written)
                _lastChange = Loc.Format("Status.Changed", Names(changing.Select(e => e.DisplayName).ToList()));
            else
                ShowError(result.Refusal ?? Loc.Text("Error.Generic"));
            // The snapshot is re-read after success and after refusal alike, so the grid matches
            // what is on disk; the selection returns by name.
            Refresh();
        });
    }

    /// <summary>At most six names, followed by an ellipsis when there are more, so the dialog never outgrows the screen.</summary>
    private static string Names(IReadOnlyList<string> names, int max = 6) =>
        string.Join(", ", names.Take(max)) + (names.Count > max ? ", " + Ellipsis : "");

    // ------- handlers ------------------------------------------------------

    private void ItemGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateDetails();

    private void StartCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingDetails || StartCombo.SelectedItem is not StartChoice choice) return;
        // UpdateDetails afterwards sets the combo back to the real state, for example to the old
        // value after the user cancels.
        ChangeStart(choice.Start);
        UpdateDetails();
    }

    private void ItemMenu_Opened(object sender, RoutedEventArgs e)
    {
        var selected = SelectedEntries();
        foreach (var item in ItemMenu.Items.OfType<MenuItem>())
        {
            // Each MenuItem in this menu carries its StartType in Tag.
            var start = (StartType)item.Tag!;
            // An item is enabled only if every selected entry allows it, and checked only if every
            // one has that known start.
            item.IsEnabled = selected.Count > 0 && selected.All(x => x.Allows(start));
            item.IsChecked = selected.Count > 0 && selected.All(x => x.HasKnownStart && x.Start == start);
        }
    }

    private void StartMenu_Click(object sender, RoutedEventArgs e)
    {
        // Items without a StartType tag are ignored.
        if (sender is MenuItem { Tag: StartType start })
            ChangeStart(start);
    }

    private void View_Changed(object sender, RoutedEventArgs e)
    {
        if (_view == null) return;
        // Refresh re-runs the filter with Shows, and the status count then follows the new view.
        _view.Refresh();
        UpdateStatus();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => View_Changed(sender, e);

    private void Reload_Executed(object sender, ExecutedRoutedEventArgs e) => Refresh();
    private void ToggleServices_Executed(object sender, ExecutedRoutedEventArgs e) => ServicesCheck.IsChecked = !ServicesCheck.IsChecked;
    private void ToggleDrivers_Executed(object sender, ExecutedRoutedEventArgs e) => DriversCheck.IsChecked = !DriversCheck.IsChecked;
    private void Search_Executed(object sender, ExecutedRoutedEventArgs e) { SearchBox.Focus(); SearchBox.SelectAll(); }

    // ------- toolbar -------------------------------------------------------

    private void Backups_Click(object sender, RoutedEventArgs e) =>
        Operation(() =>
        {
            // The dialog works on the snapshot's system hive, and the snapshot is read again only
            // if something was restored.
            var dialog = new BackupsDialog(_snap.SystemHive) { Owner = this };
            dialog.ShowDialog();
            if (dialog.Restored)
                Refresh();
        });

    private void ChangeTarget_Click(object sender, RoutedEventArgs e) =>
        Operation(() =>
        {
            var directory = TargetDialog.Pick(this, _target);
            // Pick returns null on cancel, and picking the same directory with different case is
            // not treated as a change.
            if (directory == null || string.Equals(directory, _target, StringComparison.OrdinalIgnoreCase))
                return;
            SwitchTo(directory);
        });

    private void SwitchTo(string windowsDirectory)
    {
        try
        {
            ServiceSnapshot snap;
            // The new directory is read first, and the state is only switched after that read
            // succeeds, so a failed read keeps the old target.
            using (new WaitCursor())
                snap = ServiceDatabase.Read(windowsDirectory, App.Languages());
            _target = windowsDirectory;
            // TargetFollowing is told the new current target so that later notifications are
            // compared with it.
            _following.Current = windowsDirectory;
            _snap = snap;
            _lastChange = null;
            TargetText.Text = _target;
            // The selection is not carried over to a different target.
            Fill(Array.Empty<string>());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            ShowError(Loc.Format("Target.Invalid", windowsDirectory, ex.Message));
        }
    }

    internal void ShowError(string? message) =>
        MessageBox.Show(this, Loc.Format("Error.Generic", message), Loc.Text("Error.Title"), MessageBoxButton.OK, MessageBoxImage.Error);

    internal void Inform(string text, MessageBoxImage icon) => MessageBoxEx.Show(text, Title, MessageBoxButton.OK, icon, false);

    /// <summary>
    /// Runs an action while target changes are held back; a change reported in the
    /// meantime is handled once the action has finished.
    /// </summary>
    private void Operation(Action action)
    {
        // Begin is always paired with End in the finally block, even if the action throws.
        _following.Begin();
        try { action(); }
        finally
        {
            if (_following.End())
                Dispatcher.BeginInvoke(() => OnTargetChanged(TargetRoot.ReadPublished()));
        }
    }

    private void OnTargetChanged(string? target)
    {
        // Nothing happens unless TargetFollowing asks for the user's decision and the target is
        // known.
        if (_following.OnChanged(target) != TargetFollowing.Decision.Ask || target == null)
            return;
        Operation(() =>
        {
            // The caption loses its trailing ellipsis because it is used here as a button label.
            // Choosing to keep the target changes nothing.
            if (Ask(Loc.Format("Target.Changed", target), Loc.Text("Target.Change").TrimEnd(Ellipsis), Loc.Text("Keep.Button"), MessageBoxImage.Question))
                SwitchTo(target);
        });
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // A WM_COMMAND with id 2050 announces that the published target has changed.
        if (msg == WmCommand && (wParam.ToInt64() & 0xFFFF) == 2050)
        {
            Dispatcher.BeginInvoke(() => OnTargetChanged(TargetRoot.ReadPublished()));
            // Other messages stay unhandled and go on to WPF.
            handled = true;
        }
        return nint.Zero;
    }

    private bool Ask(string text, string yes, string no, MessageBoxImage icon)
    {
        // Button3, the "no" answer, is both the default and the cancel button.
        var buttons = new MessageBoxEx.MessageBoxButtonOverride
        {
            Button2 = yes,
            Button3 = no,
            DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
            CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3,
        };
        // Only a Yes result counts as agreement.
        return MessageBoxEx.Show(text, Title, buttons, icon, false, false).Item1 == MessageBoxResult.Yes;
    }

    private sealed class WaitCursor : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the previous cursor is saved
        /// before it is replaced, and nested WaitCursors unwind in order.
        /// </summary>
        private readonly Cursor? _previous = Mouse.OverrideCursor;
        public WaitCursor() => Mouse.OverrideCursor = Cursors.Wait;
        public void Dispose() => Mouse.OverrideCursor = _previous;
    }
}
