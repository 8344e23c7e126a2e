using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Dialogs;
using MelsaRa.UpdateManager.WinApp.UI.Models;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls;

/// <summary>
/// The whole workflow screen: pick a target, add packages, check and install them, watch the log.
/// One instance serves the normal application and the WinPE launcher.
/// </summary>
public partial class UpdateManagerView : UserControl, IUpdateManagerCallbacks
{
    /// <summary>
    /// Builds the target selector's list: the discovered targets without orphaned mounts, plus the
    /// current system outside WinPE, ordered by kind and then by path.
    /// </summary>
    static List<TargetItem> BuildTargetList(IReadOnlyList<TargetInfo> discovered, IReadOnlyList<MountedImageTarget> orphans, EngineEnvironment environment)
    {
        // Mounted images that also appear among the orphans are left out by folder, not by object
        // identity.
        var items = discovered
            .Where(info => info.Target is not MountedImageTarget mount
                || !orphans.Any(orphan => SameMount(mount, orphan)))
            .ToList();
        // The current system is always listed on a full Windows session, even with no operating
        // system detected, because package management against it is a valid headline use; it simply
        // stays unavailable until an operating system is seen.
        if (!environment.IsWindowsPE && !items.Any(info => info.Target.Kind == UpdateTargetKind.Live))
            items.Insert(0, new TargetInfo { Target = UpdateTarget.Live, IsAvailable = true, Os = environment.LiveOs });
        return items
            .OrderBy(info => KindOrder(info.Target.Kind))
            .ThenBy(info => info.Target.DisplayPath, StringComparer.OrdinalIgnoreCase)
            .Select(info => new TargetItem(info))
            .ToList();
    }
    static int KindOrder(UpdateTargetKind kind) => kind switch
    {
        UpdateTargetKind.Live => 0,
        UpdateTargetKind.MountedImage => 1,
        _ => 2
    };
    /// <summary>
    /// The target the session should open on: the current system outside WinPE; inside it the
    /// published target, else the only mounted image.
    /// </summary>
    TargetItem? DefaultTarget(EngineEnvironment environment, OfflineWindowsTarget? published)
    {
        // Outside WinPE the session always opens on the current system, which BuildTargetList
        // guarantees is listed.
        if (!environment.IsWindowsPE) return _targets.FirstOrDefault(item => item.IsLive);
        if (published != null && FindTarget(published) is { } match) return match;
        var detected = _targets.Where(item => item.Kind == UpdateTargetKind.MountedImage).ToList();
        // With several mounted images and nothing published there is no safe guess, so no target
        // is chosen.
        return detected.Count == 1 ? detected[0] : null;
    }
    /// <summary>The list entry a target names, by identity first and then by where it lives.</summary>
    TargetItem? FindTarget(OfflineWindowsTarget target) =>
        _targets.FirstOrDefault(item => item.Matches(target))
        ?? _targets.FirstOrDefault(item => item.Target is OfflineWindowsTarget other
            && string.Equals(other.RootPath, target.RootPath, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The target published on the medium changed: remember that and follow it as soon as the
    /// view allows.
    /// </summary>
    void OnPublishedTargetChanged()
    {
        _publishedTargetPending = true;
        TryFollowPublishedTarget();
    }

    /// <summary>
    /// Follows a newly published target once no worker runs, the flow is at Start, no close is
    /// pending and no modal dialog is open. A refusal keeps the pending flag, and leaving a modal
    /// dialog tries again. Returns whether the switch happened.
    /// </summary>
    bool TryFollowPublishedTarget()
    {
        // Each condition defers the switch instead of forcing it: a running worker, a flow past
        // Start, a pending close or an open modal dialog all leave the pending flag set, so the
        // next call after the blocker clears can still follow the published target.
        if (!_publishedTargetPending || IsBusy || CurrentStep != FlowStep.Start || _engine is null || _closeWhenIdle is not null || ComponentDispatcher.IsThreadModal) return false;
        // The flag is cleared before the published target is read, so a target that names no
        // installation, or equals the current one, is consumed here and not retried on every later
        // call.
        _publishedTargetPending = false;
        var published = _engine.GetPublishedTarget();
        if (published is null)
        {
            Internals.Log?.Info("The target system published on the medium changed, but names no Windows installation; the target stays {0}.", _target is null ? "(none)" : _target.Target.DisplayPath);
            return false;
        }
        if (_target is not null)
        {
            var named = FindTarget(published);
            // The published target is already the one in use, so nothing is switched and the call
            // reports no change.
            if (named is not null && SameTarget(named, _target)) return false;
        }
        Internals.Log?.Info("The target system published on the medium changed to {0}; following it.", published.DisplayPath);
        ClearTransientNotice();
        if (FindTarget(published) is { } listed) SelectTarget(listed);
        else InspectAndSelect(published);
        return true;
    }
    /// <summary>
    /// Posted through the dispatcher rather than called directly, so the retry runs after the modal
    /// loop has fully unwound and ComponentDispatcher.IsThreadModal no longer reads true.
    /// </summary>
    void OnLeaveThreadModal(object? sender, EventArgs e) => _ = Dispatcher.BeginInvoke(TryFollowPublishedTarget);
    void StopTargetRootWatch()
    {
        // The handler is only detached while a watcher exists, which keeps the unsubscribe paired
        // with the subscription that came with the watcher.
        if (_targetRootWatcher is not null) ComponentDispatcher.LeaveThreadModal -= OnLeaveThreadModal;
        _targetRootWatcher?.Dispose();
        _targetRootWatcher = null;
    }
    /// <summary>
    /// Points the workflow at a target and syncs the target selector. A real change drops everything
    /// computed for the old target; the pages are reloaded unless the caller asks otherwise.
    /// </summary>
    void SelectTarget(TargetItem item, bool load = true)
    {
        bool changed = !SameTarget(_target, item);
        _target = item;
        if (changed)
        {
            // The generation is bumped only on a real change, so work started for the old target
            // can tell that its results no longer belong to the current one.
            _targetGeneration++;
            // Everything carried from the last target is about that system: the queue check against
            // its operating system, the inventory, the search results, the plan, the history and its
            // summary, and the outcome. Keeping any of it is what let a conflict appear without the
            // package behind it, because the conflict was computed somewhere else.
            DropTargetState(item);
            Internals.Log?.Info("Target selected: {0}", item == null ? "(none)" : $"{item.Kind} {item.Target.DisplayPath}");
        }
        SyncTargetCombo();
        UpdateChrome();
        if (load) LoadTaskData();
    }
    /// <summary>
    /// Returns the per-system state to Start's baseline when the target changes. Results computed for
    /// the old target must not outlive it: the installed rows, the checks on the queued packages, the
    /// search results, the plan, the history and the outcome. The queue itself is kept, because
    /// packages are not a property of the system, but every check against it is dropped.
    /// </summary>
    void DropTargetState(TargetItem newTarget)
    {
        ClearInstalledRows();
        foreach (var row in _queueRows)
        {
            row.ResetOperation();
            row.ResetCheck();
        }
        _wuRows.Clear();
        _wuLastSearchEmpty = false;
        _plan = null;
        _historyRuns.Clear();
        _historyView = null;
        _historyOther = null;
        _wuHistory.Clear();
        _wuHistoryLoaded = false;
        _installedStale = _historyStale = true;
        _loadErrors.Clear();
        _reviewRows.Clear();
        _lastOutcome = null;
        _flowTarget = null;
        // Every page returns to Start, so no step of a flow begun on the old target stays
        // reachable on the new one.
        for (int i = 0; i < _steps.Length; i++) _steps[i] = FlowStep.Start;
        RebuildHistorySources(newTarget, false);
    }
    /// <summary>
    /// Writes the current selection back to the target combo box without rebuilding its items,
    /// so updates coming from the engine or from a page switch do not flicker the control.
    /// </summary>
    void SyncTargetCombo()
    {
        // Comparing by reference skips the write when the combo already shows this exact entry; a
        // replaced entry for the same target is a new object and is written through.
        if (ReferenceEquals(TargetCombo.SelectedItem, _target)) return;
        // The flag makes the SelectionChanged handler ignore this programmatic write, which would
        // otherwise be taken as a user choice.
        _syncingControls = true;
        try { TargetCombo.SelectedItem = _target; }
        finally { _syncingControls = false; }
    }
    void TargetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Events raised by the view's own writes, empty selections and reselecting the current
        // target are ignored before any busy check.
        if (_syncingControls || TargetCombo.SelectedItem is not TargetItem item || SameTarget(item, _target)) return;
        // The combo is never read-only: during a flow a change to it is refused here and the
        // selection snapped back, so the target the flow is working on is the target the window
        // names.
        if (IsBusy || CurrentStep != FlowStep.Start)
        {
            SyncTargetCombo();
            return;
        }
        ClearTransientNotice();
        SelectTarget(item);
    }
    void SwitchToLive()
    {
        if (IsBusy) return;
        var live = _targets.FirstOrDefault(item => item.IsLive);
        if (live is not null) SelectTarget(live);
    }
    void RetryTarget()
    {
        if (IsBusy || _target is not { } item) return;
        // A fresh inspection, not a repeat of the load that failed; the refreshed entry keeps
        // whether this session mounted the target.
        StartWorker(BusyKind.ReadImageInfo, item, MelsaRa.UpdateManager.WinApp.Properties.Resources.Target_Inspecting, context =>
        {
            context.Result = _engine!.InspectTarget(item.Target, context.Cancel);
        }, context =>
        {
            // A failed inspection keeps the old entry, but the errors are still cleared and the
            // pages reloaded, so the retry always shows a fresh attempt.
            if (context.Result is EngineResult<TargetInfo> { Success: true, Value: { } refreshed })
                ReplaceTarget(item, new TargetItem(refreshed, item.IsSessionMount));
            _loadErrors.Clear();
            _installedStale = _historyStale = true;
            QueueFollowUp(() => LoadTaskData(), null);
        });
    }
    /// <summary>Swaps a target's entry for an updated one, keeping the current-target link and the list position.</summary>
    void ReplaceTarget(TargetItem old, TargetItem updated)
    {
        int index = _targets.IndexOf(old);
        // Writing into the list can move the combo's selection; the flag keeps that from being
        // read as the user picking another target.
        _syncingControls = true;
        try
        {
            if (index >= 0) _targets[index] = updated;
            else InsertTarget(updated);
            // The current-target link follows only when it pointed at the old object itself, so
            // the selection is not lost when the entry is swapped.
            if (ReferenceEquals(_target, old)) _target = updated;
        }
        finally { _syncingControls = false; }
        SyncTargetCombo();
        UpdateChrome();
    }
    /// <summary>
    /// A better OS reading for a listed target. Only the row is updated; the inventory behind it is
    /// unchanged and is not reloaded.
    /// </summary>
    void RefineTargetOs(TargetItem? item, OsVersionInfo? os)
    {
        // A reading with major version 0 or below is treated as no reading and never replaces what
        // the row already shows.
        if (item == null || os == null || os.Version.Major <= 0) return;
        var existing = _targets.FirstOrDefault(existing => existing.Matches(item.Target));
        if (existing == null || Equals(existing.Os, os)) return;
        var refined = existing.WithOs(os);
        // The running flow's target is kept on the same object as the list entry; otherwise the
        // flow would go on naming the stale row.
        if (_flowTarget is not null && _flowTarget.Matches(existing.Target)) _flowTarget = refined;
        ReplaceTarget(existing, refined);
    }
    /// <summary>
    /// Adds a target to the list in its ordered place, or replaces the entry for the same target.
    /// </summary>
    TargetItem InsertOrReplaceTarget(TargetItem item)
    {
        var existing = _targets.FirstOrDefault(existing => existing.Matches(item.Target));
        if (existing != null)
        {
            ReplaceTarget(existing, item);
            return item;
        }
        _syncingControls = true;
        try
        {
            InsertTarget(item);
        }
        finally { _syncingControls = false; }
        return item;
    }
    void InsertTarget(TargetItem item)
    {
        int index = 0;
        // Walks past every entry that sorts before or equal to the new one, by kind and then by
        // path ignoring case, so an equal path lands after the existing entries and the order
        // matches BuildTargetList.
        while (index < _targets.Count && (KindOrder(_targets[index].Kind) < KindOrder(item.Kind)
            || KindOrder(_targets[index].Kind) == KindOrder(item.Kind)
            && string.Compare(_targets[index].Target.DisplayPath, item.Target.DisplayPath, StringComparison.OrdinalIgnoreCase) <= 0))
            index++;
        _targets.Insert(index, item);
    }
    void RemoveTarget(TargetItem item)
    {
        _syncingControls = true;
        try
        {
            // The matches are copied to a list first because removing while enumerating the list
            // itself would invalidate the enumerator; every entry for the target goes, including
            // duplicates.
            foreach (var existing in _targets.Where(existing => existing.Matches(item.Target)).ToList()) _targets.Remove(existing);
        }
        finally { _syncingControls = false; }
    }
    /// <summary>
    /// Two nulls count as the same target, so clearing an already empty selection is no change.
    /// </summary>
    static bool SameTarget(TargetItem? first, TargetItem? second) =>
        first is null ? second is null : second is not null && first.Matches(second.Target);
    /// <summary>True when the target is a mounted image at the same folder (full paths, trailing separators ignored).</summary>
    static bool SameMount(UpdateTarget? target, MountedImageTarget mount) =>
        target is MountedImageTarget other && string.Equals(NormalizeFolder(other.MountPath), NormalizeFolder(mount.MountPath), StringComparison.OrdinalIgnoreCase);
    static string NormalizeFolder(string path)
    {
        string text = path;
        // A path that cannot be made absolute is compared as given, so a malformed folder still
        // compares instead of throwing.
        try { text = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or SecurityException) { }
        // Trailing separators are trimmed so that a folder written with or without a closing
        // backslash is one mount.
        return text.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
    void OtherTarget_Click(object sender, RoutedEventArgs e) => OpenTargetDialog();
    void OpenTargetDialog()
    {
        if (IsBusy || CurrentStep != FlowStep.Start || _engine is null) return;
        ClearTransientNotice();
        var images = _targets.Where(item => item.Kind == UpdateTargetKind.MountedImage).ToList();
        var offline = _targets.Where(item => item.Kind == UpdateTargetKind.OfflineWindows).ToList();
        var dialog = new TargetDialog(offline, images, ReadImageIndexes, _environment?.IsWindowsPE == true);
        if (dialog.ShowDialog() != true || dialog.Result is not { } request) return;
        Internals.Log?.Info("Other target chosen: {0} {1}{2}", request.Kind, request.Path,
            request.ImageIndex is { } index ? $" [{index.ToString(System.Globalization.CultureInfo.InvariantCulture)}]" : string.Empty);
        switch (request.Kind)
        {
            case TargetRequestKind.OfflineRoot:
                InspectAndSelect(new OfflineWindowsTarget(request.Path));
                break;
            case TargetRequestKind.MountedFolder:
                // A folder already listed as a mounted image reuses that target object, so the
                // inspection replaces the existing entry instead of adding a second one for the
                // same folder.
                var existing = _targets.Select(item => item.Target).OfType<MountedImageTarget>().FirstOrDefault(mount => SameMount(mount, new MountedImageTarget(request.Path)));
                InspectAndSelect(existing ?? new MountedImageTarget(request.Path));
                break;
            case TargetRequestKind.ImageFile:
                SwitchToImage(request);
                break;
        }
    }
    /// <summary>
    /// Reads the indexes of an image file on the background worker for the target dialog. A busy
    /// worker answers at once with a rejection instead of queuing the read.
    /// </summary>
    Task<EngineResult<IReadOnlyList<ImageIndexInfo>>> ReadImageIndexes(string imageFilePath)
    {
        // Continuations run asynchronously so the dialog's await does not resume inline inside the
        // worker's completion callback.
        var completion = new TaskCompletionSource<EngineResult<IReadOnlyList<ImageIndexInfo>>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // StartWorker returning false means nothing was queued and the completion callback will
        // never run, so the task is finished here with a Busy rejection instead of staying
        // pending.
        if (!StartWorker(BusyKind.ReadImageInfo, null, MelsaRa.UpdateManager.WinApp.Properties.Resources.TargetDialog_ReadingImage, context =>
        {
            context.Result = _engine!.GetImageIndexes(imageFilePath, context.Cancel);
        }, context =>
        {
            // A missing or differently typed result is turned into a failure, so the dialog always
            // receives an answer.
            var result = context.Result as EngineResult<IReadOnlyList<ImageIndexInfo>>
                ?? EngineResult<IReadOnlyList<ImageIndexInfo>>.Failed(TimeSpan.Zero, MelsaRa.UpdateManager.WinApp.Properties.Resources.TargetDialog_Error_ImageInfo, null, null);
            completion.TrySetResult(result);
        }))
            completion.TrySetResult(EngineResult<IReadOnlyList<ImageIndexInfo>>.Rejected(OperationOutcome.Busy, TimeSpan.Zero, MelsaRa.UpdateManager.WinApp.Properties.Resources.Servicing_Busy));
        return completion.Task;
    }
}
