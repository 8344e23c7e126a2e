using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.CheckAndRepair.WinApp.Configuration;
using MelsaRa.CheckAndRepair.WinApp.UI.Support;
using MelsaRa.Shared.CheckAndRepair.Library;
using MelsaRa.Shared.Lib.Base.Localization;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using Res = MelsaRa.CheckAndRepair.WinApp.Properties.Resources;

namespace MelsaRa.CheckAndRepair.WinApp.UI.Controls;

// Runs the checks and repairs as implemented by the shared check-and-repair library. Long-running work executes on
// a background thread; callbacks to the UI are marshalled to the Dispatcher via BeginInvoke/Invoke.
public partial class CheckAndRepairView : UserControl, ICheckAndRepairCallbacks
{
    private enum WizardStep
    {
        Check,
        Repair,
        Finish
    }

    // In offline mode this is the Windows installation the user picked; otherwise null.
    private WindowsInstallation? SelectedInstallation => (TargetCombo.SelectedItem as OfflineTargetItem)?.Installation;

    private readonly CheckAndRepairEngine _engine;
    private readonly List<CheckItemRow> _rows;
    private readonly ObservableCollection<CheckItemRow> _selectedRows = new();
    private readonly List<string> _diagnostics = new();
    private readonly bool _offline = AppGlobals.OfflineMode;
    private Thread? _workerThread;
    /// <summary>
    /// Volatile because the worker thread reads it through IsCurrentWorker while the UI thread
    /// clears it on Cancel and on finish.
    /// </summary>
    private volatile bool _busy;
    private bool _repairing;
    private WizardStep _step = WizardStep.Check;
    private bool _showLogFile;
    private TargetRootWatcher? _targetRootWatcher;
    private bool _targetChangePending;

    /// <summary>
    /// True only on the thread started by the latest StartWorker while the operation is still
    /// active; a worker abandoned by Cancel fails this because _busy was reset on the UI thread,
    /// and a newer worker replaces _workerThread.
    /// </summary>
    private bool IsCurrentWorker => _busy && Thread.CurrentThread == _workerThread;

    public CheckAndRepairView()
    {
        InitializeComponent();

        Stepper.Steps = new[] { Res.Checkup, Res.Repair, Res.Finish };

        _rows = new List<CheckItemRow>
        {
            new(
                CheckItemKind.ComponentStore,
                Res.CheckComponentStoreTitle,
                Res.CheckComponentStoreDescription,
                Res.CheckingComponentStore,
                Res.RepairingComponentStore),
            new(
                CheckItemKind.SystemFiles,
                Res.CheckSystemFilesTitle,
                Res.CheckSystemFilesDesciption,
                Res.CheckingSystemFiles,
                Res.RepairingSystemFiles),
            new(
                CheckItemKind.Disk,
                Res.CheckDiskTitle,
                Res.CheckDiskDesciption,
                Res.CheckingDisk,
                Res.RepairingDisk)
        };
        // The recovery-environment check exists only for the running system, never for an offline
        // installation.
        if (!_offline)
        {
            _rows.Add(new(
                CheckItemKind.RecoveryEnvironment,
                Res.CheckRecoveryTitle,
                Res.CheckRecoveryDescription,
                Res.CheckingRecoveryEnvironment,
                Res.RepairingRecoveryEnvironment));
        }
        foreach (CheckItemRow row in _rows)
        {
            // Every checkbox toggle recomputes the enabled state of Check and Repair.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(CheckItemRow.IsChecked))
                {
                    UpdateChrome();
                }
            };
        }
        ItemList.ItemsSource = _rows;

        // Set before the engine is created and before LoadInstallations, which writes the offline
        // target into these parameters.
        Globals.CheckAndRepairParameters = new() { ProductName = "MelsaRa CheckAndRepair", HelpID = 201 };
        _engine = new(this);

        // Offline mode: the user picks the Windows installation that gets checked; the checks then run against
        // that drive letter instead of %SystemRoot%.
        if (_offline)
        {
            OfflineTargetPanel.Visibility = Visibility.Visible;
            LoadInstallations(followPublished: true);

            // Inside the RecoveryOptions environment the published target.drive can appear (or move) while the
            // dialog is open, without any action by the user. Follow it then, exactly as a fresh open would.
            if (RecoveryEnvironment.AmIRecoveryEnvironment)
            {
                // The watcher raises its event on another thread; BeginInvoke moves the handling
                // onto the UI thread without blocking it.
                _targetRootWatcher = new(() => Dispatcher.BeginInvoke(OnPublishedTargetChanged));
                // The watcher is released when the view unloads so it no longer posts to a view
                // that is gone.
                Unloaded += (_, _) =>
                {
                    _targetRootWatcher?.Dispose();
                    _targetRootWatcher = null;
                };
            }
        }

        UpdateChrome();
    }

    // (Re)fills the Windows-installation dropdown and settles the selected entry. Offline mode only.
    // followPublished: a change of the target.drive published by the RecoveryOptions is followed automatically.
    // Otherwise — when the dropdown is re-filled after an own check — an installation the user has selected
    // explicitly is preserved as long as it is still there.
    private void LoadInstallations(bool followPublished)
    {
        IReadOnlyList<WindowsInstallation> installations;
        try
        {
            installations = new WindowsInstallationFinder().FindInstallations();
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex);

            // A failed search is treated like finding no installation, which shows the "none
            // found" text and keeps Check disabled.
            installations = Array.Empty<WindowsInstallation>();
        }

        string? previous = SelectedInstallation?.Root;
        // On a refill after an own check the previous root is looked up again by path,
        // case-insensitively; if it has gone, or when following the published target, the finder's
        // default is taken.
        WindowsInstallation? choice = !followPublished && previous is not null
            ? installations.FirstOrDefault(i => string.Equals(i.Root, previous, StringComparison.OrdinalIgnoreCase)) ?? WindowsInstallationFinder.ChooseDefault(installations)
            : WindowsInstallationFinder.ChooseDefault(installations);

        List<OfflineTargetItem> items = installations.Select(i => new OfflineTargetItem(i)).ToList();
        TargetCombo.ItemsSource = items;
        // Matched by reference against the same list the items were built from, so choice always
        // maps to its wrapper; a null choice leaves the combo without a selection.
        TargetCombo.SelectedItem = items.FirstOrDefault(item => ReferenceEquals(item.Installation, choice));

        Internals.Log?.Info("Offline mode: {0} Windows installation(s) found: {1}; selected: {2}", installations.Count, string.Join("; ", installations), choice?.Root ?? "none");

        ApplyTarget();
    }

    // Publishes the selection in the CheckAndRepairParameters. The checks run synchronous with a background thread and read
    // it when they start. Previous results refer to the old target and are therefore discarded.
    private void ApplyTarget()
    {
        WindowsInstallation? installation = SelectedInstallation;
        CheckAndRepairParameters parameters = Globals.CheckAndRepairParameters!;
        // Reselecting the same root is a no-op so results already shown are not wiped by a
        // redundant SelectionChanged.
        if (string.Equals(parameters.OfflineWindowsRoot, installation?.Root, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        parameters.OfflineWindowsRoot = installation?.Root;
        // With no installation the file system falls back to NTFS. An installation without a drive
        // of its own has no target drive, so the disk check runs on its root.
        parameters.FileSystemType = installation?.FileSystem ?? "NTFS";
        parameters.TargetDrive = installation?.Drive;
        foreach (CheckItemRow row in _rows)
        {
            row.State = CheckItemState.None;
        }
    }

    private void TargetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire during InitializeComponent before _rows exists, and while a
        // worker runs the target read by the engine must not change.
        if (_rows is null || _busy)
        {
            return;
        }
        ApplyTarget();
        UpdateChrome();
    }

    // The RecoveryOptions changed the target in its combo box. While an operation is running or a later wizard
    // step is shown, the change is recorded with a pending flag.
    private void OnPublishedTargetChanged()
    {
        // Reloading now would wipe results on the Repair or Finish page or change the target under
        // a running worker, so the change is only noted.
        if (_busy || _step != WizardStep.Check)
        {
            _targetChangePending = true;
            return;
        }
        LoadInstallations(followPublished: true);
        UpdateChrome();
    }

    // A change that came in while busy or on a later wizard step gets applied as soon as the first step is
    // shown again.
    private void ApplyPendingTargetChange()
    {
        // Called from GoToStep and from Cancel, the two ways back to the Check step.
        if (_targetChangePending && !_busy && _step == WizardStep.Check)
        {
            _targetChangePending = false;
            LoadInstallations(followPublished: true);
        }
    }

    // |======================================================================
    // | Shell integration
    // |======================================================================

    public object? HeaderRightContent
    {
        get => HeaderRightHost.Content;
        set => HeaderRightHost.Content = value;
    }

    public bool IsBusy => _busy;

    public event EventHandler? BusyChanged;
    public event EventHandler? CloseRequested;

    // Asks the user to confirm cancelling the running operation. When declined the engine keeps running.
    public bool ConfirmCancelRunningOperation()
    {
        if (!_busy)
        {
            return true;
        }
        return MessageBoxEx.Show(_repairing ? Res.RepairInProgress : Res.CancelCheck, Res.ApplicationName,
            MessageBoxButton.YesNo,
            _repairing ? MessageBoxImage.Warning : MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    // Asks the engine to stop the running operation.
    public void RequestCancel()
    {
        _engine.AbortRequested = true;
    }

    private void GoToStep(WizardStep step)
    {
        _step = step;
        ApplyPendingTargetChange();
        UpdateChrome();
    }

    private void UpdateChrome()
    {
        bool busy = _busy;
        bool check = _step == WizardStep.Check;
        bool repair = _step == WizardStep.Repair;
        bool finish = _step == WizardStep.Finish;

        Stepper.CurrentIndex = (int)_step;
        Step1Header.Visibility = check ? Visibility.Visible : Visibility.Collapsed;
        Step2Header.Visibility = repair ? Visibility.Visible : Visibility.Collapsed;
        // The stronger title is used when any checked item ended in Error rather than merely
        // showing inconsistencies.
        AttentionTitle.Text = _selectedRows.Any(r => r.State == CheckItemState.Error) ? Res.ChecksNeedAttention_Title : Res.InconsistencesFound;
        ResultBanner.Visibility = finish ? Visibility.Visible : Visibility.Collapsed;
        // The source is swapped only on a real change so the list is not rebuilt on every refresh.
        if (!ReferenceEquals(ItemList.ItemsSource, check ? _rows : _selectedRows))
        {
            ItemList.ItemsSource = check ? _rows : _selectedRows;
        }
        foreach (CheckItemRow row in _rows)
        {
            row.CheckBoxVisibility = check ? Visibility.Visible
                : repair ? (row.NeedsAttention ? Visibility.Visible : Visibility.Hidden)
                : Visibility.Collapsed;
            row.CanToggle = !busy;
        }
        CheckButton.Visibility = check ? Visibility.Visible : Visibility.Collapsed;
        RepairButton.Visibility = repair ? Visibility.Visible : Visibility.Collapsed;
        FinishButton.Visibility = finish ? Visibility.Visible : Visibility.Collapsed;
        LogFileButton.Visibility = finish && _showLogFile ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = repair && !busy ? Visibility.Visible : Visibility.Collapsed;
        CheckAgainButton.Visibility = finish ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;

        // Offline mode: the target on the first step. Without a Windows installation there is no target and
        // therefore nothing that Check could act on, so Check stays disabled.
        bool targetAvailable = !_offline || SelectedInstallation is not null;
        if (_offline)
        {
            OfflineTargetChoice.Visibility = targetAvailable ? Visibility.Visible : Visibility.Collapsed;
            OfflineTargetNone.Visibility = targetAvailable ? Visibility.Collapsed : Visibility.Visible;

            // One installation that was found: show it as plain text — a disabled combo box would indent its
            // edit text, which would misalign it against the target description below.
            bool choiceEnabled = check && !busy && TargetCombo.Items.Count > 1;
            TargetCombo.IsEnabled = choiceEnabled;
            TargetCombo.Visibility = choiceEnabled ? Visibility.Visible : Visibility.Collapsed;
            TargetFixedText.Text = (TargetCombo.SelectedItem as OfflineTargetItem)?.Text ?? string.Empty;
            TargetFixedText.Visibility = choiceEnabled ? Visibility.Collapsed : Visibility.Visible;
        }
        CheckButton.IsEnabled = !busy && targetAvailable && _rows.Any(r => r.IsChecked);
        RepairButton.IsEnabled = !busy && HasSomethingToRepair();
        FinishButton.IsEnabled = !busy;
        BackButton.IsEnabled = !busy;
        CheckAgainButton.IsEnabled = !busy;
        StatusText.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
        CheckProgress.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
    }

    private void EnterBusyState()
    {
        CheckProgress.Value = 0;
        StatusText.Text = string.Empty;
        UpdateChrome();
        BusyChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LeaveBusyState()
    {
        CheckProgress.Value = 0;
        StatusText.Text = string.Empty;
        UpdateChrome();
        BusyChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ShowResult(bool success, string title, string text)
    {
        ResultTitle.Text = title;
        ResultText.Text = text;
        ResultBanner.SetResourceReference(Border.BackgroundProperty, success ? "StatusSuccessBackgroundBrush" : "StatusErrorBackgroundBrush");
        // The log button is offered only after an unsuccessful outcome.
        _showLogFile = !success;
    }

    // |======================================================================
    // | Actions
    // |======================================================================

    private bool HasSomethingToRepair()
    {
        return _selectedRows.Any(r => r.IsChecked && r.NeedsAttention);
    }

    private void CheckButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || (_offline && SelectedInstallation is null))
        {
            return;
        }
        // Snapshot taken before the worker starts, so later toggles do not change what it runs.
        List<CheckItemRow> targets = _rows.Where(r => r.IsChecked).ToList();
        if (targets.Count == 0)
        {
            return;
        }
        _selectedRows.Clear();
        foreach (CheckItemRow row in targets)
        {
            _selectedRows.Add(row);
        }
        // All rows are reset, including unchecked ones, so stale states from an earlier run do not
        // linger.
        foreach (CheckItemRow row in _rows)
        {
            row.State = CheckItemState.None;
        }
        StartWorker(targets, repair: false);
    }

    private void RepairButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !HasSomethingToRepair())
        {
            return;
        }
        // Only rows the user left checked and that still need attention are repaired.
        List<CheckItemRow> targets = _selectedRows.Where(r => r.IsChecked && r.NeedsAttention).ToList();
        StartWorker(targets, repair: true);
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Back to the check page: everything that was checked is selected again.
        foreach (CheckItemRow row in _selectedRows)
        {
            row.IsChecked = true;
        }
        GoToStep(WizardStep.Check);
    }

    private void CheckAgainButton_Click(object sender, RoutedEventArgs e)
    {
        // New check: all results reset, the previously checked items selected again.
        foreach (CheckItemRow row in _rows)
        {
            row.State = CheckItemState.None;
        }
        foreach (CheckItemRow row in _selectedRows)
        {
            row.IsChecked = true;
        }
        _showLogFile = false;
        GoToStep(WizardStep.Check);
    }

    private void FinishButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy || !ConfirmCancelRunningOperation())
        {
            return;
        }
        RequestCancel();

        // Immediately back to the check page. The worker only finishes in the background; its remaining
        // callbacks find _busy == false and are ignored.
        _busy = false;
        _repairing = false;
        foreach (CheckItemRow row in _rows)
        {
            row.State = CheckItemState.None;
        }
        foreach (CheckItemRow row in _selectedRows)
        {
            row.IsChecked = true;
        }
        _step = WizardStep.Check;
        ApplyPendingTargetChange();
        LeaveBusyState();
    }

    private void LogFileButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string logDirectory = Path.Combine(Path.GetTempPath(), "MelsaRa.CheckAndRepair");
            Directory.CreateDirectory(logDirectory);
            // The process ID in the file name keeps concurrent instances from overwriting each
            // other's log.
            string logPath = Path.Combine(logDirectory, $"CheckAndRepair-{Environment.ProcessId}.log");
            // Locked because an abandoned worker may still append until it stops.
            lock (_diagnostics)
            {
                File.WriteAllLines(logPath, _diagnostics);
            }
            Process.Start(new ProcessStartInfo { FileName = logPath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex);
            MessageBoxEx.Show(Res.LogFileUnavailable,
                Res.Error_Title,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    // |======================================================================
    // | Worker thread
    // |======================================================================

    private void StartWorker(List<CheckItemRow> targets, bool repair)
    {
        // A repair appends to the diagnostics of the check before it; only a new check starts a
        // fresh log.
        if (!repair)
        {
            lock (_diagnostics)
            {
                _diagnostics.Clear();
                _diagnostics.Add($"{"MelsaRa CheckAndRepair"} — {DateTimeOffset.Now:O}");
                if (_offline)
                {
                    _diagnostics.Add("Offline Windows installation: " + SelectedInstallation);
                    _diagnostics.Add("Windows system-file diagnostics: " + CheckAndRepairEngine.OfflineSystemFileLogPath);
                }
                else
                {
                    _diagnostics.Add("Windows system-file diagnostics: " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs", "CBS", "CBS.log"));
                }
            }
        }
        _repairing = repair;
        // Set before EnterBusyState so that UpdateChrome already renders the busy layout.
        _busy = true;
        EnterBusyState();
        // Captured on the UI thread before _workerThread is overwritten.
        Thread? previous = _workerThread;
        Thread thread = new(() =>
        {
            // A cancel that became effective only just after the previous worker's last check must not abort
            // this one as well; at the same time the new worker must not start before the previous one has
            // finished. Joining makes both hold at once.
            previous?.Join();
            _engine.AbortRequested = false;
            RunWorker(targets, repair);
        })
        { IsBackground = true };
        _workerThread = thread;
        thread.Start();
    }

    private void RunWorker(List<CheckItemRow> targets, bool repair)
    {
        int total = targets.Count;
        int current = 0;
        foreach (CheckItemRow row in targets)
        {
            // Cancel takes effect only between items; the current engine call runs to its end.
            if (_engine.AbortRequested)
            {
                break;
            }
            current++;
            ((ICheckAndRepairCallbacks)this).OnStepChanged(current, total, repair ? row.RepairProgressText : row.ProgressText);
            SetRowState(row, CheckItemState.Running);
            CheckResult result;
            try
            {
                result = Run(row.Kind, repair);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex);
                // An exception becomes a Failed result so the row still gets a final state and the
                // loop goes on with the next item.
                result = CheckResult.Failed(TimeSpan.Zero, ex.Message, ex);

                ((ICheckAndRepairCallbacks)this).OnError(Res.OperationFailed, Res.Error_Title);
            }
            // A discarded worker's results must not appear in the diagnostics.
            if (IsCurrentWorker)
            {
                RecordDiagnostic($"{row.Title}: success={result.Success}, inconsistencies={result.HasInconsistencies}, duration={result.Duration}");
                if (result.Exception is not null)
                {
                    RecordDiagnostic(result.Exception.ToString());
                }
                else if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    RecordDiagnostic(result.ErrorMessage);
                }
            }
            // The state is derived from the result and whether this was a repair.
            SetRowState(row, CheckItemRow.ResultState(result, repair));
        }
        // A worker cancelled or replaced during the loop must not move the wizard to the next
        // step.
        if (!IsCurrentWorker)
        {
            return;
        }
        // Invoke rather than BeginInvoke: the worker stays alive until the final step settles, so
        // the next StartWorker's Join also waits for FinishWorker.
        Dispatcher.Invoke(() => FinishWorker(repair));
    }

    private CheckResult Run(CheckItemKind kind, bool repair)
    {
        return kind switch
        {
            CheckItemKind.ComponentStore => _engine.CheckComponents(repair),
            CheckItemKind.SystemFiles => _engine.CheckSystemFiles(repair),
            CheckItemKind.Disk => _engine.CheckDisk(repair),
            CheckItemKind.RecoveryEnvironment => _engine.CheckAndRepairWinRE(repair),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };
    }

    private void FinishWorker(bool repair)
    {
        _busy = false;
        _repairing = false;
        if (!repair)
        {
            if (_selectedRows.Any(r => r.NeedsAttention))
            {
                // Inconsistencies found: go on to the repair page, with exactly the disturbed items selected.
                foreach (CheckItemRow row in _selectedRows)
                {
                    // Rows without problems stay on the list but unchecked, so only disturbed
                    // items are offered for repair.
                    row.IsChecked = row.NeedsAttention;
                }
                _step = WizardStep.Repair;
            }
            else
            {
                ShowResult(true, Res.NoInconsistences, Res.NoInconsistences_Text);
                _step = WizardStep.Finish;
            }
        }
        else
        {
            // Any failed, unrepaired or errored item turns the whole repair into an incomplete
            // result.
            if (_selectedRows.Any(r => r.State is CheckItemState.Failed or CheckItemState.NotRepaired or CheckItemState.Error))
            {
                ShowResult(false, Res.RepairIncomplete_Title, Res.InconsistencesFoundDescription);
            }
            else
            {
                ShowResult(true, Res.RepairFinished_Title, Res.RepairFinished_Text);
            }
            _step = WizardStep.Finish;
        }
        LeaveBusyState();
    }

    // Updates the row on the UI thread. If another operation has replaced this worker meanwhile, its update is
    // discarded instead of changing the current screen.
    private void SetRowState(CheckItemRow row, CheckItemState state)
    {
        if (!IsCurrentWorker)
        {
            return;
        }
        // Invoke blocks the worker until the row has changed, keeping the state updates in order
        // with the other callbacks.
        Dispatcher.Invoke(() => row.State = state);
    }

    // |======================================================================
    // | ICheckAndRepairCallbacks (called from the worker thread)
    // |======================================================================

    void ICheckAndRepairCallbacks.OnProgressChanged(double progressPercent)
    {
        if (!IsCurrentWorker)
        {
            return;
        }
        // The engine reports progress as a fraction; scaling by 100 maps it onto the bar's 0–100
        // range, e.g. 0.42 becomes 42, and the clamp keeps values outside 0..1 from overrunning
        // either end.
        Dispatcher.Invoke(() => CheckProgress.Value = Math.Clamp(progressPercent * 100, 0, 100));
    }

    void ICheckAndRepairCallbacks.OnStatusTextChanged(string text)
    {
        if (!IsCurrentWorker)
        {
            return;
        }
        // Status text goes only to the log and the diagnostics; it is not shown on screen.
        Internals.Log?.Info(text);
        RecordDiagnostic(text);
    }

    private void RecordDiagnostic(string text)
    {
        lock (_diagnostics)
        {
            _diagnostics.Add(text);
        }
    }

    void ICheckAndRepairCallbacks.OnStepChanged(int currentStep, int totalSteps, string stepDescription)
    {
        if (!IsCurrentWorker)
        {
            return;
        }
        RecordDiagnostic(stepDescription);
        Dispatcher.Invoke(() => StatusText.Text = string.Format(CultureInfo.CurrentCulture, Res.ProgressStep, currentStep, totalSteps) + " · " + stepDescription);
    }

    string? ICheckAndRepairCallbacks.Localize(string resourceKey, string fallback)
    {
        // The library has no resource access of its own; texts it needs from here are handed over by key —
        // from the application's resources in the application language — falling back to its built-in English text.
        return Res.ResourceManager.GetString(resourceKey, Res.Culture) ?? fallback;
    }

    void ICheckAndRepairCallbacks.OnError(string message, string title)
    {
        if (!IsCurrentWorker)
        {
            return;
        }
        RecordDiagnostic(message);
        Dispatcher.Invoke(() =>
        {
            // Re-checked on the UI thread because a Cancel queued ahead of this delegate may
            // already have left the busy state.
            if (_busy)
            {
                MessageBoxEx.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        });
    }

    /// <summary>
    /// Not gated by IsCurrentWorker: the engine blocks on the answer, so an abandoned worker still
    /// gets a reply instead of hanging.
    /// </summary>
    bool ICheckAndRepairCallbacks.OnConfirmation(string message, string title)
    {
        return Dispatcher.Invoke(() =>
            MessageBoxEx.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes);
    }

    /// <summary>
    /// Not gated either; the engine waits for the result, and null stands for a dialog the user
    /// closed without choosing a file.
    /// </summary>
    string? ICheckAndRepairCallbacks.OnBrowseForFile(string filter, string title)
    {
        return Dispatcher.Invoke(() =>
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Filter = filter,
                Title = title,
                Multiselect = false,
                CheckFileExists = true,
                CheckPathExists = true
            };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        });
    }
}
