/*
 * Runs batches of package installs and removals against a DISM image session, one item at a time.
 * Install optionally inspects every file first, may reorder the files, and builds install work
 * items; Remove builds removal items in the order they were requested. Both hand their items to
 * Execute, which sends each one to InstallOne or RemoveOne and stops the batch on cancellation, on
 * a fatal item, or on a failure when ContinueOnError is off. Each item passes the package snapshot
 * by ref, so it compares against the list left by the item before it. Complete then works out the
 * restart and passive-update flags and saves the detail cache.
 */
using System.Diagnostics;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Targets;

using MelsaRa.Shared.WinRE.Dism;

using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing;

// Installing and removing the packages of a batch on a DISM image session.

internal sealed class PackageOperations
{
  // Share of a progress range that the approval pass is expected to take on a batch with pre-check; the rest belongs to the installation.
  private const Double PreCheckProgressShare = 0.1;

  /// <summary>
  /// The host supplies texts, progress and step events, the inspector, the operation history, the
  /// detail cache, confirmations, scratch folders and file-existence checks.
  /// </summary>
  private readonly IPackageBatchHost _host;

  // The operation history is read at most once, when a removal first looks for the source of a package.
  private IReadOnlyList<OperationHistoryEntry> _history;

  internal PackageOperations(IPackageBatchHost host)
  {
    // A null host is rejected here, so the members below never need to check it.
    _host = host ?? throw new ArgumentNullException(nameof(host));
  }

  // Approves the files, orders them as far as the caller requested it and installs them; the returned batch is complete.

  internal BatchResult Install(ServicingScope scope, UpdateTarget target, IReadOnlyList<String> filePaths,
    InstallOptions options, CancellationToken stopToken, Stopwatch stopwatch)
  {
    ArgumentNullException.ThrowIfNull(scope);
    ArgumentNullException.ThrowIfNull(target);
    ArgumentNullException.ThrowIfNull(filePaths);
    ArgumentNullException.ThrowIfNull(options);
    ArgumentNullException.ThrowIfNull(stopwatch);

    var itemCount = filePaths.Count;
    // Without pre-check this array holds only nulls, so each item goes to installation with no
    // applicability decision. After a stop during the pass, the entries from that point on stay
    // null.
    var inspections = options.PreCheck ? PreCheck(scope.Session, filePaths, stopToken) : new PackageFileInspection[itemCount];
    var items = new List<PackageWorkItem>(itemCount);

    // Items keep the caller's index order unless Order rearranges them below.
    for (var i = 0; i < itemCount; i++)
      items.Add(new PackageWorkItem { Kind = PackageWorkKind.Install, Item = filePaths[i], Inspection = inspections[i] });

    // A single file has nothing to order, so the planner is called only for two or more items.
    if (options.OrderPackages && itemCount > 1)
      items = Order(items);

    var settings = new PackageWorkSettings { ContinueOnError = options.ContinueOnError, PreventPending = options.PreventPending, WhenApplicabilityUnknown = options.WhenApplicabilityUnknown };
    // The run is given the 0.1 share only when PreCheck actually reported progress into it;
    // otherwise it starts at 0.
    var run = new BatchRun(_host, target, OperationType.Install, itemCount, null, options.PreCheck ? PreCheckProgressShare : 0);

    // The Boolean result is not needed here; Complete reads every outcome from the run itself.
    Execute(run, scope, items, settings, stopToken);

    return Complete(run, scope, stopwatch);
  }

  // Removes the packages in the order in which they were requested.

  internal BatchResult Remove(ServicingScope scope, UpdateTarget target, IReadOnlyList<String> packageNames,
    RemoveOptions options, CancellationToken stopToken, Stopwatch stopwatch)
  {
    ArgumentNullException.ThrowIfNull(scope);
    ArgumentNullException.ThrowIfNull(target);
    ArgumentNullException.ThrowIfNull(packageNames);
    ArgumentNullException.ThrowIfNull(options);
    ArgumentNullException.ThrowIfNull(stopwatch);

    // Removal items have no title or KB, so RemoveOne resolves both from the detail cache or DISM.
    var items = packageNames.Select(name => new PackageWorkItem { Kind = PackageWorkKind.Remove, Item = name }).ToArray();
    var run = new BatchRun(_host, target, OperationType.Remove, items.Length, null, 0);

    // Only ContinueOnError is copied; every other setting keeps the default value of
    // PackageWorkSettings.
    Execute(run, scope, items, new PackageWorkSettings { ContinueOnError = options.ContinueOnError }, stopToken);

    return Complete(run, scope, stopwatch);
  }

  /// <summary>Performs work items one after another until the batch is done, stop was requested or the contract for fatal items stops it.</summary>

  internal Boolean Execute(BatchRun run, ServicingScope scope, IReadOnlyList<PackageWorkItem> items,
    PackageWorkSettings settings, CancellationToken stopToken)
  {
    ArgumentNullException.ThrowIfNull(run);
    ArgumentNullException.ThrowIfNull(scope);
    ArgumentNullException.ThrowIfNull(items);
    ArgumentNullException.ThrowIfNull(settings);

    // An empty batch succeeds without taking a snapshot, so DISM is never queried.
    if (items.Count == 0)
      return true;

    // The snapshot is taken once, before the first item. TakeSnapshotAfter replaces it after each
    // item, so every item's added or removed list covers only that item.
    var snapshot = PackageSnapshot.Take(scope.Session);
    var stopped = false;

    for (var index = 0; index < items.Count; index++)
    {
      // Cancellation is checked only between items. The engine calls themselves receive
      // CancellationToken.None, so an item that has started runs to its end.
      if (stopToken.IsCancellationRequested)
        // No item is running at this point, so the stop is honored without any further wait.
      {
        Log?.Info($"{run.Operation} batch {run.BatchId}: stop requested before item {run.Position + 1} of {run.ItemCount}.");
        // Skip(index) includes the current item, because it has not begun.
        run.SkipRemaining(Describe(items.Skip(index)), "Operation_Skipped_AfterCancel", true);
        return false;
      }

      var item = items[index];
      // Any kind other than Remove is treated as an install.
      var completion = item.Kind == PackageWorkKind.Remove ? RemoveOne(run, scope, ref snapshot, item, settings) : InstallOne(run, scope, ref snapshot, item, settings);
      var result = run.CompleteItem(completion);

      LogItem(run, result);

      // Example: with ContinueOnError on, a plain failure moves on to the next item, while a fatal
      // item such as a lost session still stops here. With ContinueOnError off, either one stops
      // the batch.
      if (completion.IsFatal || (result.IsFailure && !settings.ContinueOnError))
      {
        // Fatal items stop the batch even when ContinueOnError is set; their stop reason names the cause.
        if (completion.IsFatal)
          run.SetStopReason(completion.StopMessage ?? result.Message, completion.StopErrorCode ?? result.ErrorCode);

        // Skip(index + 1) leaves out the item that just completed, since its result is already
        // recorded.
        run.SkipRemaining(Describe(items.Skip(index + 1)), "Dism_BatchStopped", false);
        stopped = true;
        break;
      }
    }

    // False means the batch ended early, whether through a stop or through cancellation.
    return stopped == false;
  }

  // Finishes the run, saves the detail cache and logs the outcome.

  private BatchResult Complete(BatchRun run, ServicingScope scope, Stopwatch stopwatch)
  {
    // A restart can only be required for a live target; for any other kind rebootRequired is
    // always false.
    var live = run.Target.Kind == UpdateTargetKind.Live;
    var sessionRebootRequired = SafeRebootRequired(scope.Session);
    // Example: on a live target, one item ending SucceededPendingReboot sets the flag even when
    // the session reports no restart.
    var rebootRequired = live && (sessionRebootRequired || run.Items.Any(item => item.Outcome == ItemOutcome.SucceededPendingReboot));

    // Passive updates are requested only for a non-live image in which at least one item
    // succeeded.
    var applyPassiveUpdates = live == false && run.AnySucceeded;

    // The cache is saved before the run completes, so details that ResolvePackageDisplay read from
    // DISM during this batch are kept.
    _host.DetailCache?.Save();

    var result = run.Complete(stopwatch, rebootRequired, applyPassiveUpdates);

    Log?.Info($"{run.Operation} batch {run.BatchId} on {run.Target.Kind} {run.Target.Key}: {result.Outcome}, {result.SucceededCount} succeeded, {result.FailedCount} failed, {result.SkippedCount} neutral, " +
      $"reboot {result.RebootRequired}, image modified {result.ImageModified}, history {result.HistoryRecorded}, in {result.Duration}.");

    return result;
  }

  // Inspects each file before anything is changed; a stop request ends the pass and keeps the inspections gathered so far.

  private PackageFileInspection[] PreCheck(IDismImageSession session, IReadOnlyList<String> filePaths, CancellationToken stopToken)
  {
    var inspections = new PackageFileInspection[filePaths.Count];
    var inspector = _host.CreateInspector();
    // Pass progress is scaled into the first tenth. Example: halfway through four files, the pass
    // reports 0.5, which is raised as 0.05.
    var progress = new BatchProgress(fraction => _host.RaiseProgress(fraction * PreCheckProgressShare), filePaths.Count);

    for (var i = 0; i < filePaths.Count; i++)
    {
      // Cancellation tokens never reset, so Execute sees the same stop before its first item and
      // skips every file.
      if (stopToken.IsCancellationRequested)
        break;

      var filePath = filePaths[i];

      progress.BeginItem(i);
      // Step numbers are 1-based; the label is the KB found in the file name, or the file name
      // itself.
      _host.RaiseStepChanged(i + 1, filePaths.Count, _host.Text("Step_Checking", GetFileDisplay(filePath, null)));

      // Only a cancellation caused by this token ends the pass quietly; any other exception
      // propagates out of Install.
      try
      {
        inspections[i] = inspector.Inspect(session, filePath, stopToken);
      }
      catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
      {
        // The inspections gathered so far are kept.
        break;
      }

      progress.CompleteItem();
    }

    return inspections;
  }

  /// <summary>
  /// Each item is mapped to a PackageFileInfo, taken from its inspection or parsed from its file
  /// name. The planner orders these infos, and each is then mapped back to its item.
  /// </summary>
  private static List<PackageWorkItem> Order(List<PackageWorkItem> items)
  {
    // Items are keyed by reference so that equal infos of different files stay distinct.
    var byInfo = new Dictionary<PackageFileInfo, PackageWorkItem>(ReferenceEqualityComparer.Instance);
    var infos = new List<PackageFileInfo>(items.Count);

    foreach (var item in items)
    {
      var info = item.Inspection?.Info ?? PackageFileInspector.FromFileName(item.Item);

      byInfo[info] = item;
      infos.Add(info);
    }

    // The lookup only works if the planner returns the same info instances it was given; a new
    // instance would not be found in byInfo.
    return InstallOrderPlanner.Order(infos).Select(info => byInfo[info]).ToList();
  }

  // Removes one package by its identity name; packages that are absent, already pending or not removable end without a change.

  private ItemCompletion RemoveOne(BatchRun run, ServicingScope scope, ref PackageSnapshot snapshot, PackageWorkItem item, PackageWorkSettings settings)
  {
    var name = item.Item;
    var session = scope.Session;

    run.BeginItem(name);

    // A package that is listed but Staged or Removed counts as not present.
    var present = snapshot.TryGet(name, out var current) && current.State is not PackageState.Staged and not PackageState.Removed;
    // A title or KB from the caller skips the lookup. A missing KB then falls back to the first
    // one found in the package name.
    var (title, kbArticleId) = item.Title is not null || item.KbArticleId is not null
      ? (item.Title, item.KbArticleId ?? KbArticle.FindAll(name).FirstOrDefault())
      : ResolvePackageDisplay(session, name, present);

    // Neutral results are built without calling the engine and carry no error code.
    OperationItemResult Neutral(ItemOutcome outcome, String key) => new()
    {
      Item = name, Title = title, KbArticleId = kbArticleId, Outcome = outcome, Message = _host.Text(key), MessageKey = key
    };

    run.ReportStep(_host.Text("Step_Removing", kbArticleId ?? title ?? name));

    if (present == false)
      return new ItemCompletion(Neutral(settings.AbsentIsSkipped ? ItemOutcome.Skipped : ItemOutcome.NotRemovable, "Remove_NotPresent"));

    // current is only read here after present is true, so TryGet found it.
    if (current.State == PackageState.UninstallPending)
      return new ItemCompletion(Neutral(settings.AbsentIsSkipped ? ItemOutcome.Skipped : ItemOutcome.NotRemovable, "Remove_AlreadyPending"));

    // Features on demand and language features are reported as not removable whatever
    // AbsentIsSkipped says.
    if (PackageClassifier.Classify(current.Name, current.ReleaseType) is UpdateKind.FeatureOnDemand or UpdateKind.LanguageFeature)
      return new ItemCompletion(Neutral(ItemOutcome.NotRemovable, "Remove_NotRemovable"));

    // The install source is looked up before the removal and attached to the completion whatever
    // the outcome.
    var source = FindInstallSource(run.Target, name);

    Exception operationError = null;
    DismSessionException sessionError = null;

    try
    {
      session.RemovePackageByName(name, run.Progress, CancellationToken.None);
    }
    catch (DismSessionException ex)
    {
      sessionError = ex;
      LogReloadFailure(run, scope, ex);
    }
    catch (Exception ex)
    {
      operationError = ex;
    }

    // Read right after the engine call, before listing packages again, so it reflects this
    // removal.
    var rebootRequired = SafeLastOperationRebootRequired(session);
    var after = TakeSnapshotAfter(run, scope, ref snapshot);
    // If the list after the item is unreadable, the requested name counts as removed only when no
    // error occurred.
    var removedPackages = after.Snapshot?.GetRemovedSince(after.Before) ?? (operationError is null ? [name] : []);

    ItemCompletion completion;

    if (operationError is not null)
    {
      var failure = Failure(name, title, kbArticleId, operationError, scope.Host);

      completion = failure with { Result = failure.Result with { RemovedPackages = removedPackages } };
    }
    else
    {
      // A null state means the package no longer appears in the list.
      var finalState = after.Snapshot?.GetState(name);

      // Example: Staged or gone gives Succeeded; still Installed while the engine asks for a
      // restart gives SucceededPendingReboot; still Installed without a restart gives Failed with
      // Remove_NoChange.
      var outcome = finalState is null or PackageState.Staged or PackageState.Removed
        ? ItemOutcome.Succeeded
        : finalState == PackageState.UninstallPending || rebootRequired
          ? ItemOutcome.SucceededPendingReboot
          : ItemOutcome.Failed;

      var message = outcome == ItemOutcome.Failed ? "Remove_NoChange" : null;
      var detail = outcome == ItemOutcome.Failed ? "State after the removal: " + finalState : null;

      completion = new ItemCompletion(new OperationItemResult
      {
        Item = name, Title = title, KbArticleId = kbArticleId, Outcome = outcome, Message = message is null ? null : _host.Text(message),
        MessageKey = message, RemovedPackages = removedPackages, RebootRequired = outcome == ItemOutcome.SucceededPendingReboot || (outcome == ItemOutcome.Succeeded && rebootRequired)
      }) { Detail = detail };
    }

    completion = completion with { SourcePath = source?.SourcePath, SourceSha256 = source?.SourceSha256 };

    // Reload and listing failures are applied last, so a fatal stop keeps the outcome computed
    // above.
    return WithFatalStop(completion, sessionError, after.Fatal);
  }

  private ItemCompletion InstallOne(BatchRun run, ServicingScope scope, ref PackageSnapshot snapshot, PackageWorkItem item, PackageWorkSettings settings)
  {
    var path = item.Item;
    var fileName = Path.GetFileName(path);
    var session = scope.Session;
    // The result key, not the path, identifies the item in results and in the run.
    String key = item.ResultKey, title, kbArticleId;

    run.BeginItem(key);

    var inspection = item.Inspection;

    title = item.Title ?? inspection?.Info.Title;
    // KB preference order: the caller's value, then the inspection, then the first KB found in the
    // file name.
    kbArticleId = item.KbArticleId ?? inspection?.Info.KbArticleId ?? KbArticle.FindAll(fileName).FirstOrDefault();

    run.ReportStep(_host.Text("Step_Installing", kbArticleId ?? title ?? fileName));

    // When a hash is expected, a missing file is reported as a changed source rather than as a
    // missing file.
    if (_host.SystemEnvironment.FileExists(path) == false)
    {
      if (item.ExpectedSha256 is not null)
        return Item(ItemOutcome.Failed, "Rollback_SourceChanged", [path]);

      return Item(ItemOutcome.Failed, "Install_FileNotFound", [path]);
    }

    if (PackageFileInspector.GetFileType(path) == PackageFileType.Unknown)
      return Item(ItemOutcome.Failed, "Install_UnsupportedFileType", [fileName]);

    // Without an inspection the switch is skipped and the file goes straight to hashing and
    // installation.
    if (inspection is not null)
      switch (inspection.Info.Applicability)
      {
        case Applicability.AlreadyInstalled:
          return Item(ItemOutcome.AlreadyInstalled, "Install_AlreadyInstalled");
        case Applicability.NotApplicable:
          return Item(ItemOutcome.NotApplicable, "Install_NotApplicable");
        case Applicability.Invalid:
          return Item(ItemOutcome.Failed, inspection.MessageKey ?? "OperationFailed", inspection.MessageArgs.ToArray(), inspection.ErrorCode, inspection.Detail);
        case Applicability.Unknown when settings.WhenApplicabilityUnknown == ApplicabilityUnknownPolicy.Skip:
          return Item(ItemOutcome.Skipped, null);
        // A confirmed prompt falls through to default and installs. Unknown applicability under
        // any other policy installs as well.
        case Applicability.Unknown when settings.WhenApplicabilityUnknown == ApplicabilityUnknownPolicy.Prompt
        && _host.Confirm(_host.Text("Install_ApplicabilityUnknown_Prompt", fileName), _host.Text("Information_Title")) == false:
          return Item(ItemOutcome.Declined, null);
        default:
          break;
      }

    // Audited files are installed from their private copy, so that a replaced source file cannot slip underneath the record. The hash is computed while the copy is taken.
    String hash;

    // scratch stays null unless a private copy is made; the finally block below receives it on
    // every path out of this try.
    string scratch = null;
    var installPath = path;

    try
    {
      try
      {
        if (item.ExpectedSha256 is not null)
        {
          // The copy and hash come from one read via CopyAndComputeSha256, and the engine is given
          // the copy.
          scratch = _host.TryCreateScratchDirectory();

          if (scratch is null)
            return Item(ItemOutcome.Failed, "Rollback_SourceChanged", [path], null, "no trusted working folder for a private copy of the source file");

          installPath = Path.Combine(scratch, fileName);
          hash = FileHash.CopyAndComputeSha256(path, installPath);
        }
        else
        {
          hash = FileHash.ComputeSha256(path);
        }
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && item.ExpectedSha256 is not null)
      {
        return Item(ItemOutcome.Failed, "Rollback_SourceChanged", [path], null, ex.Message);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        Log?.Warning(ex, "The SHA-256 of {0} could not be computed; the installation cannot be rolled back by reinstalling it later", path);

        hash = null;
      }

      // The comparison trims the expected value and ignores case. Example: an uppercase expected
      // hash with a trailing space matches the same lowercase digest.
      if (item.ExpectedSha256 is not null && String.Equals(hash, item.ExpectedSha256.Trim(), StringComparison.OrdinalIgnoreCase) == false)
        return Item(ItemOutcome.Failed, "Rollback_SourceChanged", [path], null, "SHA-256 " + hash + " instead of " + item.ExpectedSha256.Trim());

      Exception operationError = null;
      DismSessionException sessionError = null;

      try
      {
        // PreventPending is passed to the engine, and the call receives CancellationToken.None so
        // it cannot be interrupted once started.
        session.AddPackage(installPath, false, settings.PreventPending, run.Progress, CancellationToken.None);
      }
      catch (DismSessionException ex)
      {
        sessionError = ex;
        LogReloadFailure(run, scope, ex);
      }
      catch (Exception ex)
      {
        operationError = ex;
      }

      var rebootRequired = SafeLastOperationRebootRequired(session);
      var after = TakeSnapshotAfter(run, scope, ref snapshot);
      // An unreadable list yields no added packages, and the outcome below then falls back to
      // Succeeded.
      var addedPackages = after.Snapshot?.GetAddedSince(after.Before) ?? [];

      ItemCompletion completion;

      if (operationError is not null)
      {
        var failure = Failure(key, title, kbArticleId, operationError, scope.Host);

        completion = failure with { Result = failure.Result with { AddedPackages = addedPackages } };
      }
      else
      {
        // An added package that is still pending needs a restart; no added package in a readable list means nothing changed.
        var outcome = addedPackages.Any(identity => after.Snapshot.GetState(identity) == PackageState.InstallPending) ? ItemOutcome.SucceededPendingReboot :
          addedPackages.Count == 0 && after.Snapshot is not null ? ItemOutcome.AlreadyInstalled : ItemOutcome.Succeeded;

        var message = outcome == ItemOutcome.AlreadyInstalled ? "Install_NoChange" : null;

        completion = new ItemCompletion(new OperationItemResult
        {
          Item = key, Title = title, KbArticleId = kbArticleId, Outcome = outcome, Message = message is null ? null : _host.Text(message),
          MessageKey = message, AddedPackages = addedPackages,
          RebootRequired = outcome == ItemOutcome.SucceededPendingReboot || (outcome == ItemOutcome.Succeeded && rebootRequired)
        });
      }

      // The audit record carries the original path that was hashed, not the possibly temporary installation path.
      completion = completion with { SourcePath = path, SourceSha256 = hash };

      // A session that could not be reloaded, or a list that could not be read, makes the item
      // fatal here.
      return WithFatalStop(completion, sessionError, after.Fatal);
    }
    finally
    {
      // The early returns inside the try also pass through this cleanup.
      DataDirectories.DeleteScratchDirectory(scratch);
    }

    // Builds results that end before the engine is called; they carry the source path but no hash.
    ItemCompletion Item(ItemOutcome outcome, String textKey, String[] args = null, Int32? errorCode = null, String detail = null)
    {
      return new(new OperationItemResult
      {
        Item = key, Title = title, KbArticleId = kbArticleId, Outcome = outcome, Message = textKey is null ? null : _host.Text(textKey, args ?? []), MessageKey = textKey,
        ErrorCode = errorCode
      })
      {
        MessageArgs = args ?? [], SourcePath = path, Detail = detail
      };
    }
  }

  // Turns an error of the engine into a failed item; the log carries DISM's last error.

  private ItemCompletion Failure(String item, String title, String kbArticleId, Exception error, IDismHost host)
  {
    // The outcome, text key and fatal flag come from DescribeFailure, so a failed item and the
    // stop reason use the same mapping.
    var failure = DescribeFailure(error);

    // The error code is formatted only when one was found; DISM's last error is read through
    // SafeLastError.
    Log?.Error(error, "{0}: {1}{2}; DISM: {3}", item, failure.Outcome, failure.ErrorCode is { } code ? " " + EngineTextCatalog.FormatErrorCode(code) : String.Empty,
      DismHostScope.SafeLastError(host));

    var completion = new ItemCompletion(new OperationItemResult
    {
      Item = item, Title = title, KbArticleId = kbArticleId, Outcome = failure.Outcome, Message = _host.Text(failure.TextKey, failure.TextArgs.ToArray()),
      MessageKey = failure.TextKey, ErrorCode = failure.ErrorCode
    })
    {
      MessageArgs = failure.TextArgs, Detail = error.Message
    };

    // Set after construction; Execute reads it to stop the batch even when ContinueOnError is on.
    completion.IsFatal = failure.IsFatal;

    return completion;
  }

  /// <summary>Turns a fatal condition that was found only after the engine returned into a fatal completion of that item.</summary>

  private ItemCompletion WithFatalStop(ItemCompletion completion, Exception reloadFailure, Exception snapshotFailure)
  {
    // When both happened, the reload failure takes precedence, because the listing did not take
    // place then.
    var reason = reloadFailure ?? snapshotFailure;

    // An item that is already fatal keeps its own stop message and code.
    if (reason is null || completion.IsFatal)
      return completion;

    var failure = DescribeFailure(reason);
    var detail = reloadFailure is not null ? "the DISM session could not be reloaded after the item, the package list was not read: " + reloadFailure.Message : "package list after the item failed: " + reason.Message;

    // The new detail is appended after any existing detail, separated by a semicolon.
    return completion with { IsFatal = true, StopMessage = _host.Text(failure.TextKey, failure.TextArgs.ToArray()), StopErrorCode = failure.ErrorCode, Detail = String.IsNullOrEmpty(completion.Detail) ? detail : completion.Detail + "; " + detail };
  }

  private static void LogReloadFailure(BatchRun run, ServicingScope scope, DismSessionException error)
  {
    Log?.Error(error, "{0} batch {1}: item {2} succeeded, but the DISM session could not be reloaded afterwards: {3}", run.Operation, run.BatchId, run.Position + 1, DismHostScope.SafeLastError(scope.Host));
  }

  /// <summary>
  /// On success the caller's snapshot is replaced. On failure it keeps the old one, and the
  /// exception is returned as Fatal, which stops the batch.
  /// </summary>
  private static SnapshotAfter TakeSnapshotAfter(BatchRun run, ServicingScope scope, ref PackageSnapshot snapshot)
  {
    var before = snapshot;

    try
    {
      var fresh = PackageSnapshot.Take(scope.Session);

      snapshot = fresh;

      return new SnapshotAfter(before, fresh, null);
    }
    catch (Exception ex)
    {
      Log?.Error(ex, "{0} batch {1}: the packages could not be listed after item {2}: {3}", run.Operation, run.BatchId, run.Position + 1, DismHostScope.SafeLastError(scope.Host));

      return new SnapshotAfter(before, null, ex);
    }
  }

  // Finds the latest successful installation that added the package and recorded its source file and hash; identity names are compared case-insensitively.

  private OperationHistoryEntry FindInstallSource(UpdateTarget target, String packageName)
  {
    // The history is read on first need and reused for every later removal done by this instance.
    _history ??= _host.ReadHistory(target);

    // The search runs from the end of the list, so the last matching entry wins.
    for (var i = _history.Count - 1; i >= 0; i--)
    {
      var entry = _history[i];
      var found = entry.Operation is OperationType.Install or OperationType.Rollback
            && entry.Outcome is ItemOutcome.Succeeded or ItemOutcome.SucceededPendingReboot
            && String.IsNullOrWhiteSpace(entry.SourcePath) == false
            && String.IsNullOrWhiteSpace(entry.SourceSha256) == false
            && entry.AddedPackages.Contains(packageName, StringComparer.OrdinalIgnoreCase);

      if (found)
        return entry;
    }

    return null;
  }

  // Title and KB come from the detail cache or, when readFromDism is set, from DISM; the KB falls back to the package name.

  private (String Title, String KbArticleId) ResolvePackageDisplay(IDismImageSession session, String packageName, Boolean readFromDism)
  {
    var cache = _host.DetailCache;
    PackageDetails details = null;

    // A cache hit wins. DISM is asked only when readFromDism is set, and a DISM failure leaves
    // details null.
    if (cache is not null && cache.TryGet(packageName, out var cached))
      details = cached;
    else if (readFromDism)
      try
      {
        details = PackageMapper.ToDetails(session.GetPackageInfoByName(packageName));
        // Details read from DISM are cached, and Complete saves the cache.
        cache?.Set(packageName, details);
      }
      catch (DismLayerException ex)
      {
        Log?.Info("The details of {0} could not be read: {1}", packageName, ex.Message);
      }

    var kbArticleId = details?.KbArticleIds.FirstOrDefault() ?? KbArticle.FindAll(packageName).FirstOrDefault();

    return (PackageMapper.GetTitle(details?.DisplayName, details?.Description), kbArticleId);
  }

  // Describes the items that will not be worked on, for instance when a batch stops: the caller's item, the file title and the known KB number.

  private List<(String Item, String Title, String KbArticleId)> Describe(IEnumerable<PackageWorkItem> items)
  {
    var described = new List<(String Item, String Title, String KbArticleId)>();

    foreach (var item in items)
      if (item.Kind == PackageWorkKind.Install)
      {
        var fileName = Path.GetFileName(item.Item);

        described.Add((item.ResultKey, item.Title ?? item.Inspection?.Info.Title, item.KbArticleId ?? item.Inspection?.Info.KbArticleId ?? KbArticle.FindAll(fileName).FirstOrDefault()));
      }
      else
      {
        PackageDetails details = null;

        // Removal items look only in the cache; skipped items never cause a DISM read.
        if (item.Title is null && _host.DetailCache?.TryGet(item.Item, out var cached) == true)
          details = cached;

        described.Add((item.Item, item.Title ?? PackageMapper.GetTitle(details?.DisplayName, details?.Description), item.KbArticleId ?? details?.KbArticleIds.FirstOrDefault() ?? KbArticle.FindAll(item.Item).FirstOrDefault()));
      }

    return described;
  }

  /// <summary>
  /// Display order: the given KB, then the first KB in the file name, then the file name itself.
  /// </summary>
  internal static String GetFileDisplay(String filePath, String kbArticleId)
  {
    var fileName = Path.GetFileName(filePath);
    return kbArticleId ?? KbArticle.FindAll(fileName).FirstOrDefault() ?? fileName;
  }

  private static void LogItem(BatchRun run, OperationItemResult result)
  {
    var error = result.ErrorCode is { } code ? " " + EngineTextCatalog.FormatErrorCode(code) : String.Empty;
    var message = result.MessageKey is null ? String.Empty : " (" + result.MessageKey + ")";

    // Added and removed counts appear only when they are above zero.
    Log?.Info($"{run.Operation} {run.Position}/{run.ItemCount} {result.Item}: {result.Outcome}{error}{message}{(result.AddedPackages.Count > 0 ? ", added " + result.AddedPackages.Count : String.Empty)}{(result.RemovedPackages.Count > 0 ? ", removed " + result.RemovedPackages.Count : String.Empty)} in {result.Duration}.");
  }

  // Maps an error to the outcome, text and fatality of an item; a lost session, a cancellation and denied access stop the batch.

  private static ItemFailure DescribeFailure(Exception exception)
  {
    // Cancellation is checked first, so it always ends as Cancelled and fatal.
    if (exception is OperationCanceledException)
      return new ItemFailure(ItemOutcome.Cancelled, "Operation_Cancelled", [], null, true);

    // A lost session is checked before the error-code lookup, so it stays fatal even when it
    // carries a code.
    if (exception is DismSessionException)
      return new ItemFailure(ItemOutcome.Failed, "Dism_SessionLost", [], DismErrors.TryGetErrorCode(exception), true);

    // For any other coded error, DismErrors decides the outcome, the text and whether it stops the
    // batch.
    if (DismErrors.TryGetErrorCode(exception) is { } errorCode)
    {
      var mapping = DismErrors.Describe(errorCode);

      return new ItemFailure(mapping.Outcome, mapping.TextKey, mapping.TextArguments.ToArray(), errorCode, mapping.IsFatalForBatch);
    }

    // Denied access is fatal only when no DISM error code was found.
    if (exception is UnauthorizedAccessException)
      return new ItemFailure(ItemOutcome.Failed, "Servicing_AccessDenied", [], null, true);

    return new ItemFailure(ItemOutcome.Failed, "OperationFailed", [], null, false);
  }

  // A session that was already disposed reports no restart.

  private static Boolean SafeRebootRequired(IDismImageSession session)
  {
    try
    {
      return session.RebootRequired;
    }
    catch (ObjectDisposedException)
    {
      return false;
    }
  }

  /// <summary>
  /// Like SafeRebootRequired, but for the last engine call only; it is read right after each item.
  /// </summary>
  private static Boolean SafeLastOperationRebootRequired(IDismImageSession session)
  {
    try
    {
      return session.LastOperationRebootRequired;
    }
    catch (ObjectDisposedException)
    {
      return false;
    }
  }

  /// <summary>
  /// The mapping that DescribeFailure returns for one exception.
  /// </summary>
  private readonly record struct ItemFailure(ItemOutcome Outcome, String TextKey, String[] TextArgs, Int32? ErrorCode, Boolean IsFatal);

  /// <summary>
  /// Before is the list from before the item; Snapshot is null exactly when listing failed, and
  /// Fatal then holds the exception.
  /// </summary>
  private readonly record struct SnapshotAfter(PackageSnapshot Before, PackageSnapshot Snapshot, Exception Fatal);
}
