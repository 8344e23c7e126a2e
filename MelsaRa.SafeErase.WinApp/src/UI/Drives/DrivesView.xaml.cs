/*
 * Lists drives and partitions in a WPF wizard page, lets the user select some, and hands the
 * selection to an erase task. The page runs in two modes set by IsFreeSpaceMode: wiping the free
 * space of volumes, or erasing whole disks and partitions. OnNavigatedTo stores an optional
 * preselection, checks the erase lock and starts LoadAsync the first time. LoadAsync enumerates
 * partitions on a worker thread and builds rows linked to their parent disk rows. UpdateState
 * recomputes targets, summary, duration hint and the Next button after every change. StartErase
 * rebuilds the targets, fills the mode's task, asks for confirmation and starts the operation
 * through MainWindow.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Core;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.UI.Controls;
using MelsaRa.SafeErase.WinApp.UI.Dialogs;
using MelsaRa.SafeErase.WinApp.UI.Operation;
using MelsaRa.SafeErase.WinApp.Verification;
using MelsaRa.Shared.Lib.DiskControls.Drives;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.SafeErase.WinApp.UI.Drives;

/// <summary>Wizard page for erasing drives or free space.</summary>
public partial class DrivesView : UserControl, INavigationPage
{
    /// <summary>
    /// The change callback re-runs ApplyMode, so setting the property from XAML or code relabels
    /// the page at once; the default false means drive mode.
    /// </summary>
    public static readonly DependencyProperty IsFreeSpaceModeProperty =
        DependencyProperty.Register(nameof(IsFreeSpaceMode), typeof(bool), typeof(DrivesView),
            new PropertyMetadata(false, (d, _) => ((DrivesView)d).ApplyMode()));

    /// <summary>
    /// The selection source of truth; row view models wrap its partitions, and SelectedTargets and
    /// UpdateState read selection flags from here.
    /// </summary>
    private readonly DiskImagePartitionCollection _model = [];
    /// <summary>
    /// Bound to the grid in the constructor; LoadAsync replaces its contents in the model's
    /// enumeration order.
    /// </summary>
    private readonly ObservableCollection<DriveRowViewModel> _rows = [];
    /// <summary>
    /// One instance is reused; UpdateState changes its hint and Next state and pushes it to the
    /// footer on every call.
    /// </summary>
    private readonly WizardStepButtons _buttons = new()
    {
        PreviousVisible = true,
        PreviousCancel = true,
        NextVisible = true,
    };

    /// <summary>
    /// Set only after InitializeComponent, so handlers that fire while the XAML is being built
    /// return early instead of touching controls that may not exist yet.
    /// </summary>
    private readonly bool _componentsCreated;
    private bool _loaded;
    private bool _loading;
    /// <summary>
    /// Kept until rows are loaded, because ApplyPreselection does nothing before _loaded is true.
    /// </summary>
    private FreeSpacePreselection? _pendingPreselection;

    public DrivesView()
    {
        // Must run first; every named control used below is created here.
        InitializeComponent();
        _componentsCreated = true;
        DrivesGrid.ItemsSource = _rows;
        // Going back also resets the session, unlike the mode switch, which navigates without a
        // reset.
        Footer.MovePreviousCallback = () => MainWindow.Instance?.NavigateTo(NavTarget.Start, resetSession: true);
        Footer.MoveNextCallback = StartErase;
        LockPanel.OpenSettingsCallback = () => MainWindow.Instance?.OpenSettingsDialog("freespace");
        // The picker starts from the stored standard method each time the page is constructed.
        MethodPicker.SelectedMethod = SharedConfig.UserSettings.StdMethod;
        AccessibilityHelper.NameExpanderHeader(
            OptionsExpander, Strings.Drives_Options_Title, OptionsSummary);
        // Applies the initial mode text, since the property callback does not run for the default
        // value.
        ApplyMode();
    }

    public bool IsFreeSpaceMode
    {
        get => (bool)GetValue(IsFreeSpaceModeProperty);
        set => SetValue(IsFreeSpaceModeProperty, value);
    }

    public int HelpTopicId => IsFreeSpaceMode ? 206 : 203;

    /// <summary>
    /// A preselection is only stored here; it is applied either now, if rows are already loaded, or
    /// at the end of LoadAsync.
    /// </summary>
    public void OnNavigatedTo(object? parameter)
    {
        if (parameter is FreeSpacePreselection preselection)
        {
            _pendingPreselection = preselection;
        }

        // A NotAdministrator lock disables the grid and skips loading; other locks still load
        // rows, but UpdateState keeps Next disabled while any lock is set.
        LockPanel.Lock = FeatureLockedPanel.GetEraseLock(IsFreeSpaceMode);
        bool canErase = LockPanel.Lock != FeatureLock.NotAdministrator;
        DrivesGrid.IsEnabled = canErase;
        if (canErase && !_loaded)
        {
            _ = LoadAsync();
        }
        else
        {
            // Without a load, a pending preselection is applied against the existing rows; if
            // nothing was ever loaded it stays pending.
            ApplyPreselection();
        }

        LoadOptions();
        UpdateState();
    }

    /// <summary>
    /// With nothing selected the page can be left silently; otherwise the user must confirm, and
    /// confirming clears every selection before leaving.
    /// </summary>
    public bool CanNavigateAway()
    {
        if (!_model.AnySelected)
        {
            return true;
        }

        CustomMessageWindow confirm = new(Strings.ApplyChangesWithoutDeletionListQuestion, false, true);
        if (confirm.ShowDialog() != true)
        {
            return false;
        }

        _model.Selected = false;
        UpdateState();
        return true;
    }

    // ------------------------------------------------------------------
    // Mode handling
    // ------------------------------------------------------------------

    private void ApplyMode()
    {
        bool freeSpace = IsFreeSpaceMode;
        ExplanationRun.Text = (freeSpace
            ? Strings.Drives_Explanation_FreeSpace
            : Strings.Drives_Explanation_Drives) + " ";
        SwitchModeRun.Text = freeSpace ? Strings.Drives_SwitchToDrives : Strings.Drives_SwitchToFreeSpace;
        FreeSpaceOptions.Visibility = freeSpace ? Visibility.Visible : Visibility.Collapsed;
        // Drive options appear only in drive mode and only when formatting after erase is
        // permitted.
        DriveOptions.Visibility = !freeSpace && CanFormatAfterErase ? Visibility.Visible : Visibility.Collapsed;
        ViewButton.Visibility = freeSpace ? Visibility.Collapsed : Visibility.Visible;
        UnpartitionedItem.IsChecked = SharedConfig.UserSettings.ShowUnpartitionedAreas;
        Footer.NextText = freeSpace ? Strings.Drives_Action_FreeSpace : Strings.Drives_Action_Drives;
        // Next is styled as dangerous only in drive mode.
        Footer.IsNextDanger = !freeSpace;
        AutomationProperties.SetName(DrivesGrid, freeSpace ? Strings.PageTitle_FreeSpace : Strings.PageTitle_Drives);
        UpdateState();
    }

    // ------------------------------------------------------------------
    // Loading – the drives are enumerated off the UI thread
    // ------------------------------------------------------------------

    private async Task LoadAsync()
    {
        // Re-entrance guard: a load requested while one is running is dropped, and the running
        // load finishes and sets _loaded itself.
        if (_loading)
        {
            return;
        }

        _loading = true;
        BusyOverlay.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        // The mode is captured before the await, so the worker query and the rows use the mode
        // that was active when the load began.
        bool freeSpace = IsFreeSpaceMode;
        try
        {
            // System drives are admitted to the model in free-space mode or in the recovery
            // environment.
            bool allowSystemDrives = freeSpace || SharedConfig.IsRecoveryEnvironment;
            // Enumeration runs on the thread pool; the await resumes on the UI thread, so _model
            // and _rows are only changed there.
            var collection = await Task.Run(() =>
            {
                ServiceInterface.RefreshDrives();
                // In drive mode the second argument is the inverse of the ShowUnpartitionedAreas
                // setting, which is why toggling that setting triggers a reload.
                return freeSpace
                    ? PartitionHelper.GetPartitionCollection(true, true, true)
                    : PartitionHelper.GetPartitionCollection(false,
                        !SharedConfig.UserSettings.ShowUnpartitionedAreas, false);
            });
            _model.Init(collection, allowSystemDrives);

            // The same list instance is passed to every row constructor.
            List<string> readyRemovableDrives = [];
            bool mediaInfoFetched = false;
            Dictionary<DiskPartition, DriveRowViewModel> rowByPartition = [];
            foreach (DiskPartition partition in _model)
            {
                // SortIndex is read before the entry is stored, so rows are numbered 0, 1, 2 in
                // model order.
                rowByPartition[partition] = new DriveRowViewModel(partition, freeSpace, readyRemovableDrives, mediaInfoFetched)
                {
                    SortIndex = rowByPartition.Count,
                };
            }

            // Second pass: a row gets a ParentDrive only if its parent disk is itself in the
            // model; otherwise the link stays unset.
            foreach (DriveRowViewModel row in rowByPartition.Values)
            {
                if (row.Partition.ParentDisk is { } parent && rowByPartition.TryGetValue(parent, out DriveRowViewModel? parentRow))
                {
                    row.ParentDrive = parentRow;
                }
            }

            // The grid rows are replaced only after all rows are built and linked, so a failed
            // load leaves the previous rows untouched.
            _rows.Clear();
            foreach (DiskPartition partition in _model)
            {
                _rows.Add(rowByPartition[partition]);
            }

            // Must be set before ApplyPreselection, which returns early while _loaded is false.
            _loaded = true;
            ApplyPreselection();
        }
        catch (Exception ex)
        {
            // On failure _loaded stays false, so the next navigation to the page tries loading
            // again.
            CommonUtilities.LogException(ex);
        }
        finally
        {
            // Runs on success and failure, re-enabling Refresh and re-evaluating Next, which was
            // disabled while _loading was true.
            _loading = false;
            BusyOverlay.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            UpdateState();
        }
    }

    private void ApplyPreselection()
    {
        if (_pendingPreselection is null || !_loaded)
        {
            return;
        }

        // Only selectable partition rows are matched, never disk rows; matches are selected but
        // nothing is deselected.
        foreach (DriveRowViewModel row in _rows.Where(r => !r.IsDisk && r.IsSelectable))
        {
            // Both sides go through NormalizeVolume and are compared ignoring case, so a letter
            // typed in a different case still matches.
            if (row.VolumeLetter is not null && _pendingPreselection.Volumes.Any(volume =>
                    string.Equals(CommandLineArgs.NormalizeVolume(volume),
                        CommandLineArgs.NormalizeVolume(row.VolumeLetter), StringComparison.OrdinalIgnoreCase)))
            {
                row.Partition.Selected = true;
            }
        }

        // The preselection is consumed once; later reloads do not reapply it.
        _pendingPreselection = null;
        UpdateState();
    }

    // ------------------------------------------------------------------
    // Toolbar actions
    // ------------------------------------------------------------------

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Clearing _loaded lets LoadAsync run again and makes ApplyPreselection wait until the new
        // rows exist.
        _loaded = false;
        _ = LoadAsync();
    }

    private void View_Click(object sender, RoutedEventArgs e)
    {
        if (ViewButton.ContextMenu is { } menu)
        {
            menu.PlacementTarget = ViewButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

    private void Unpartitioned_Click(object sender, RoutedEventArgs e)
    {
        // The setting is saved before reloading because the partition query in LoadAsync reads it.
        SharedConfig.UserSettings.ShowUnpartitionedAreas = UnpartitionedItem.IsChecked;
        SharedConfig.UserSettings.Save(false);
        Refresh_Click(sender, e);
    }

    private void DrivesGrid_CheckedChanged(object? sender, EventArgs e)
    {
        if (MainWindow.Instance is not null)
        {
            // The "unsaved changes" notice only matters when something is selected.
            MainWindow.Instance.IsDirty = _model.AnySelected;
        }

        UpdateState();
    }

    private void SwitchMode_Click(object sender, RoutedEventArgs e)
    {
        // The mode is switched by navigating to the other page target rather than by flipping
        // IsFreeSpaceMode here.
        MainWindow.Instance?.NavigateTo(IsFreeSpaceMode ? NavTarget.Drives : NavTarget.FreeSpace);
    }

    // ------------------------------------------------------------------
    // Options panels
    // ------------------------------------------------------------------

    private void LoadOptions()
    {
        FreeSpaceSwitch.IsChecked = SharedConfig.UserSettings.EraseFreeSpace;
        DeepEraseSwitch.IsChecked = SharedConfig.UserSettings.EraseClusterTips;
        MftSwitch.IsChecked = SharedConfig.UserSettings.EraseMFT;
        // The SSD sentence reflects only the stored SolidErase setting; it changes through the
        // settings dialog.
        SsdRun.Text = (SharedConfig.UserSettings.SolidErase ? Strings.Drives_Options_Ssd : Strings.Drives_Options_SsdOff) + " ";
        UpdateOptionsSummary();
    }

    private void Options_Changed(object? sender, EventArgs e)
    {
        if (!_componentsCreated)
        {
            return;
        }

        // Only checkbox changes in free-space mode are persisted; other senders just refresh the
        // summary and state. The lock is recomputed because these settings feed GetEraseLock.
        if (IsFreeSpaceMode && sender is CheckBox)
        {
            SharedConfig.UserSettings.EraseFreeSpace = FreeSpaceSwitch.IsChecked == true;
            SharedConfig.UserSettings.EraseClusterTips = DeepEraseSwitch.IsChecked == true;
            SharedConfig.UserSettings.EraseMFT = MftSwitch.IsChecked == true;
            SharedConfig.UserSettings.Save(false);
            LockPanel.Lock = FeatureLockedPanel.GetEraseLock(true);
        }

        UpdateOptionsSummary();
        UpdateState();
    }

    private void UpdateOptionsSummary()
    {
        // With SolidErase on, the method is named as solid erase while the picker's method is
        // still shown as the first overwrite.
        string methodName = SharedConfig.UserSettings.SolidErase ? Strings.Method_SolidErase : MethodPicker.SelectedMethodName;
        string firstOverwrite = MethodPicker.SelectedMethodName;
        // Because + binds tighter than ?:, the format suffix is added only to the drive-mode
        // summary.
        OptionsSummary.Text = IsFreeSpaceMode
            ? string.Format(Strings.Drives_Options_Summary, methodName, firstOverwrite,
                OnOff(SharedConfig.UserSettings.EraseClusterTips), OnOff(SharedConfig.UserSettings.EraseMFT))
            : string.Format(Strings.Drives_Options_SummaryDrives, methodName, firstOverwrite)
            + (FormatAfterErase ? " · " + Strings.Drives_Options_SummaryFormat : string.Empty);
    }

    // ------------------------------------------------------------------
    // Drive-erase options (normal software only)
    // ------------------------------------------------------------------

    private static bool CanFormatAfterErase
    {
        get => !SharedConfig.IsFortressMode && !SharedConfig.IsValnoLio;
    }

    /// <summary>
    /// True only in drive mode, when formatting is permitted and the switch is checked.
    /// </summary>
    private bool FormatAfterErase => !IsFreeSpaceMode && CanFormatAfterErase && FormatSwitch.IsChecked == true;

    private static string OnOff(bool value) => value ? Strings.Drives_On : Strings.Drives_Off;

    private void SsdSettings_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance?.OpenSettingsDialog("ssd");
    }

    // ------------------------------------------------------------------
    // Selection and start
    // ------------------------------------------------------------------

    /// <summary>Builds the erase targets from the current grid selection.</summary>
    private List<EraseTargets.EraseTarget> SelectedTargets()
    {
        // Free-space targets are the selected non-drive partitions that carry an item; disks never
        // appear in this mode.
        if (IsFreeSpaceMode)
        {
            return [.. _model.Where(p => !p.IsDrive && p.Selected == true && p.Item is not null).Select(p => p.Item!)];
        }

        // For disks the disk-level selection flag is passed, for partitions their own flag, plus
        // whether the parent disk is selected; DiskEraseSelection turns these rows into targets.
        return DiskEraseSelection.GetTargets(_model
            .Where(p => p.Item is not null)
            .Select(p => new DiskSelectionRow(p.Item, p.IsDrive, p.IsDrive ? p.IsDiskSelected : p.Selected,
                p.ParentDisk?.IsDiskSelected == true)));
    }

    private void UpdateState()
    {
        if (!_componentsCreated)
        {
            return;
        }

        List<EraseTargets.EraseTarget> targets = SelectedTargets();
        string names = string.Join(", ", targets.Select(t => t.DisplayName));
        // Free-space size sums the free bytes of selected partitions, counting null as 0; for
        // example 10 GB and 5 GB free give 15 GB. Drive mode sums the targets' sizes.
        long sizeBytes = IsFreeSpaceMode
            ? _model.Where(p => !p.IsDrive && p.Selected == true).Sum(p => (long)(p.Free ?? 0))
            : targets.Sum(t => t.Size);

        SummaryText.Text = targets.Count == 0
            ? Strings.Drives_SummaryNone
            : string.Format(IsFreeSpaceMode ? Strings.Drives_Summary_FreeSpace : Strings.Drives_Summary_Drives,
                names, EraseJobInfo.FormatSize(sizeBytes));

        // The data size feeds both the duration hint and the method picker.
        MethodPicker.DataSize = sizeBytes;
        string duration = EraseJobInfo.EstimateDuration(MethodPicker.SelectedMethod, sizeBytes);

        // A new hint is built on every call; it is empty when nothing is selected.
        TextBlock hint = new()
        {
            Text = targets.Count == 0
                ? string.Empty
                : IsFreeSpaceMode
                    ? string.Format(Strings.Drives_Hint_Duration, duration)
                    : string.Format(Strings.Drives_Hint_DrivesWarning, names, duration),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
        };
        // A resource reference lets the brush follow theme changes.
        hint.SetResourceReference(TextBlock.ForegroundProperty,
            IsFreeSpaceMode ? "TextSecondaryBrush" : "StatusErrorDarkBrush");
        _buttons.WizardActions = hint;
        // Next needs at least one target, no feature lock and no load in progress.
        _buttons.NextEnabled = targets.Count > 0 && LockPanel.Lock == FeatureLock.None && !_loading;
        Footer.UpdateWizardButtons(_buttons);
    }

    /// <summary>
    /// True only when every target is an SSD disk or SSD partition; an empty list also yields true.
    /// </summary>
    private static bool AllOnSsd(IEnumerable<EraseTargets.EraseTarget> targets) =>
        targets.All(t => t is EraseTargets.DiskTarget { DiskType: Function.Browser.Configuration.Models.XmlDiskType.SolidStateDrive } or
                         EraseTargets.PartitionTarget { DiskType: Function.Browser.Configuration.Models.XmlDiskType.SolidStateDrive });

    private void StartErase()
    {
        // Targets and lock are checked again, since the footer state may be stale when the click
        // arrives.
        List<EraseTargets.EraseTarget> targets = SelectedTargets();
        if (targets.Count == 0 || LockPanel.Lock != FeatureLock.None)
        {
            return;
        }

        if (!EraseWarnings.MayStartErase())
        {
            return;
        }

        // The task queue is emptied first so only this start's task is queued.
        TasksToExecute.Clear();
        if (IsFreeSpaceMode
            ? !ApplyFreeSpace(targets)
            : !ApplyDrives(targets))
        {
            return;
        }

        if (IsFreeSpaceMode)
        {
            // Free-space wiping shows its own warning.
            if (!EraseWarnings.Show())
            {
                return;
            }
        }
        else
        {
            string names = string.Join(", ", targets.Select(DiskEraseSelection.GetConfirmationName));
            List<string> osWarnings = OperatingSystemDetection.GetOperatingSystemWarnings(targets);
            List<string> formatWarnings = FormatAfterErase && targets.OfType<EraseTargets.DiskTarget>().Any()
                ? [Strings.Confirm_FormatAfterErase]
                : [];
            string message = string.Join(Environment.NewLine,
            [
                string.Format(Strings.Confirm_LastWarning, names),
                ..DiskEraseSelection.GetUnlistedPartitionWarnings(targets),
                ..osWarnings,
                ..formatWarnings,
            ]);
            // The confirm button is shown as dangerous when operating-system warnings are present.
            SecurityCodeDialog confirm = new(Strings.Confirm_Title_Drives, message, Strings.Confirm_Button_Drives,
                defaultButtonDanger: osWarnings.Count > 0)
            {
                Owner = Window.GetWindow(this),
            };
            List<EraseTargets.DiskTarget> diskTargets = [.. targets.OfType<EraseTargets.DiskTarget>()];
            foreach (EraseTargets.DiskTarget diskTarget in diskTargets)
            {
                // Asset tag and disposition are cleared so the details panel starts empty; the
                // values entered there are applied to the disk task only after confirmation.
                diskTarget.AssetTag = null;
                diskTarget.Disposition = null;
            }

            ErasureDetailsPanel? details = diskTargets.Count > 0
                ? new ErasureDetailsPanel(diskTargets, DiskEraseSelection.GetConfirmationName)
                : null;
            if (details is not null)
            {
                confirm.ShowDetails(details);
            }

            if (confirm.ShowDialog() != true)
            {
                // Cancelling removes the queued task so nothing runs later.
                TasksToExecute.Clear();
                return;
            }

            details?.Apply(DiskEraseTask.Instance!);
        }

        if (MainWindow.Instance is not null)
        {
            MainWindow.Instance.IsDirty = false;
        }

        // After a confirmed start, selections and the format switch are reset before the operation
        // begins.
        _model.Selected = false;
        FormatSwitch.IsChecked = false;
        UpdateOptionsSummary();
        UpdateState();
        // The request carries the chosen method and whether every target lies on an SSD.
        MainWindow.Instance?.StartEraseOperation(new EraseOperationRequest(MethodPicker.SelectedMethod, AllOnSsd(targets)));
    }

    /// <summary>Fills the free-space task with the selected free-space regions.</summary>
    private static bool ApplyFreeSpace(List<EraseTargets.EraseTarget> targets)
    {
        // Replaces the task's previous targets with these; if the queue refuses the task, the
        // targets are cleared and false stops the start.
        FreeSpaceWipingTask task = FreeSpaceWipingTask.Instance;
        if (task?.UserSelectedEraseTargets is null)
        {
            return false;
        }

        task.UserSelectedEraseTargets.Clear();
        foreach (EraseTargets.EraseTarget target in targets)
        {
            task.UserSelectedEraseTargets.Add(target);
        }

        if (!TasksToExecute.Add(task))
        {
            task.UserSelectedEraseTargets.Clear();
            return false;
        }

        return true;
    }

    /// <summary>Fills the drive task with the selected disks and volumes.</summary>
    private bool ApplyDrives(List<EraseTargets.EraseTarget> targets)
    {
        // Fills the single disk-erase task; returning false stops StartErase before any
        // confirmation.
        DiskEraseTask? task = DiskEraseTask.Instance;
        if (task is null)
        {
            return false;
        }

        task.ClearSelectedObjects();
        foreach (EraseTargets.EraseTarget target in targets)
        {
            // Outside fortress mode, the system drive and drives that can only be erased offline
            // are not erased from this page.
            if (!SharedConfig.IsFortressMode && !SharedConfig.IsValnoLio
                && ((target is EraseTargets.DiskTarget disk && (disk.IsOnlyDestructableOffline
                        || _model.Any(p => p.Item is EraseTargets.PartitionTarget partition
                            && (partition.IsSystemDrive || partition.IsOnlyDestructableOffline)
                            && partition.DiskId == disk.DiskId)))
                    || (target is EraseTargets.PartitionTarget partitionTarget
                        && (partitionTarget.IsSystemDrive || partitionTarget.IsOnlyDestructableOffline))))
            {
                return false;
            }

            // "Format after erase" applies to every selected disk.
            if (target is EraseTargets.DiskTarget diskTarget)
            {
                diskTarget.FormatAfterErase = FormatAfterErase;
            }

            task.UserSelectedEraseTargets?.Add(target);
        }

        // Succeeds only when at least one target was added and the queue accepted the task;
        // otherwise the task's selection is cleared.
        if (task.UserSelectedEraseTargets?.Count > 0 && TasksToExecute.Add(task))
        {
            return true;
        }

        task.ClearSelectedObjects();
        return false;
    }
}
