/*
 * Keeps the task strip, empty-state panel and notice line in step with the view's fields, and
 * routes button clicks, keyboard shortcuts and notice or empty-state actions to the flow methods.
 * The _syncingControls and _bulkSelection flags mute the view's own change handlers while code
 * sets controls, so setting a radio or checkbox from code does not navigate or refresh chrome.
 * Most handlers do nothing while IsBusy and clear the transient notice before acting; transient
 * notices live in fields and reach the screen through UpdateChrome. A question shown during work
 * captures the current context first; if the work has moved on by the time it is answered, the
 * answer resolves the pending follow-up instead. PrepareClose and CloseWhenIdle let the host close
 * now, stay, or defer closing until the view is idle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls;

public partial class UpdateManagerView : IUpdateManagerCallbacks
{
  // Panel sync.

  private void SyncTaskStrip()
  {
    // Raised so Task_Checked ignores the IsChecked changes made below; the finally block clears it
    // even if a setter throws.
    _syncingControls = true;
    try
    {
      foreach (var (radio, task) in TaskRadios())
      {
        radio.IsChecked = task == _task;
        // Only the selected radio is a tab stop, so Tab enters the strip once and the arrow keys
        // move within it.
        radio.IsTabStop = task == _task;
      }
    }
    finally
    {
      _syncingControls = false;
    }
  }

  /// <summary>
  /// Pairs each strip radio with its task, both for syncing and for mapping a clicked radio back to
  /// a task. The keyboard handler does arithmetic on (int)UmTask, so the enum values must run from
  /// 0 to count-1 in strip order.
  /// </summary>
  private IEnumerable<(RadioButton radio, UmTask task)> TaskRadios()
  {
    yield return (TaskInstalled, UmTask.Installed);
    yield return (TaskPackages, UmTask.Packages);
    yield return (TaskWindowsUpdate, UmTask.WindowsUpdate);
    yield return (TaskHistory, UmTask.History);
  }

  private void ApplyEmptyState(EmptyState? empty)
  {
    _emptyState = empty;
    if (empty is null)
    {
      // On null only the title is reset; the text and action button keep whatever they last
      // showed.
      LiveRegion.SetText(EmptyTitle, string.Empty);
      return;
    }
    LiveRegion.SetText(EmptyTitle, empty.Title);
    EmptyText.Text = empty.Text;
    EmptyAction.Content = empty.ActionText;
    // The action button is shown only when the state has action text, and it is disabled while
    // work runs.
    EmptyAction.Visibility = Show(empty.ActionText is not null);
    EmptyAction.IsEnabled = !IsBusy;
  }

  private void ApplyNotice(Notice? notice)
  {
    _notice = notice;
    NoticeLine.Visibility = Show(notice is not null);
    if (notice is null)
    {
      LiveRegion.SetText(NoticeText, string.Empty);
      return;
    }

    // Picks the icon and brush resource key; the default arm covers every glyph except Warning and
    // Done.
    var (glyph, accent) = notice.Glyph switch
    {
      Models.NoticeGlyph.Warning => ("\uE7BA", "StatusWarningBrush"),
      Models.NoticeGlyph.Done => ("\uE73E", "StatusSuccessBrush"),
      _ => ("\uE946", "AccentBrush")
    };
    NoticeGlyph.Text = glyph;
    // A resource reference rather than a fixed brush, so the colour follows changes to that
    // resource.
    NoticeGlyph.SetResourceReference(TextBlock.ForegroundProperty, accent);
    LiveRegion.SetText(NoticeText, notice.Text);
    NoticeAction.Content = notice.Action1Text;
    NoticeAction.Visibility = Show(notice.Action1Text is not null);
    NoticeAction2.Content = notice.Action2Text;
    NoticeAction2.Visibility = Show(notice.Action2Text is not null);
    NoticeAction.IsEnabled = NoticeAction2.IsEnabled = !IsBusy;
  }

  private void SetTransientNotice(NoticeGlyph glyph, string text, string? actionText = null,
    Action? action = null)
  {
    // The label is dropped when no callback is given, so a button never appears without an action;
    // a transient notice never has a second action.
    _transientNotice = new Notice(NoticeKind.Transient, glyph, text,
      action == null ? null : actionText, null);
    _transientAction = action;
    UpdateChrome();
  }

  private void ClearTransientNotice()
  {
    // Returns early so clearing an absent notice does not trigger a needless UpdateChrome.
    if (_transientNotice == null)
    {
      return;
    }
    _transientNotice = null;
    _transientAction = null;
    UpdateChrome();
  }

  // Selection bars.

  private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    // A single row's check change refreshes at once; during SetChecked the bulk flag suppresses
    // this so OnSelectionChanged runs once after the loop.
    if (e.PropertyName == nameof(IOperationRow.IsChecked) && !_bulkSelection)
    {
      OnSelectionChanged();
    }
  }

  private void OnSelectionChanged()
  {
    // Any selection change on the Windows Update review step unchecks license consent, so consent
    // has to be given again for the changed set; the sync flag keeps the consent control's own
    // handler quiet.
    if (_task == UmTask.WindowsUpdate && CurrentStep == FlowStep.Review && LicenseConsent.IsChecked == true)
    {
      _syncingControls = true;
      try
      {
        LicenseConsent.IsChecked = false;
      }
      finally
      {
        _syncingControls = false;
      }
    }
    UpdateChrome();
  }

  private void TrackRow(INotifyPropertyChanged row)
  {
    // Removing first makes tracking idempotent: a row tracked twice still has one handler, not
    // two.
    row.PropertyChanged -= Row_PropertyChanged;
    row.PropertyChanged += Row_PropertyChanged;
  }

  private void SetChecked(IEnumerable<IOperationRow> rows, bool isChecked)
  {
    // The finally block clears the flag even if a row setter throws; the single OnSelectionChanged
    // below then refreshes chrome and consent.
    _bulkSelection = true;
    try
    {
      foreach (var row in rows)
      {
        row.IsChecked = isChecked;
      }
    }
    finally
    {
      _bulkSelection = false;
    }
    OnSelectionChanged();
  }

  private void UpdateSelectionBars(FlowStep step, bool busy, bool writable)
  {
    UpdateInstalledSelectionBar(busy, writable);
    UpdateReviewSelectionBar(step, busy, writable);
  }

  /// <summary>
  /// Tri-state for an "all" checkbox: false when none are checked, true when all are, null when
  /// some are. Three rows with two checked give null; an empty collection counts 0 and gives false.
  /// </summary>
  private static bool? AllState(IReadOnlyCollection<IOperationRow> rows)
  {
    var count = rows.Count(row => row.IsChecked);
    if (count == 0)
    {
      return false;
    }
    return count == rows.Count ? true : null;
  }

  private MountedImageTarget? FirstOrphan()
  {
    // With no target any orphan qualifies; otherwise the orphan matching the current target's
    // mount is skipped. Returns null when none is left.
    return _orphans.FirstOrDefault(orphan => _target == null || !SameMount(_target.Target, orphan));
  }

  // Panel changes and page actions.

  private void Task_Checked(object sender, RoutedEventArgs e)
  {
    // Ignores checks made from code, then finds the task by reference identity of the sending
    // radio.
    if (_syncingControls || sender is not RadioButton radio)
    {
      return;
    }
    foreach (var (tabRadio, task) in TaskRadios())
    {
      if (ReferenceEquals(tabRadio, radio))
      {
        GoToTask(task);
        break;
      }
    }
  }

  private void TaskStrip_PreviewKeyDown(object sender, KeyEventArgs e)
  {
    if (IsBusy || Keyboard.Modifiers != ModifierKeys.None)
    {
      return;
    }
    // Arrows wrap around the strip: with four tasks, Left from 0 gives (0 + 4 - 1) % 4 = 3 and
    // Right from 3 gives 0. Home and End jump to the ends; any other key gives -1 and passes
    // through unhandled.
    var count = Enum.GetValues<UmTask>().Length;
    var target = e.Key switch
    {
      Key.Left or Key.Up => ((int)_task + count - 1) % count,
      Key.Right or Key.Down => ((int)_task + 1) % count,
      Key.Home => 0,
      Key.End => count - 1,
      _ => -1
    };
    if (target < 0)
    {
      return;
    }
    e.Handled = true;
    GoToTask((UmTask)target);
    // Focus goes to the radio matching _task after GoToTask, so it lands on whichever task is
    // actually current.
    foreach (var (radio, task) in TaskRadios())
    {
      if (task == _task)
      {
        radio.Focus();
      }
    }
  }

  private void View_KeyDown(object? sender, KeyEventArgs e)
  {
    if (e.Handled || IsBusy || Keyboard.Modifiers != ModifierKeys.None)
    {
      return;
    }
    // F5 refreshes only on the start step of Installed or History and only while the Refresh
    // button is enabled; Escape on the review step goes back.
    var refresh = e.Key == Key.F5
      && CurrentStep == FlowStep.Start
      && _task is UmTask.Installed or UmTask.History;
    if (refresh && RefreshButton.IsEnabled)
    {
      e.Handled = true;
      ClearTransientNotice();
      LoadTaskData(refresh: true);
    }
    else if (e.Key == Key.Escape && CurrentStep == FlowStep.Review)
    {
      e.Handled = true;
      GoBack();
    }
  }

  private void View_Loaded(object? sender, RoutedEventArgs e)
  {
    // Loaded can be raised more than once in WPF, so the Ctrl+F hook and target detection run only
    // on the first one.
    if (_loadedOnce)
    {
      return;
    }
    _loadedOnce = true;
    var window = Window.GetWindow(this);
    if (window is not null)
    {
      InstalledFilter.HookCtrlF(window);
    }
    UpdateChrome();
    // Target detection starts on load only when AutoStart is set and an engine exists.
    if (AutoStart && _engine != null)
    {
      DetectTargets();
    }
  }

  private void BackButton_Click(object sender, RoutedEventArgs e)
  {
    GoBack();
  }

  private void GoBack()
  {
    // Going back is allowed only from review and while idle; LeaveReview runs before the step
    // changes to Start.
    if (IsBusy || CurrentStep != FlowStep.Review)
    {
      return;
    }
    ClearTransientNotice();
    LeaveReview();
    GoToStep(FlowStep.Start);
  }

  private void ExportButton_Click(object sender, RoutedEventArgs e)
  {
    if (IsBusy)
    {
      return;
    }
    ClearTransientNotice();
    switch (_task)
    {
      case UmTask.Installed:
        ExportInstalled();
        break;
      case UmTask.History:
        ExportHistory();
        break;
    }
  }

  private void RefreshButton_Click(object sender, RoutedEventArgs e)
  {
    if (IsBusy)
    {
      return;
    }
    ClearTransientNotice();
    LoadTaskData(refresh: true);
  }

  private void ShowLogButton_Click(object sender, RoutedEventArgs e)
  {
    // With no engine both log paths are passed as null.
    _diagnostics.Show(_engine?.DismLogFilePath, _engine?.CbsLogFilePath);
  }

  private void ActionButton_Click(object sender, RoutedEventArgs e)
  {
    if (IsBusy)
    {
      return;
    }
    ClearTransientNotice();
    // On the start step, Installed goes straight to review while Packages and Windows Update first
    // run a check or search; History has no start action here.
    if (CurrentStep == FlowStep.Start)
    {
      switch (_task)
      {
        case UmTask.Installed:
          GoToStep(FlowStep.Review);
          break;
        case UmTask.Packages:
          StartCheck();
          break;
        case UmTask.WindowsUpdate:
          StartWuSearch();
          break;
      }
      return;
    }
    if (CurrentStep == FlowStep.Review)
    {
      switch (_task)
      {
        case UmTask.Packages:
          StartInstall();
          break;
        case UmTask.WindowsUpdate:
          StartWuDownload();
          break;
        case UmTask.History:
          StartUndo();
          break;
      }
    }
  }

  private void DangerButton_Click(object sender, RoutedEventArgs e)
  {
    // On review, Installed removes and History undoes; History's primary action button starts the
    // same undo.
    if (IsBusy || CurrentStep != FlowStep.Review)
    {
      return;
    }
    ClearTransientNotice();
    if (_task == UmTask.Installed)
    {
      StartRemove();
    }
    else if (_task == UmTask.History)
    {
      StartUndo();
    }
  }

  private void FinishButton_Click(object sender, RoutedEventArgs e)
  {
    LeaveFinish();
  }

  private void RestartLaterButton_Click(object sender, RoutedEventArgs e)
  {
    LeaveFinish();
  }

  private void RestartNowButton_Click(object sender, RoutedEventArgs e)
  {
    RestartNow();
  }

  private void CancelButton_Click(object sender, RoutedEventArgs e)
  {
    // Does nothing if the work cannot be cancelled or a cancel is already pending. A null
    // confirmation text means cancel without asking.
    if (!BusyKinds.IsCancellable(_busy) || _cancelRequested)
    {
      return;
    }
    var question = BusyKinds.CancelConfirmText(_busy);
    if (question != null)
    {
      // The work can end while the modal question is open; if the context has changed, the answer
      // goes to the pending follow-up instead of cancelling.
      var context = _currentContext;
      var answer = AskDuringWork(() =>
        MessageBoxEx.Show(question, Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question, false));
      if (!IsCurrentContext(context))
      {
        ResolvePendingFollowUp(answer == MessageBoxResult.Yes);
        return;
      }
      if (answer != MessageBoxResult.Yes)
      {
        return;
      }
    }
    RequestCancel();
  }

  private void StopButton_Click(object sender, RoutedEventArgs e)
  {
    if (!BusyKinds.IsStoppable(_busy) || _stopRequested || !_runHasMoreItems)
    {
      return;
    }
    var item = _activeRow
      ?? _runRows.Values.FirstOrDefault(row => row.OpState is OperationItemState.Queued or OperationItemState.NotStarted);
    var name = item?.Title ?? string.Empty;
    // Counts items after the current one, treating at least one as started. With 5 items and none
    // started this gives 4; with 3 started it gives 2; it never drops below 0.
    var remaining = Math.Max(0, _runTotal - Math.Max(_runStarted, 1));
    var question = string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Stop_Confirm_Format, name, remaining);
    var context = _currentContext;
    var answer = AskDuringWork(() =>
      MessageBoxEx.Show(question, Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Warning, false));
    // Unlike cancel, a stop answer is discarded once the context has changed, and the follow-up is
    // always resolved with false.
    if (!IsCurrentContext(context))
    {
      ResolvePendingFollowUp(false);
      return;
    }
    if (answer != MessageBoxResult.Yes)
    {
      return;
    }
    RequestStop();
  }

  private void NoticeAction_Click(object sender, RoutedEventArgs e)
  {
    RunNoticeAction(first: true);
  }

  private void NoticeAction2_Click(object sender, RoutedEventArgs e)
  {
    RunNoticeAction(first: false);
  }

  private void RunNoticeAction(bool first)
  {
    // Snapshot of the current notice; the kind alone decides the action, and only StaleMount tells
    // the two buttons apart.
    var notice = _notice;
    if (notice == null || IsBusy)
    {
      return;
    }
    switch (notice.Kind)
    {
      // Acts only when an orphan still exists: the first button reuses it, the second releases it.
      case NoticeKind.StaleMount when FirstOrphan() is { } orphan:
        ClearTransientNotice();
        if (first)
        {
          UseStaleMount(orphan);
        }
        else
        {
          ReleaseStaleMount(orphan);
        }
        break;
      case NoticeKind.RestartPending:
        RestartNow();
        break;
      case NoticeKind.ImageChanged:
        ClearTransientNotice();
        UnmountSessionMount();
        break;
      case NoticeKind.ForeignImageChanged:
        ClearTransientNotice();
        StartCommit();
        break;
      case NoticeKind.DetailsIncomplete:
        ClearTransientNotice();
        StartScan(detailsOnly: true);
        break;
      case NoticeKind.Transient:
        var action = _transientAction;
        // Clear before running: the action may recreate the notice, and clearing afterwards would wipe it.
        ClearTransientNotice();
        action?.Invoke();
        break;
    }
  }

  private void EmptyAction_Click(object sender, RoutedEventArgs e)
  {
    if (_emptyState is not { } state || IsBusy)
    {
      return;
    }
    ClearTransientNotice();
    switch (state.Kind)
    {
      case EmptyKind.TargetNoneFound:
        OpenTargetDialog();
        break;
      case EmptyKind.TargetUnavailable:
        RetryTarget();
        break;
      case EmptyKind.ScanBusy:
      case EmptyKind.ScanFailed:
        // Drops the recorded error for the task before reloading it.
        _loadErrors.Remove(UmTask.Installed);
        LoadTaskData(refresh: true);
        break;
      case EmptyKind.InstalledNoMatch:
        // Only checks the option; nothing else is called from here.
        ShowSuperseded.IsChecked = true;
        break;
      case EmptyKind.WuLiveOnly:
        SwitchToLive();
        break;
      case EmptyKind.WuServiceDisabled:
      case EmptyKind.WuUnavailable:
      case EmptyKind.WuSearchFailed:
        _loadErrors.Remove(UmTask.WindowsUpdate);
        StartWuSearch();
        break;
    }
  }

  private void RestartNow()
  {
    // Not guarded by IsBusy; asks first, and a failed restart is logged and reported instead of
    // thrown.
    if (MessageBoxEx.Show(Properties.Resources.Restart_Confirm, Properties.Resources.ApplicationName,
         MessageBoxButton.YesNo, MessageBoxImage.Warning, false) != MessageBoxResult.Yes)
    {
      return;
    }
    try
    {
      Internals.Log?.Info("Restart requested by the user.");
      PowerManager.Restart(false);
    }
    catch (Exception exception)
    {
      Internals.Log?.Error(exception, "Restarting Windows failed");
      MessageBoxEx.Show(Properties.Resources.Restart_Failed, Properties.Resources.ApplicationName,
        MessageBoxButton.OK, MessageBoxImage.Error, false);
    }
  }

  // Close.

  internal CloseDecision PrepareClose()
  {
    // Once a deferred close is queued, later close requests just keep waiting without asking
    // again.
    if (_closeWhenIdle != null)
    {
      return CloseDecision.CloseWhenIdle;
    }
    if (_busy != BusyKind.None)
    {
      var context = _currentContext;
      if (BusyKinds.IsCancellable(_busy))
      {
        var answer = AskDuringWork(() =>
          MessageBoxEx.Show(Properties.Resources.Close_Busy_ReadOnly, Properties.Resources.ApplicationName,
            MessageBoxButton.YesNo, MessageBoxImage.Question, false));
        // Here the answer is checked before the context: No keeps the window open and resolves any
        // follow-up with false.
        if (answer != MessageBoxResult.Yes)
        {
          ResolvePendingFollowUp(false);
          return CloseDecision.Stay;
        }
        if (IsCurrentContext(context))
        {
          RequestCancel();
        }
        else
        {
          ResolvePendingFollowUp(true);
        }
        return CloseDecision.CloseWhenIdle;
      }
      if (BusyKinds.IsStoppable(_busy))
      {
        // The target name falls back from the work's own target to the view's target, then to the
        // live-system wording.
        var name = _currentContext?.Target?.InSentenceName ?? _target?.InSentenceName ?? Properties.Resources.Target_Live_InSentence;
        var question = string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Close_Busy_Servicing_Format, name);
        // Button1 yields OK and closes after the current item; Button4 keeps working and is both
        // the default and the cancel button, so Enter or Escape keeps the window open.
        var (answer, never) = AskDuringWork(() =>
          MessageBoxEx.Show(question, Properties.Resources.ApplicationName, new MessageBoxEx.MessageBoxButtonOverride
          {
            Button1 = Properties.Resources.Close_AfterCurrent,
            Button4 = Properties.Resources.Close_KeepWorking,
            DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button4,
            CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button4
          }, MessageBoxImage.Warning, false, false));
        if (answer != MessageBoxResult.OK)
        {
          ResolvePendingFollowUp(false);
          return CloseDecision.Stay;
        }
        if (IsCurrentContext(context))
        {
          // Marks the close-after-current path before requesting the stop.
          _closingAfterCurrent = true;
          RequestStop();
          // The command runs to its own end; this window closes afterwards.
          LiveRegion.SetText(StatusText, Properties.Resources.Busy_ClosingAfterCurrent);
        }
        else
        {
          ResolvePendingFollowUp(true);
        }
        return CloseDecision.CloseWhenIdle;
      }
      // Work that can be neither cancelled nor stopped only gets an information box, and closing
      // is always deferred.
      AskDuringWork(() =>
        MessageBoxEx.Show(Properties.Resources.Close_Busy_Wait, Properties.Resources.ApplicationName,
          MessageBoxButton.OK, MessageBoxImage.Information, false));
      ResolvePendingFollowUp(true);
      return CloseDecision.CloseWhenIdle;
    }
    if (SessionMount is { } mount)
    {
      // When idle with a session mount, the close waits for the unmount; if the unmount cannot
      // begin, the window stays.
      return BeginUnmountForClose(mount) ? CloseDecision.CloseWhenIdle : CloseDecision.Stay;
    }
    return CloseDecision.CloseNow;
  }

  /// <summary>
  /// Stores the close callback, and runs it only when the view is idle now; otherwise it stays
  /// stored, and PrepareClose returns CloseWhenIdle from then on.
  /// </summary>
  public void CloseWhenIdle(Action close)
  {
    ArgumentNullException.ThrowIfNull(close);
    _closeWhenIdle = close;
    if (_busy == BusyKind.None)
    {
      // BeginInvoke queues the call to run after the current dispatcher work returns, not inside
      // this call.
      Dispatcher.BeginInvoke(RunCloseWhenIdle);
    }
  }
}
