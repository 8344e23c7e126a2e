using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Support;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Support;
using DiskResources = MelsaRa.Shared.Lib.DiskControls.Properties.Resources;
using UiResources = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

public partial class SelectTargetFileControl : UserControl
{
    public enum TargetKind { BackupFile, Folder }

    /// <summary>A destination the target file is offered on — its label, location and disk, and how
    /// suitable it is.</summary>
    public sealed record DestinationOption(string Display, string Path, long TotalBytes, long FreeBytes,
                                           bool Available, bool IsConfigured = true,
                                           BackupDestinationSuitability Suitability =
                                               BackupDestinationSuitability.None);

    public Action? UpdateButtonsCallback { get; set; }

    private bool _isCompact;
    private bool _updatingParts;
    private readonly DispatcherTimer _debounceTimer;
    private CancellationTokenSource? _validationCts;
    private string? _noticeText;
    private string? _noticeLinkText;
    private SelectTargetFileControl? _editor;

    /// <summary>
    /// Whether this control selects a backup file or a folder. Drives the labels, the
    /// templates link text, and the wording of the "will be created" hint.
    /// </summary>
    public TargetKind Kind
    {
        get => _kind;
        set
        {
            if (_kind == value) return;
            _kind = value;
            ApplyKind();
        }
    }

    private void ApplyKind()
    {
        bool folder = _kind == TargetKind.Folder;
        FileNameLabel.Text = folder
            ? DiskResources.SummaryBackupControl_Destination_FolderNameLabel
            : DiskResources.SummaryBackupControl_Destination_FileNameLabel;
        ManageTemplatesLink.Content = folder
            ? DiskResources.SummaryBackupControl_Destination_ManageFolderTemplates
            : DiskResources.SummaryBackupControl_Destination_ManageTemplates;
        TextBlockHelper.SetFormattedText(PathWillBeCreatedText,
            folder ? DiskResources.SelectTargetFileControl_FolderWillBeCreated
                   : DiskResources.SelectTargetFileControl_PathWillBeCreated);
    }

    // Destinations offered in the list, set by the host.
    private TargetKind _kind = TargetKind.BackupFile;
    private List<DestinationOption> _destinations = [];

    /// <summary>
    /// Compact mode: one row with a problem pill, a short verdict and the chosen folder; the full
    /// panel opens in a dialog from the choose button.
    /// </summary>
    public bool IsCompact
    {
        get => _isCompact;
        set
        {
            if (_isCompact == value) return;
            _isCompact = value;
            // ApplyCompact runs before revalidation, so the compact row is rendered in the new
            // layout.
            ApplyCompact();
            // Validate again so the verdict matches the new mode.
            _ = UpdateStatusAsync();
        }
    }

    private string? _compactFitNote;

    /// <summary>
    /// Optional extra phrase for a compact verdict that fits, e.g. "about 50% of the drive";
    /// changing it re-renders the verdict.
    /// </summary>
    public string? CompactFitNote
    {
        get => _compactFitNote;
        set
        {
            if (_compactFitNote == value) return;
            _compactFitNote = value;
            RenderCompactVerdict();
        }
    }

    private bool _syncingDestinations;

    private void ApplyCompact()
    {
        Visibility full = _isCompact ? Visibility.Collapsed : Visibility.Visible;
        DriveLabel.Visibility = full;
        // The label column collapses to zero width, and the notice loses its indent, so compact
        // mode spans the full width.
        DriveLabelColumn.Width = new GridLength(_isCompact ? 0 : 100);
        DestinationNotice.Margin = new Thickness(_isCompact ? 0 : 100, 6, 0, 0);
        FolderRow.Visibility = full;
        FileNameRow.Visibility = full;
        PathHintsRow.Visibility = full;
        CompactPanel.Visibility = _isCompact ? Visibility.Visible : Visibility.Collapsed;
        // Compact mode hides the storage box and the verdict; the drill-in panel shows them.
        if (_isCompact)
        {
            StorageBox.Visibility = Visibility.Collapsed;
            VerdictPanel.Visibility = Visibility.Collapsed;
        }
        SyncDestinationSelection();
    }

    /// <summary>Raised just before the drill-in <see cref="DestinationPathDialog"/> opens.</summary>
    public event EventHandler? PathDialogOpening;

    /// <summary>
    /// Raised as the drill-in dialog closes; the argument is its result — <see langword="true"/>
    /// for OK (the target file carries the chosen path), <see langword="false"/> for cancel.
    /// </summary>
    public event EventHandler<bool>? PathDialogClosed;

    /// <summary>The drill-in <see cref="DestinationPathDialog"/> is open.</summary>
    public bool IsPathDialogOpen => _editor != null;

    /// <summary>Opens the destination drop-down so the user can pick another destination.</summary>
    public void OpenDestinationList()
    {
        // Focus first so the list starts at the keyboard-selected destination.
        this.DestinationCombo.Focus();
        this.DestinationCombo.IsDropDownOpen = true;
    }

    /// <summary>Raised when the user picks a destination from the list; the argument is its folder.</summary>
    public event EventHandler<string>? DestinationChosen;

    public event EventHandler? ManageFileNameTemplatesRequested;

    public event EventHandler? DestinationNoticeLinkClicked;

    public event EventHandler? AddDestinationRequested;

    /// <summary>Opens the host's folder browser starting at the given path; returns the chosen path, or null if cancelled.</summary>
    public Func<string, string?>? BrowseForFolderHandler { get; set; }

    /// <summary>Bytes of previously written backup files referencing a destination (②/⑤), or 0 if unknown.</summary>
    public Func<string, long>? UsedByBackupsProbe { get; set; }

    /// <summary>Whether the chosen target is on the same disk as the source; no probe (e.g.
    /// restore mode) means no hint.</summary>
    public Func<string, bool>? SameDiskWithSourceProbe { get; set; }

    private static Brush Frozen(Color color)
    {
        SolidColorBrush brush = new(color);
        // Frozen brushes are shared by static fields and item rows, and freezing makes them usable
        // across threads.
        brush.Freeze();
        return brush;
    }

    public bool IsSpaceSufficient { get; private set; } = true;

    public SelectTargetFileControl()
    {
        InitializeComponent();

        // A 500 ms pause in typing triggers validation. Each keystroke restarts the clock.
        _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _debounceTimer.Tick += DebounceTimer_Tick;
    }

    #region Public Properties

    /// <summary>
    /// The full target path, combined from the folder and file name fields — or the drill-in
    /// editor's path while it is open. Setting it splits the value into both fields.
    /// </summary>
    public string Path
    {
        get
        {
            if (_editor is not null) return _editor.Path;
            string folder = this.FolderTextBox.Text?.Trim() ?? string.Empty;
            string fileName = this.FileNameTextBox.Text?.Trim() ?? string.Empty;
            string path;
            // Path.Combine can throw on malformed input. In that case the raw text is concatenated
            // so the getter never throws.
            try { path = string.IsNullOrEmpty(folder) ? fileName : System.IO.Path.Combine(folder, fileName); }
            catch { path = folder + fileName; }
            // Trailing spaces and dots are removed from the returned path only; the text boxes
            // keep what was typed.
            return SanitizeFilePath(path);
        }
        set
        {
            // Also pushed to an open editor, so a host setting Path during the dialog updates the
            // field being edited.
            SetPathParts(value);
            if (_editor is not null) _editor.Path = value;
        }
    }

    #endregion

    #region Methods

    /// <summary>Fills the folder and file name fields from a full path; an empty or unparsable path
    /// leaves the folder empty and the file name as the whole value (a path still being typed).
    /// While the fields are written, the change handlers see <c>_updatingParts</c> and don't react.</summary>
    private void SetPathParts(string? fullPath)
    {
        // Guards both text boxes. Writing them here must not restart the debounce or cancel a
        // running validation.
        _updatingParts = true;
        try
        {
            string folder = string.Empty;
            string fileName = fullPath ?? string.Empty;
            if (!string.IsNullOrEmpty(fullPath))
            {
                try
                {
                    // GetDirectoryName returns null for a root. The root then goes to the folder
                    // and the file name stays empty.
                    string? directory = System.IO.Path.GetDirectoryName(fullPath);
                    fileName = System.IO.Path.GetFileName(fullPath);
                    folder = directory ?? (fileName.Length == 0 ? fullPath : string.Empty);
                }
                catch
                {
                    // Keep the whole value as the file name.
                }
            }
            this.FolderTextBox.Text = folder;
            this.FileNameTextBox.Text = fileName;
        }
        finally
        {
            _updatingParts = false;
        }
    }

    /// <summary>Trims trailing spaces and dots from the file name and its extension (Windows
    /// trims these itself).</summary>
    private static string SanitizeFilePath(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        try
        {
            string? directory = System.IO.Path.GetDirectoryName(path);
            string fileName = System.IO.Path.GetFileName(path);
            if (string.IsNullOrEmpty(fileName)) return path;
            // For example, "backup .zip." becomes "backup.zip". The base name loses trailing
            // spaces and dots, and the extension loses leading and trailing ones.
            string baseName = System.IO.Path.GetFileNameWithoutExtension(fileName).TrimEnd(' ', '.');
            string extension = System.IO.Path.GetExtension(fileName);
            if (!string.IsNullOrEmpty(extension))
            {
                extension = extension[1..].Trim(' ', '.');
                // An extension made only of dots or spaces is dropped entirely instead of leaving
                // a lone ".".
                if (!string.IsNullOrEmpty(extension)) extension = "." + extension;
            }
            fileName = baseName + extension;
            // A path with no folder part (GetDirectoryName returns null) comes back as the bare
            // file name.
            return directory is null ? fileName : System.IO.Path.Combine(directory, fileName);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// Bytes the target must have free; set via <see cref="Init"/> or <see cref="UpdateStatus"/>.
    /// </summary>
    public ulong? RequiredSpace { get; private set; }

    /// <summary>
    /// Validates <see cref="Path"/> against the kind of target this control edits: a folder must
    /// merely be a usable location (created on demand); a backup file additionally must be
    /// free to create. Both consider the missing space.
    /// </summary>
    private PathCheckResult CheckTarget(string path, ulong? requiredSpace) => Kind == TargetKind.Folder
        ? PathValidator.CheckFolder(path, requiredSpace)
        : PathValidator.CheckPath(path, requiredSpace);

    /// <summary>Whether <see cref="Path"/> is acceptable for the current <see cref="Kind"/>.</summary>
    public bool IsValid
    {
        get
        {
            if (string.IsNullOrWhiteSpace(this.Path)) return false;
            // A missing folder is created on demand, and a shortfall is shown in the storage box,
            // so neither makes the path invalid. Whether there is enough space is reported
            // separately by IsSpaceSufficient.
            return this.CheckTarget(this.Path, RequiredSpace) switch
            {
                PathCheckResult.Valid or PathCheckResult.FolderDoesNotExist => true,
                PathCheckResult.MissingSpace => true, // free space checked in UI
                _ => false
            };
        }
    }

    /// <summary>Initializes the control with an initial <paramref name="path"/> and optional <paramref name="requiredSpace"/>.</summary>
    /// <param name="path">The initial backup file path.</param>
    /// <param name="requiredSpace">Bytes that the target must have free.</param>
    public void Init(string path, ulong? requiredSpace)
    {
        this.Path = path;
        UpdateStatus(requiredSpace);
    }

    /// <summary>Tells the control which destinations exist — the path prefix identifies the selected one in the list.</summary>
    public void SetDestinations(IEnumerable<DestinationOption> destinations)
    {
        // Entries with an empty path are dropped, because they could never be matched or chosen. A
        // null sequence is treated as an empty list.
        _destinations = destinations?.Where(d => !string.IsNullOrEmpty(d.Path)).ToList() ?? [];
        SyncDestinationSelection();
        // Forwarded so that an open editor shows the same list.
        _editor?.SetDestinations(_destinations);
        _ = UpdateStatusAsync();
    }

    /// <summary>The suitability tag for one destination, or <see langword="null"/>
    /// when its kind draws none.</summary>
    private static (string Text, PillTone Tone)? TagFor(BackupDestinationSuitability suitability) =>
        suitability switch
        {
            BackupDestinationSuitability.RecommendedExternal =>
                (DiskResources.SummaryBackupControl_Destination_Tag_Recommended, PillTone.Success),
            BackupDestinationSuitability.SameDiskAsWindows =>
                (DiskResources.SummaryBackupControl_Destination_Tag_SameDiskWindows, PillTone.Warning),
            BackupDestinationSuitability.SameDiskAsSource =>
                (DiskResources.SummaryBackupControl_Destination_Tag_SameDiskSource, PillTone.Warning),
            BackupDestinationSuitability.NetworkFolder =>
                (DiskResources.SummaryBackupControl_Destination_Tag_Network, PillTone.Neutral),
            _ => null
        };
    /// <summary>
    /// Fills the destination list and highlights the destination the current path lives on.
    /// A typed folder on no known destination gets its own entry, so the combo never falls
    /// back to showing a drive the target isn't on.
    /// </summary>
    private void SyncDestinationSelection()
    {
        // While this flag is set, the list is being rebuilt in code. ItemsSource and SelectedItem
        // changes must not be mistaken for a user choice.
        _syncingDestinations = true;
        try
        {
        this.DestinationCombo.Visibility = Visibility.Visible;

        List<DestinationComboItem> items = [];
        string current = this.Path;
        DestinationComboItem? selected = null;
        int bestMatch = -1;
        foreach (DestinationOption dest in _destinations)
        {
            (string Text, PillTone Tone)? tag = TagFor(dest.Suitability);
            DestinationComboItem destItem = new()
            {
                Display = dest.Display,
                Capacity = FormatCapacityForList(dest),
                Path = dest.Path,
                DotBrush = dest.Available ? StatusOkBrush : StatusOffBrush,
                TagText = tag?.Text ?? string.Empty,
                TagTone = tag?.Tone ?? PillTone.Neutral,
                TagVisibility = tag is null ? Visibility.Collapsed : Visibility.Visible
            };
            items.Add(destItem);
            // For currently selected item, take the longest matching path prefix so that, e.g., a target
            // file directly on the drive root ("C:\backup.zip") doesn't match a sub-folder destination
            // ("C:\backup") just because it shares the prefix.
            if (IsPathUnderFolder(current, dest.Path) && dest.Path.Length > bestMatch)
            {
                selected = destItem;
                bestMatch = dest.Path.Length;
            }
        }
        // A typed target no destination covers gets its own selected entry.
        if (selected is null && !string.IsNullOrEmpty(current))
        {
            // Uses the typed path's folder as the entry. A path without a folder part (a bare file
            // name) gets no entry, and the combo then shows nothing selected.
            string? typedFolder = System.IO.Path.GetDirectoryName(current);
            if (!string.IsNullOrEmpty(typedFolder))
            {
                DestinationComboItem typedItem = new()
                {
                    Display = typedFolder,
                    Path = typedFolder,
                    DotBrush = StatusOffBrush
                };
                items.Add(typedItem);
                selected = typedItem;
            }
        }
        items.Add(new DestinationComboItem
        {
            Display = DiskResources.SummaryBackupControl_Destination_ChooseAnotherFolder,
            DotVisibility = Visibility.Collapsed,
            IsBrowseItem = true
        });
        // The add entry appears only when a host listens for it, and never in compact mode.
        if (this.AddDestinationRequested is not null && !_isCompact)
        {
            items.Add(new DestinationComboItem
            {
                Display = BackupDestinationFeatures.CloudDestinations
                    ? DiskResources.SummaryBackupControl_Destination_AddDestination
                    : DiskResources.SummaryBackupControl_Destination_AddNetworkDestination,
                DotVisibility = Visibility.Collapsed,
                IsAddDestinationItem = true
            });
        }
        this.DestinationCombo.ItemsSource = items;
        this.DestinationCombo.SelectedItem = selected;
        }
        finally { _syncingDestinations = false; }
    }

    /// <summary>The capacity suffix shown for a destination in the list: its total size
    /// against how much of it is free.</summary>
    private static string FormatCapacityForList(DestinationOption dest)
    {
        string capacity = CapacityText(dest);
        return string.IsNullOrEmpty(capacity) ? string.Empty : "  •  " + capacity;
    }

    /// <summary>"{Total} total · {Free} free" for a place, or empty when its size is unknown.</summary>
    private static string CapacityText(DestinationOption dest)
    {
        // A size of 0 or less means unknown, so no capacity text is shown rather than "0 total".
        if (dest.TotalBytes <= 0) return string.Empty;
        string total = string.Format(UiResources.BackupDestination_TotalSpace, ConvertBytes(dest.TotalBytes));
        string free = string.Format(UiResources.BackupDestination_FreeSpace,
            ConvertBytes(Math.Max(0, dest.FreeBytes)));
        return total + " · " + free;
    }

    private void DestinationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made in code while the list is rebuilt, so refilling it never
        // raises DestinationChosen.
        if (_syncingDestinations) return;
        // The browse entry isn't a destination — picking it opens the folder chooser instead (deferred past the combo's own selection handling).
        if (this.DestinationCombo.SelectedItem is DestinationComboItem { IsBrowseItem: true })
        {
            // Puts the previous selection back under the sync flag, so this handler doesn't react
            // to its own reset. Otherwise the browse or add row would stay selected.
            object? previous = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            _syncingDestinations = true;
            try { this.DestinationCombo.SelectedItem = previous; }
            finally { _syncingDestinations = false; }
            // Deferred until the combo has finished its selection change before the picker dialog
            // opens.
            this.Dispatcher.BeginInvoke(new Action(BrowseForFolderCore));
            return;
        }
        if (this.DestinationCombo.SelectedItem is DestinationComboItem { IsAddDestinationItem: true })
        {
            object? previous = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            _syncingDestinations = true;
            try { this.DestinationCombo.SelectedItem = previous; }
            finally { _syncingDestinations = false; }
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.AddDestinationRequested?.Invoke(this, EventArgs.Empty);
            }));
            return;
        }
        if (this.DestinationCombo.SelectedItem is DestinationComboItem selected && !string.IsNullOrEmpty(selected.Path))
        {
            DestinationChosen?.Invoke(this, selected.Path);
        }
    }

    /// <summary>Checks whether the full <paramref name="fullPath"/> is located inside the <paramref name="folder"/>.</summary>
    /// <param name="fullPath">The full path to check.</param>
    /// <param name="folder">The reference folder (without filename).</param>
    /// <returns>True, if the full path equals <paramref name="folder"/> or lies below it.</returns>
    private static bool IsPathUnderFolder(string fullPath, string folder)
    {
        if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(folder)) return false;
        // Trailing separators are trimmed first, so "C:\" becomes "C:" and then matches every path
        // on that drive.
        string folderWithSlash = folder.Replace('/', '\\').TrimEnd('\\');
        string dir = fullPath.Replace('/', '\\').TrimEnd('\\');
        // The separator is appended before StartsWith, so "C:\backup" matches "C:\backup\x.zip"
        // but not "C:\backup2\x.zip". Slashes are normalised and the comparison ignores case, as
        // Windows paths do.
        return folderWithSlash.Length > 0 &&
               (dir.Equals(folderWithSlash, StringComparison.OrdinalIgnoreCase) ||
                dir.StartsWith(folderWithSlash + "\\", StringComparison.OrdinalIgnoreCase));
    }

    private void BrowseForFolder_Click(object sender, RoutedEventArgs e) => BrowseForFolderCore();

    /// <summary>
    /// Folder picker: choosing a folder puts the target there, keeping the current file name.
    /// The host may supply its own picker; otherwise the <see cref="OpenFolderDialog"/> runs,
    /// owned by this control's window.
    /// </summary>
    private void BrowseForFolderCore()
    {
        string current = this.FolderTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(current))
        {
            try { current = System.IO.Path.GetDirectoryName(this.Path) ?? string.Empty; }
            catch
            {
                // Unparsable current path: start the picker without a location.
            }
        }

        string? folder = BrowseForFolderHandler is not null
            ? BrowseForFolderHandler(current)
            : BrowseWithDefaultDialog(current);
        if (!string.IsNullOrEmpty(folder))
        {
            // Only the folder changes; the file name stays.
            _updatingParts = true;
            try { this.FolderTextBox.Text = folder; }
            finally { _updatingParts = false; }
            UpdateStatus();
        }
    }

    /// <summary>
    /// Fallback picker for when no folder-picker handler is supplied: shows the
    /// <see cref="OpenFolderDialog"/> (owned by this control's window) and returns the chosen
    /// folder, or <see langword="null"/> when cancelled or the dialog cannot run.
    /// </summary>
    private string? BrowseWithDefaultDialog(string current)
    {
        // Default Dialogs of Windows
        OpenFolderDialog dlg = new();

        if (!string.IsNullOrEmpty(current))
        {
            try { dlg.InitialDirectory = current; }
            catch (Exception)
            {
                // Ignore invalid configuration: Just don't use it
            }
        }

        try
        {
            bool? result = dlg.ShowDialog(Window.GetWindow(this));
            return result == true ? dlg.FolderName : null;
        }
        catch (Exception ex)
        {
            Internals.Log?.Error("SelectTargetFileControl: shell folder dialog failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Asks the host to open the file-name template editor.</summary>
    private void ManageTemplatesLink_Click(object sender, RoutedEventArgs e)
    {
        ManageFileNameTemplatesRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Shows a notice above the destination list with an optional action link;
    /// null or empty text hides it. Clicking the link raises
    /// <see cref="DestinationNoticeLinkClicked"/>.</summary>
    public void SetDestinationNotice(string? text, string? linkText)
    {
        // Cached so a drill-in editor opened later starts with the same notice; an open editor gets it right away.
        _noticeText = text;
        _noticeLinkText = linkText;
        _editor?.SetDestinationNotice(text, linkText);
        if (string.IsNullOrEmpty(text))
        {
            this.DestinationNotice.Visibility = Visibility.Collapsed;
            return;
        }
        this.DestinationNoticeText.Text = text;
        this.DestinationNoticeLink.Content = linkText ?? string.Empty;
        this.DestinationNoticeLink.Visibility = string.IsNullOrEmpty(linkText)
            ? Visibility.Collapsed : Visibility.Visible;
        this.DestinationNotice.Visibility = Visibility.Visible;
    }

    private void DestinationNoticeLink_Click(object sender, RoutedEventArgs e)
    {
        DestinationNoticeLinkClicked?.Invoke(this, EventArgs.Empty);
    }

    private void ChooseAnotherButton_Click(object sender, RoutedEventArgs e) => this.DestinationCombo.IsDropDownOpen = true;

    /// <summary>Opens the full destination panel in a dialog; OK moves the path back here.</summary>
    private void ChoosePathButton_Click(object sender, RoutedEventArgs e)
    {
        string original = this.Path;
        SelectTargetFileControl editor = new()
        {
            Kind = Kind,
            BrowseForFolderHandler = this.BrowseForFolderHandler,
            UsedByBackupsProbe = this.UsedByBackupsProbe,
            SameDiskWithSourceProbe = this.SameDiskWithSourceProbe
        };
        // The editor's events are raised as this control's own.
        editor.DestinationChosen += (_, folder) =>
        {
            DestinationChosen?.Invoke(this, folder);
        };
        editor.ManageFileNameTemplatesRequested += (_, args) =>
        {
            ManageFileNameTemplatesRequested?.Invoke(this, args);
        };
        editor.DestinationNoticeLinkClicked += (_, args) =>
        {
            DestinationNoticeLinkClicked?.Invoke(this, args);
        };
        if (this.AddDestinationRequested is not null)
            editor.AddDestinationRequested += (_, args) => AddDestinationRequested?.Invoke(this, args);
        // Init must run before SetDestinations, so the editor already holds the path when it picks
        // its selected destination.
        editor.Init(original, RequiredSpace);
        editor.SetDestinations(_destinations);
        // Cached notice (can arrive before the dialog is constructed).
        editor.SetDestinationNotice(_noticeText, _noticeLinkText);

        DestinationPathDialog dialog = new(editor, () => this.UpdateButtonsCallback?.Invoke())
        {
            Owner = Window.GetWindow(this)
        };
        PathDialogOpening?.Invoke(this, EventArgs.Empty);
        // Set only while the modal dialog runs. Path and UpdateStatus then go to the editor, so a
        // host reading Path during the dialog sees the path being edited. The finally block always
        // clears it, even if ShowDialog throws.
        _editor = editor; // while the modal dialog is shown, Path/UpdateStatus delegate to it
        bool result;
        try { result = dialog.ShowDialog() == true; }
        finally { _editor = null; }

        // Cancel keeps what the user typed before opening.
        SetPathParts(result ? editor.Path : original);
        UpdateStatus();
        // Raised last, once the path is back in this control.
        PathDialogClosed?.Invoke(this, result);
    }

    /// <summary>Re-runs validation right away. <paramref name="requiredSpace"/> replaces
    /// <see cref="RequiredSpace"/> only when provided, and is passed on to an open drill-in editor.</summary>
    public void UpdateStatus(ulong? requiredSpace = null)
    {
        if (requiredSpace.HasValue)
            this.RequiredSpace = requiredSpace;

        // Passes on the raw argument, not the stored value, so null leaves the editor's required
        // space alone too.
        _editor?.UpdateStatus(requiredSpace);

        // Immediate check (e.g. after template selection)
        _debounceTimer.Stop();
        _ = UpdateStatusAsync();
    }

    /// <summary>
    /// Restarts the debounce clock on every keystroke: the folder-exists check can block for
    /// seconds on UNC targets, so it must only run once the typing pauses — never for an
    /// intermediate path the user is still completing.
    /// </summary>
    private void TargetTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingParts) return;
        _debounceTimer.Stop();
        // Cancels the running validation at once, so stale results are dropped even before the
        // timer restarts the check.
        _validationCts?.Cancel(); // abort any in-flight (stale) validation right away
        _debounceTimer.Start();
    }

    private async void DebounceTimer_Tick(object? sender, EventArgs e)
    {
        _debounceTimer.Stop();
        await UpdateStatusAsync();
    }

    /// <summary>
    /// Validates the current <see cref="Path"/> off-thread (the checks can block on network
    /// paths) and applies the hints, the storage box and the verdict. Stale runs are
    /// discarded via CancellationToken — only the latest run's results reach the UI.
    /// </summary>
    private async Task UpdateStatusAsync()
    {
        // Cancels and replaces the previous run's source. Each run keeps its own local cts, so
        // only the latest run passes the cancellation check after the await.
        _validationCts?.Cancel();
        _validationCts?.Dispose();
        CancellationTokenSource cts = new();
        _validationCts = cts;

        // These values are read on the UI thread before Task.Run. The background work then only
        // sees snapshots, never the text boxes or properties.
        string path = Path;
        ulong? requiredSpace = RequiredSpace;
        Func<string, long>? probe = UsedByBackupsProbe;
        Func<string, bool>? sameDiskProbe = SameDiskWithSourceProbe;
        // An empty folder target has nothing to check: no hint, no storage box, no verdict.
        if (Kind == TargetKind.Folder && string.IsNullOrWhiteSpace(path))
        {
            InvalidPath.Visibility = PathWillBeCreated.Visibility = Visibility.Collapsed;
            StorageBox.Visibility = Visibility.Collapsed;
            VerdictPanel.Visibility = Visibility.Collapsed;
            IsSpaceSufficient = true;
            _compactState = null;
            RenderCompactVerdict();
            SyncDestinationSelection();
            UpdateButtonsCallback?.Invoke();
            return;
        }
        PathCheckResult result;
        StorageSnapshot storage;
        bool sameDisk;
        try
        {
            (result, storage, sameDisk) = await Task.Run(
                () => (CheckTarget(path, requiredSpace), ComputeStorage(path, requiredSpace, probe),
                       SafeSameDiskProbe(path, sameDiskProbe)), cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // A newer run may have replaced this one after Task.Run had already finished. This check
        // stops an older result from overwriting a newer one.
        if (cts.IsCancellationRequested) return;

        ApplyValidationLabels(result);
        long missing = ApplyStorage(storage);
        ApplyDestinationVerdict(missing, sameDisk);
        // A missing-space result counts as insufficient space too.
        IsSpaceSufficient &= result != PathCheckResult.MissingSpace;
        _compactState = new CompactState(path, result,
            storage.Total > 0 ? storage.Free : null, missing, sameDisk);
        // The full-panel apply calls above made the storage box and verdict visible again, so
        // compact mode hides them after they run.
        if (_isCompact)
        {
            StorageBox.Visibility = Visibility.Collapsed;
            VerdictPanel.Visibility = Visibility.Collapsed;
        }
        RenderCompactVerdict();
        SyncDestinationSelection();
        UpdateButtonsCallback?.Invoke();
    }

    private CompactState? _compactState;

    /// <summary>The compact row's verdict, rendered from the latest validation (null before any) — full panel state is untouched.</summary>
    private void RenderCompactVerdict()
    {
        if (!_isCompact) return;
        var state = _compactState;
        if (state is null || string.IsNullOrWhiteSpace(state.Path))
        {
            CompactVerdictText.Text = string.Empty;
            CompactProblemPill.Visibility = CompactChooseAnotherButton.Visibility = Visibility.Collapsed;
            return;
        }

        // The folder the path lands in — the folder itself, or its parent for a file target.
        string folder;
        try
        {
            // A folder target lands in itself; a file target lands in its parent. A null parent (a
            // root path) falls back to the path itself.
            folder = (Kind == TargetKind.Folder ? state.Path : System.IO.Path.GetDirectoryName(state.Path))
                     ?? state.Path;
        }
        catch
        {
            folder = state.Path;
        }

        // Create-on-demand is benign — mark the folder, don't call it a problem.
        if (state.Result == PathCheckResult.FolderDoesNotExist)
            folder = string.Format(DiskResources.SelectTargetFileControl_Compact_WillBeCreated, folder);

        var chips = new List<string>();
        bool actionTarget = state.Result is PathCheckResult.InvalidFile or PathCheckResult.IllegalPathCharacters
            or PathCheckResult.FolderIsAFile;
        bool doesNotFit = state.MissingBytes > 0;
        // A path problem outranks a shortfall in the pill, and a path problem also suppresses the
        // same-disk and free-space chips.
        string? problem = actionTarget
            ? DiskResources.SelectTargetFileControl_Compact_InvalidPath
            : doesNotFit
                ? string.Format(DiskResources.SelectTargetFileControl_Compact_DoesNotFit, ConvertBytes(state.MissingBytes))
                : null;
        // The pill names the problem; the chips add the same-disk note or the free space, then the folder.
        CompactProblemPill.Text = problem ?? string.Empty;
        CompactProblemPill.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
        if (!actionTarget)
        {
            if (state.SameDisk) chips.Add(DiskResources.SelectTargetFileControl_Compact_SameDisk);
            // The free space is shown only when nothing needs saying: no shortfall, not the same
            // disk, and a known drive size (FreeBytes is null when the total is unknown).
            if (!doesNotFit && !state.SameDisk && state.FreeBytes is long free)
                chips.Add(string.IsNullOrWhiteSpace(_compactFitNote)
                    ? string.Format(DiskResources.SelectTargetFileControl_Compact_Fits, ConvertBytes(free))
                    : string.Format(DiskResources.SelectTargetFileControl_Compact_FitsWithNote,
                        ConvertBytes(free), _compactFitNote));
        }
        chips.Add(folder);
        CompactVerdictText.Text = string.Join(" · ", chips);

        bool offerChoose = doesNotFit || actionTarget || state.SameDisk;
        // For an invalid path, the row offers only Change…, because picking another destination
        // wouldn't fix the typed name.
        CompactChooseAnotherButton.Visibility = offerChoose && !actionTarget
            ? Visibility.Visible : Visibility.Collapsed;

        LayoutCompactPanel();
    }

    /// <summary>Narrowest width the compact verdict text keeps before the row wraps.</summary>
    private const double CompactMinTextWidth = 200;

    /// <summary>Re-flows the compact row whenever its width changes (parent resize, row showing or hiding).</summary>
    private void CompactPanel_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged) LayoutCompactPanel();
    }

    /// <summary>Lays out the compact row: pill, verdict text and buttons side by side when they
    /// fit; otherwise the buttons, and when the pill leaves too little room also the text, move
    /// to rows of their own.</summary>
    private void LayoutCompactPanel()
    {
        double width = CompactPanel.ActualWidth;
        // Before the first layout the width is 0, so nothing is laid out yet. SizeChanged calls
        // this again once the row has a width.
        if (!_isCompact || width <= 0) return;

        Size infinite = new(double.PositiveInfinity, double.PositiveInfinity);
        double pillWidth = 0;
        if (CompactProblemPill.Visibility == Visibility.Visible)
        {
            CompactProblemPill.Measure(infinite);
            pillWidth = CompactProblemPill.DesiredSize.Width;
        }
        CompactActions.Measure(infinite);
        double actionsWidth = CompactActions.DesiredSize.Width;

        // When the pill and the minimum text width alone don't fit, the text moves below the pill
        // and the buttons move to a third row. For example, a 150-wide pill at a width of 320
        // gives 350 > 320.
        bool buttonsOwnRow = pillWidth > 0 && pillWidth + CompactMinTextWidth > width;
        // Otherwise the buttons alone wrap when the pill, the text and the buttons together exceed
        // the width. For example, 0 + 200 + 180 at a width of 350 wraps the buttons to row 1.
        bool wrap = buttonsOwnRow || pillWidth + CompactMinTextWidth + actionsWidth > width;
        PlaceInCompactGrid(CompactVerdictText,
            row: buttonsOwnRow ? 1 : 0, column: buttonsOwnRow ? 0 : 1, columnSpan: buttonsOwnRow ? 3 : 1);
        CompactVerdictText.Margin = buttonsOwnRow
            ? new Thickness(0, 4, 0, 0)
            : new Thickness(0);
        PlaceInCompactGrid(CompactActions,
            row: wrap ? (buttonsOwnRow ? 2 : 1) : 0, column: wrap ? 0 : 2, columnSpan: wrap ? 3 : 1);
        // When wrapped, the buttons sit flush-left of the full row; side by side the resource
        // margin applies.
        if (wrap)
            CompactActions.Margin = new Thickness(0, 4, 0, 0);
        else
            CompactActions.SetResourceReference(MarginProperty, "LayoutControlGapLeft");
    }

    /// <summary>Repositions an element inside the compact grid, touching only what changed.</summary>
    private static void PlaceInCompactGrid(UIElement element, int row, int column, int columnSpan)
    {
        // Each property is set only when it changes, so a re-layout that places nothing
        // differently doesn't invalidate the grid.
        if (Grid.GetRow(element) != row) Grid.SetRow(element, row);
        if (Grid.GetColumn(element) != column) Grid.SetColumn(element, column);
        if (Grid.GetColumnSpan(element) != columnSpan) Grid.SetColumnSpan(element, columnSpan);
    }

    /// <summary>Final validation once the user finishes a path typed by hand (<c>LostFocus</c>), cutting the wait short — the folder-exists check can block for seconds on UNC targets.</summary>
    private async void TargetTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // When the change came from code, leaving the box must not start a second validation.
        if (_updatingParts) return;
        _debounceTimer.Stop();
        await UpdateStatusAsync();
    }

    // ---------- Destination verdict ----------

    // Location dots in the destination list: available or not.
    private static readonly Brush StatusOkBrush = Frozen(Color.FromRgb(0x16, 0xA3, 0x4A));
    private static readonly Brush StatusOffBrush = Frozen(Color.FromRgb(0x9C, 0xA3, 0xAF));

    /// <summary>Runs the host's same-disk probe; a missing or failing probe means no.</summary>
    private static bool SafeSameDiskProbe(string path, Func<string, bool>? probe)
    {
        // Runs off the UI thread, so an exception here would otherwise fault the whole validation
        // task. A failing probe counts as "not same disk".
        try { return probe?.Invoke(path) == true; }
        catch (Exception) { return false; }
    }

    /// <summary>Shows the verdict panel for a shortfall, a same-disk target, or both;
    /// a shortfall makes it an error.</summary>
    private void ApplyDestinationVerdict(long missing, bool sameDisk)
    {
        bool doesNotFit = missing > 0;
        bool sameDiskNote = sameDisk;
        // With neither a shortfall nor a same-disk target there is no verdict to show, and the
        // panel is hidden.
        if (!doesNotFit && !sameDiskNote)
        {
            VerdictPanel.Visibility = Visibility.Collapsed;
            return;
        }
        VerdictPanel.Visibility = Visibility.Visible;
        // A shortfall makes the panel an error; a same-disk target alone makes it only a warning.
        ApplyVerdictSeverity(isError: doesNotFit);

        bool bothReasons = doesNotFit && sameDiskNote;
        VerdictReasons.Visibility = bothReasons ? Visibility.Visible : Visibility.Collapsed;
        VerdictAdvice.Visibility = bothReasons ? Visibility.Visible : Visibility.Collapsed;
        VerdictDetail.Visibility = bothReasons ? Visibility.Collapsed : Visibility.Visible;

        if (bothReasons)
        {
            VerdictTitle.Text = string.Format(
                DiskResources.SummaryBackupControl_Storage_Verdict_Title, DriveDisplayName());
            DoesNotFitLead.Text = string.Format(
                DiskResources.SummaryBackupControl_Storage_Reason_DoesNotFit_Lead, ConvertBytes(missing));
            DoesNotFitDetail.Text = DiskResources.SummaryBackupControl_Storage_Reason_DoesNotFit_Detail;
            VerdictAdvice.Text = string.Format(
                DiskResources.SummaryBackupControl_Storage_Verdict_Advice, ConvertBytes(missing));
        }
        else if (doesNotFit)
        {
            VerdictTitle.Text = Kind == TargetKind.Folder
                ? DiskResources.SummaryRestoreControl_Storage_DoesNotFit_Title
                : DiskResources.SummaryBackupControl_Storage_DoesNotFit_Title;
            VerdictDetail.Text = string.Format(
                DiskResources.SummaryBackupControl_Storage_DoesNotFit_Detail, ConvertBytes(missing));
        }
        else
        {
            VerdictTitle.Text = DiskResources.SummaryBackupControl_Storage_SameDisk_Title;
            VerdictDetail.Text = DiskResources.SummaryBackupControl_Storage_SameDisk_Detail;
        }
    }

    /// <summary>
    /// Tints the verdict panel's background, border and icon from the theme's error or
    /// warning brushes, and picks the matching icon template.
    /// </summary>
    private void ApplyVerdictSeverity(bool isError)
    {
        VerdictPanel.SetResourceReference(Border.BackgroundProperty,
            isError ? "StatusErrorBackgroundBrush" : "StatusWarningBackgroundBrush");
        VerdictPanel.SetResourceReference(Border.BorderBrushProperty,
            isError ? "StatusErrorBorderBrush" : "StatusWarningBorderBrush");
        VerdictIcon.SetResourceReference(ContentTemplateProperty, isError ? "Status.Error" : "Status.Warning");
        VerdictIcon.SetResourceReference(ForegroundProperty,
            isError ? "StatusErrorDarkBrush" : "StatusWarningStrongBrush");
    }

    /// <summary>Shows the hint for a path check result: the folder will be created, or the path is invalid.</summary>
    private void ApplyValidationLabels(PathCheckResult result)
    {
        InvalidPath.Visibility = PathWillBeCreated.Visibility = Visibility.Collapsed;
        switch (result)
        {
            case PathCheckResult.FolderDoesNotExist:
                PathWillBeCreated.Visibility = Visibility.Visible;
                break;

            case PathCheckResult.InvalidFile: // invalid path
            case PathCheckResult.IllegalPathCharacters: // illegal path characters
            case PathCheckResult.FolderIsAFile: // The "folder" part is actually a file name
                InvalidPath.Visibility = Visibility.Visible;
                break;
        }
    }

    private static StorageSnapshot ComputeStorage(string path, ulong? requiredSpace, Func<string, long>? usedByBackupsProbe)
    {
        long total = 0, free = 0, usedByBackups = 0;
        try
        {
            DriveInfoEx driveInfo = new(path);
            long? driveTotal = driveInfo.FSProperties?.TotalBytes;
            long? driveFree = driveInfo.FSProperties?.FreeBytes;
            if (driveTotal is not null) total = driveTotal.Value;
            if (driveFree is not null) free = driveFree.Value;

            string? drive = System.IO.Path.GetPathRoot(path);
            // The probe is asked for the path's root, not the full path, because backups are
            // counted per drive.
            if (!string.IsNullOrEmpty(drive) && usedByBackupsProbe is not null)
                usedByBackups = usedByBackupsProbe(drive);
        }
        catch (Exception) { } // takes care of bad paths

        return new StorageSnapshot(total, free, usedByBackups, ToLong(requiredSpace));
    }

    private readonly struct StorageSnapshot(long total, long free, long usedByBackups, long estimated)
    {
        public readonly long Total = total, Free = free, UsedByBackups = usedByBackups, Estimated = estimated;
    }

    /// <summary>
    /// Clamps a byte count that overflows long to long.MaxValue instead of wrapping negative; null
    /// means nothing is required, so 0. For example, 2^63 bytes becomes long.MaxValue and the
    /// shortfall is still reported as huge rather than as negative.
    /// </summary>
    private static long ToLong(ulong? value) => value is not { } bytes ? 0 : bytes > long.MaxValue ? long.MaxValue : (long)bytes;

    /// <summary>Fills the storage row — bar, caption and legend — from a <see cref="StorageSnapshot"/>, and returns the missing bytes (0 when nothing is missing).</summary>
    private long ApplyStorage(StorageSnapshot s)
    {
        // An unknown drive size (bad path, unreadable drive) hides the storage box and counts as
        // enough space, so an unknown disk never blocks the caller on space.
        if (s.Total <= 0)
        {
            StorageBox.Visibility = Visibility.Collapsed;
            IsSpaceSufficient = true;
            return 0;
        }

        StorageBox.Visibility = Visibility.Visible;
        long total = s.Total;
        // Free is clamped into [0, total] so a drive reporting more free than total, or a negative
        // value, can't push the used space below zero.
        long free = Math.Max(0, Math.Min(s.Free, total));
        long used = Math.Max(0, total - free);
        // Backups are a share of the used space, so the probe's figure is capped at it. For
        // example, on a 1000 GB drive with 400 GB free, used is 600; a probe reporting 700 becomes
        // 600 and other becomes 0.
        long backups = Math.Max(0, Math.Min(s.UsedByBackups, used)); // capped to the used space
        long other = Math.Max(0, used - backups);
        long estimated = Math.Max(0, s.Estimated);
        // The shortfall is what the estimate exceeds the free space by. For example, 300 GB
        // estimated against 250 GB free gives 50 GB missing; 200 GB estimated gives 0.
        long missing = Math.Max(0, estimated - free);

        // The bar: previous backups | other drive usage | this backup, in percent of the drive
        BackupsSegment.Value = (double)backups / total * 100;
        OtherSegment.Value = (double)other / total * 100;
        EstimatedSegment.Value = (double)estimated / total * 100;

        // Title names the drive; the caption shows free against total space.
        StorageTitle.Text = string.Format(
            DiskResources.SummaryBackupControl_Storage_Title, DriveDisplayName());
        CapacityCaption.Text = string.Format(
            DiskResources.BackupDestinations_FreeOfTotal,
            ConvertBytes(free), ConvertBytes(total));
        EstimatedValue.Text = string.Format(
            // A folder target (restore) names the files; a backup file names the backup.
            Kind == TargetKind.Folder
                ? DiskResources.SummaryRestoreControl_Storage_TheseFiles
                : DiskResources.BackupDestinations_ThisBackup, ConvertBytes(estimated));

        // Legend entries only for categories that have data
        EstimatedLegendItem.Visibility = estimated > 0 ? Visibility.Visible : Visibility.Collapsed;
        UsedByBackupsValue.Text = LegendValue(
            UiResources.BackupDestinations_Detail_UsedByBackups, backups);
        UsedByBackupsLegendItem.Visibility = backups > 0 ? Visibility.Visible : Visibility.Collapsed;
        OtherDataValue.Text = LegendValue(UiResources.BackupDestinations_OtherData, other);

        bool sufficientSpace = missing <= 0;
        IsSpaceSufficient = sufficientSpace;
        // Missing-space entry — hidden when there is room
        MissingLegendItem.Visibility = sufficientSpace ? Visibility.Collapsed : Visibility.Visible;
        if (!sufficientSpace)
            MissingValue.Text = LegendValue(
                DiskResources.SummaryBackupControl_Storage_MissingSpace, missing);
        return missing;
    }

    private static string LegendValue(string label, long bytes) =>
        label + " (" + ConvertBytes(Math.Max(0, bytes)) + ")";

    /// <summary>
    /// The name of the destination the path lives on — falling back to the drive root for
    /// paths no destination in the list covers.
    /// </summary>
    private string DriveDisplayName()
    {
        string path = Path;
        // The first matching destination wins here, unlike the longest-match rule in the list.
        // With nested destinations the two can name different entries.
        foreach (DestinationOption dest in _destinations)
        {
            if (IsPathUnderFolder(path, dest.Path))
                return dest.Display;
        }
        try
        {
            return System.IO.Path.GetPathRoot(path)?.TrimEnd('\\') ?? path;
        }
        catch
        {
            return path;
        }
    }

    private static string ConvertBytes(long bytes) =>
        Converter.ConvertBytes((ulong)Math.Max(0, bytes), 2, true) ?? "0";

    /// <summary>
    /// One row of the destination drop-down: a destination, the typed folder, or the browse
    /// and add entries.
    /// </summary>
    internal sealed class DestinationComboItem
    {
        public string Display { get; init; } = string.Empty;
        public string Capacity { get; init; } = string.Empty;
        public string Path { get; init; } = string.Empty;

        // View fields, filled by the owning control (SyncDestinationSelection)
        public Brush DotBrush { get; init; } = StatusOffBrush;
        public Visibility DotVisibility { get; init; } = Visibility.Visible;
        public string TagText { get; init; } = string.Empty;
        public PillTone TagTone { get; init; } = PillTone.Neutral;
        public Visibility TagVisibility { get; init; } = Visibility.Collapsed;
        public bool IsBrowseItem { get; init; }
        public bool IsAddDestinationItem { get; init; }
    }

    /// <summary>The latest validation result, kept for the compact row's verdict, pill and Choose button.</summary>
    private sealed record CompactState(string Path, PathCheckResult Result, long? FreeBytes, long MissingBytes, bool SameDisk);
    #endregion
}
