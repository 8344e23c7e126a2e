/*
 * Plans how to undo one batch of journaled operations, using the history entries plus a package
 * snapshot and two injected file checks. GetBatch picks a batch's entries and IsRolledBack tells
 * whether a successful rollback already names it. GetCandidates lists the undo actions the entries
 * alone allow; ResolveSteps checks caller-chosen steps against that list, and NeedsPackageStates
 * uses it to decide whether a package snapshot is worth loading. Plan walks the batch newest first
 * and routes each entry to package removal, reinstall from a file, or the opposite hide or unhide.
 * Entries it cannot undo become refused steps whose reasons come from the injected text function.
 */
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

namespace MelsaRa.Shared.UpdateManager.Library.History;

/// <summary>
/// Action and Item are the key ResolveSteps matches on, and Entry is the history entry that
/// produced the candidate.
/// </summary>
internal sealed record RollbackCandidate(RollbackAction Action, string Item, OperationHistoryEntry Entry);

/// <summary>
/// Plans a rollback from the journal only: what would undo a batch, what cannot be undone and why. The
/// caller executes a plan; the planner never touches the system, so it can be tested in isolation.
/// </summary>
internal sealed class RollbackPlanner
{
    /// <summary>
    /// Turns a reason key and its arguments into display text; every refused step's Reason comes
    /// from here.
    /// </summary>
    private readonly Func<string, object[], string> _text;
    /// <summary>
    /// Checks that a recorded reinstall source path still exists.
    /// </summary>
    private readonly Func<string, bool> _fileExists;
    /// <summary>
    /// Receives the trimmed source path and the recorded SHA-256; a reinstall is planned only when
    /// this returns true.
    /// </summary>
    private readonly Func<string, string, bool> _sourceMatches;

    /// <summary>
    /// All three callbacks are required, so Plan and its helpers can call them without null checks.
    /// </summary>
    internal RollbackPlanner(
        Func<string, object[], string> text,
        Func<string, bool> fileExists,
        Func<string, string, bool> sourceMatches)
    {
        _text = text ?? throw new ArgumentNullException(nameof(text));
        _fileExists = fileExists ?? throw new ArgumentNullException(nameof(fileExists));
        _sourceMatches = sourceMatches ?? throw new ArgumentNullException(nameof(sourceMatches));
    }

    internal static IReadOnlyList<OperationHistoryEntry> GetBatch(
        IReadOnlyList<OperationHistoryEntry> history,
        string batchId)
    {
        ArgumentNullException.ThrowIfNull(history);
        // A null or blank id returns an empty batch rather than matching entries whose BatchId is
        // empty; otherwise the match ignores case and keeps history order.
        var id = (batchId ?? string.Empty).Trim();
        return id.Length == 0
            ? Array.Empty<OperationHistoryEntry>()
            : history.Where(entry => string.Equals(entry.BatchId, id, StringComparison.OrdinalIgnoreCase))
                .ToArray();
    }

    internal static bool IsRolledBack(IReadOnlyList<OperationHistoryEntry> history, string batchId)
    {
        ArgumentNullException.ThrowIfNull(history);
        var id = (batchId ?? string.Empty).Trim();
        // Only a successful per-item rollback entry counts, so a failed attempt or a batch-level
        // "*" entry alone leaves the batch open to another rollback.
        return id.Length > 0 && history.Any(entry =>
            string.Equals(entry.RollbackOfBatchId, id, StringComparison.OrdinalIgnoreCase)
            && entry.Item != "*"
            && HistoryStore.IsSuccess(entry.Outcome));
    }

    internal static IReadOnlyList<RollbackCandidate> GetCandidates(IReadOnlyList<OperationHistoryEntry> batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        var candidates = new List<RollbackCandidate>();
        foreach (var entry in batch)
        {
            // Imported entries never yield candidates, the same as Plan refusing them as legacy
            // entries.
            if (entry.Imported)
            {
                continue;
            }

            // A "*" entry describes the batch as a whole and is kept whatever its outcome; it can
            // only yield removals of its added packages, because the other operations below
            // require batchFailed to be false.
            var batchFailed = entry.Item == "*";
            if (!batchFailed && !HistoryStore.IsSuccess(entry.Outcome))
            {
                continue;
            }

            switch (entry.Operation)
            {
                case OperationType.Install:
                case OperationType.WindowsUpdateInstall:
                    // Identities are trimmed here because ResolveSteps compares them with trimmed
                    // step items, for example a step item " pkg~a " matches the candidate "Pkg~A".
                    candidates.AddRange(entry.AddedPackages
                        .Where(identity => !string.IsNullOrWhiteSpace(identity))
                        .Select(identity => new RollbackCandidate(
                            RollbackAction.RemovePackage,
                            identity.Trim(),
                            entry)));
                    break;
                case OperationType.Remove:
                    // A removal can be offered for undo only when both a source path and its hash
                    // were recorded.
                    if (!batchFailed && HasSource(entry))
                    {
                        candidates.Add(new RollbackCandidate(RollbackAction.ReinstallFromFile, entry.Item, entry));
                    }

                    break;
                case OperationType.WindowsUpdateHide:
                    if (!batchFailed)
                    {
                        candidates.Add(new RollbackCandidate(RollbackAction.UnhideWindowsUpdate, entry.Item, entry));
                    }

                    break;
                case OperationType.WindowsUpdateUnhide:
                    if (!batchFailed)
                    {
                        candidates.Add(new RollbackCandidate(RollbackAction.HideWindowsUpdate, entry.Item, entry));
                    }

                    break;
            }
        }

        return candidates;
    }

    internal static bool NeedsPackageStates(
        IReadOnlyList<OperationHistoryEntry> history,
        IReadOnlyList<OperationHistoryEntry> batch)
    {
        // With no entries, or when the batch is already rolled back, Plan reads no package state,
        // so no snapshot is needed.
        if (batch.Count == 0 || IsRolledBack(history, batch[0].BatchId))
        {
            return false;
        }

        return GetCandidates(batch).Any(candidate => IsPackageAction(candidate.Action));
    }

    internal static bool IsPackageAction(RollbackAction action) =>
        action is RollbackAction.RemovePackage or RollbackAction.ReinstallFromFile;

    internal static IReadOnlyList<RollbackCandidate> ResolveSteps(
        IReadOnlyList<OperationHistoryEntry> batch,
        IReadOnlyList<RollbackStep> steps,
        string batchId)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(steps);
        var candidates = GetCandidates(batch);
        var resolved = new List<RollbackCandidate>(steps.Count);
        foreach (var step in steps)
        {
            var item = (step?.Item ?? string.Empty).Trim();
            // A null step gets no candidate and therefore throws below.
            var candidate = step == null ? null : candidates.FirstOrDefault(known =>
                known.Action == step.Action
                && string.Equals(known.Item, item, StringComparison.OrdinalIgnoreCase));

            if (candidate == null)
            {
                // One unmatched step rejects the whole list; duplicate steps are allowed and each
                // resolves to the same candidate.
                throw new ArgumentException(
                    $"The rollback step {step?.Action} '{item}' does not belong to batch {batchId}.",
                    "plan");
            }

            resolved.Add(candidate);
        }

        return resolved;
    }

    internal RollbackPlan Plan(
        UpdateTarget target,
        string batchId,
        IReadOnlyList<OperationHistoryEntry> history,
        PackageSnapshot? packages,
        bool windowsUpdateAvailable)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(history);

        var batch = GetBatch(history, batchId);
        if (batch.Count == 0)
        {
            throw new ArgumentException("The batch is not in the history.", nameof(batchId));
        }

        // The earliest entry by timestamp supplies the batch id spelling and the operation
        // reported on the plan.
        var first = batch.OrderBy(entry => entry.TimestampUtc).First();
        if (IsRolledBack(history, first.BatchId))
        {
            // An already rolled-back batch yields no steps and a single refused "*" step.
            return new RollbackPlan
            {
                BatchId = first.BatchId,
                Target = target,
                OriginalOperation = first.Operation,
                NotReversible =
                [
                    new RollbackStep
                    {
                        Action = DefaultAction(first.Operation),
                        Item = "*",
                        ReasonKey = "Rollback_AlreadyRolledBack",
                        Reason = _text("Rollback_AlreadyRolledBack", Array.Empty<object>()),
                        OriginalItem = "*"
                    }
                ]
            };
        }

        var steps = new List<RollbackStep>();
        // Index is the entry's position and Order counts refusals within that entry; sorting on
        // both restores batch order even though the walk runs newest first, for example refusals
        // from entries 2 and then 0 are reported as 0 and then 2.
        var notReversible = new List<(int Index, int Order, RollbackStep Step)>();
        // Shared by every entry and both passes, so a package identity that several installs added
        // is planned, or refused, only once, ignoring case.
        var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Newest first, so each undo sees the state it was planned against.
        for (var index = batch.Count - 1; index >= 0; index--)
        {
            var entry = batch[index];
            if (entry.Item == "*")
            {
                // Batch-level "*" entries are handled by the second pass.
                continue;
            }

            var order = 0;
            // The local function captures this entry's index and its own counter, so several
            // refusals from one entry keep the order they were made in.
            void Refuse(RollbackStep step) => notReversible.Add((index, order++, step));

            // Imported, rollback, image and failed entries are refused before any package state is
            // read.
            var reasonKey = GetReasonWithoutState(entry);
            if (reasonKey != null)
            {
                Refuse(NotReversible(DefaultAction(entry.Operation), entry.Item, entry, reasonKey));
                continue;
            }

            switch (entry.Operation)
            {
                case OperationType.Install:
                case OperationType.WindowsUpdateInstall:
                    if (entry.AddedPackages.Any(identity => !string.IsNullOrWhiteSpace(identity)))
                    {
                        PlanRemovals(entry, packages, planned, steps, Refuse);
                    }
                    else
                    {
                        // With no recorded identities there is nothing to remove; driver updates
                        // get their own reason.
                        Refuse(NotReversible(
                            RollbackAction.RemovePackage,
                            entry.Item,
                            entry,
                            WuHistoryDetail.IsDriverUpdate(entry)
                                ? "Rollback_Driver"
                                : "Rollback_NoPackageIdentities"));
                    }

                    break;
                case OperationType.Remove:
                    PlanReinstall(entry, packages, steps, Refuse);
                    break;
                case OperationType.WindowsUpdateHide:
                case OperationType.WindowsUpdateUnhide:
                    var undo = entry.Operation == OperationType.WindowsUpdateHide
                        ? RollbackAction.UnhideWindowsUpdate
                        : RollbackAction.HideWindowsUpdate;
                    // Hide and unhide can only be reversed when Windows Update is available for
                    // the target.
                    if (windowsUpdateAvailable)
                    {
                        steps.Add(Step(undo, entry.Item, entry));
                    }
                    else
                    {
                        Refuse(NotReversible(undo, entry.Item, entry, "Wu_NotSupportedForTarget"));
                    }

                    break;
                default:
                    Refuse(NotReversible(DefaultAction(entry.Operation), entry.Item, entry, "Rollback_NothingToUndo"));
                    break;
            }
        }

        // Batch-level install entries are planned after all per-item entries, whatever their
        // outcome, so identities already planned above are skipped through the shared set.
        for (var index = batch.Count - 1; index >= 0; index--)
        {
            var entry = batch[index];
            if (entry.Item != "*" || entry.Imported
                || entry.Operation != OperationType.Install && entry.Operation != OperationType.WindowsUpdateInstall)
            {
                continue;
            }

            var order = 0;
            void Refuse(RollbackStep step) => notReversible.Add((index, order++, step));
            PlanRemovals(entry, packages, planned, steps, Refuse);
        }

        return new RollbackPlan
        {
            BatchId = first.BatchId,
            Target = target,
            OriginalOperation = first.Operation,
            Steps = steps,
            NotReversible = notReversible
                .OrderBy(item => item.Index)
                .ThenBy(item => item.Order)
                .Select(item => item.Step)
                .ToArray()
        };
    }

    /// <summary>
    /// Returns a reason key when an entry cannot be undone whatever the current state, or null when
    /// it depends on state; imported is checked first, so an imported rollback entry is reported as
    /// legacy.
    /// </summary>
    private static string? GetReasonWithoutState(OperationHistoryEntry entry)
    {
        if (entry.Imported)
        {
            return "Rollback_LegacyEntry";
        }

        if (entry.Operation == OperationType.Rollback)
        {
            return "Rollback_OfRollback";
        }

        if (entry.Operation is OperationType.Cleanup or OperationType.AppxDeprovision)
        {
            return "Rollback_ImageOperation";
        }

        return HistoryStore.IsSuccess(entry.Outcome) ? null : "Rollback_NothingToUndo";
    }

    private void PlanRemovals(
        OperationHistoryEntry entry,
        PackageSnapshot? packages,
        HashSet<string> planned,
        List<RollbackStep> steps,
        Action<RollbackStep> refuse)
    {
        // Walks the added packages from last to first; an identity is added to the set before the
        // state checks, so a refused identity is not tried again for another entry.
        for (var i = entry.AddedPackages.Count - 1; i >= 0; i--)
        {
            var identity = entry.AddedPackages[i]?.Trim() ?? string.Empty;
            if (identity.Length == 0 || !planned.Add(identity))
            {
                continue;
            }

            PackageSnapshotEntry? known = packages != null && packages.TryGet(identity, out var value)
                ? value
                : null;
            // Uses the snapshot's release type when the package is known and None otherwise;
            // servicing stack packages are refused as permanent even when installed.
            if (PackageClassifier.Classify(identity, known?.ReleaseType ?? PackageReleaseType.None) == UpdateKind.ServicingStack)
            {
                refuse(NotReversible(RollbackAction.RemovePackage, identity, entry, "Rollback_Permanent"));
                continue;
            }

            var state = known?.State;
            // Without a snapshot, or when the package is no longer installed or partially
            // installed, removal would not match what was planned against, so it is refused.
            if (packages == null || state is not (PackageState.Installed or PackageState.PartiallyInstalled))
            {
                refuse(NotReversible(RollbackAction.RemovePackage, identity, entry, "Rollback_Changed"));
                continue;
            }

            steps.Add(Step(RollbackAction.RemovePackage, identity, entry));
        }
    }

    private void PlanReinstall(
        OperationHistoryEntry entry,
        PackageSnapshot? packages,
        List<RollbackStep> steps,
        Action<RollbackStep> refuse)
    {
        // A null snapshot gives a null state, which is refused as changed.
        var state = packages?.GetState(entry.Item);
        if (state is not (PackageState.NotPresent or PackageState.Staged))
        {
            refuse(NotReversible(RollbackAction.ReinstallFromFile, entry.Item, entry, "Rollback_Changed"));
            return;
        }

        if (!HasSource(entry))
        {
            refuse(NotReversible(RollbackAction.ReinstallFromFile, entry.Item, entry, "Rollback_NoSource"));
            return;
        }

        var path = entry.SourcePath.Trim();
        // The existence check comes first, so the hash callback is only called for a path that
        // exists.
        if (!_fileExists(path) || !_sourceMatches(path, entry.SourceSha256.Trim()))
        {
            // The path is passed as the reason's argument and is also kept on the refused step.
            refuse(NotReversible(RollbackAction.ReinstallFromFile, entry.Item, entry, "Rollback_SourceChanged", path) with
            {
                SourcePath = path
            });
            return;
        }

        steps.Add(Step(RollbackAction.ReinstallFromFile, entry.Item, entry) with { SourcePath = path });
    }

    private static bool HasSource(OperationHistoryEntry entry) =>
        !string.IsNullOrWhiteSpace(entry.SourcePath) && !string.IsNullOrWhiteSpace(entry.SourceSha256);

    /// <summary>
    /// Picks the action shown on a refused step; Install, Rollback, Cleanup and any other operation
    /// not listed map to RemovePackage.
    /// </summary>
    private static RollbackAction DefaultAction(OperationType operation) => operation switch
    {
        OperationType.Remove => RollbackAction.ReinstallFromFile,
        OperationType.WindowsUpdateHide => RollbackAction.UnhideWindowsUpdate,
        OperationType.WindowsUpdateUnhide => RollbackAction.HideWindowsUpdate,
        _ => RollbackAction.RemovePackage
    };

    /// <summary>
    /// OriginalItem keeps the entry's item, which differs from Item when a package identity from an
    /// install is the item being removed.
    /// </summary>
    private static RollbackStep Step(RollbackAction action, string item, OperationHistoryEntry entry) => new()
    {
        Action = action,
        Item = item,
        Title = entry.Title,
        KbArticleId = entry.KbArticleId,
        OriginalItem = entry.Item
    };

    /// <summary>
    /// The string arguments are converted to objects so they fit the text callback's signature.
    /// </summary>
    private RollbackStep NotReversible(RollbackAction action, string item, OperationHistoryEntry entry, string reasonKey, params string[] args) =>
        new()
        {
            Action = action,
            Item = item,
            Title = entry.Title,
            KbArticleId = entry.KbArticleId,
            ReasonKey = reasonKey,
            Reason = _text(reasonKey, args.Cast<object>().ToArray()),
            OriginalItem = entry.Item
        };
}
