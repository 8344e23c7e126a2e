using System.Diagnostics;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing;

/// <summary>
/// One running batch: it hands out the item events and the progress, collects the item results,
/// writes one history entry per item as it ends and builds the <see cref="BatchResult"/>.
/// </summary>
internal sealed class BatchRun
{
    private readonly IPackageBatchHost _host;
    private readonly string? _rollbackOfBatchId;
    private readonly List<OperationItemResult> _items = [];
    private readonly Stopwatch _itemClock = new();
    private string? _currentItem;
    private bool _stoppedEarly;
    private string? _stopMessage;
    private int? _stopErrorCode;
    private int _historyWrites;
    private bool _historyFailed;

    /// <param name="host">The engine side of the batch.</param>
    /// <param name="target">The target the batch works on.</param>
    /// <param name="operation">The operation recorded for every item.</param>
    /// <param name="itemCount">The number of items announced.</param>
    /// <param name="rollbackOfBatchId">The batch a rollback reverses; null for other batches.</param>
    /// <param name="progressStart">The share of the progress range already used before the items (for example by a pre-check).</param>
    internal BatchRun(IPackageBatchHost host, UpdateTarget target, OperationType operation, int itemCount,
        string? rollbackOfBatchId = null, double progressStart = 0)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        Target = target ?? throw new ArgumentNullException(nameof(target));
        Operation = operation;
        ItemCount = Math.Max(itemCount, 0);
        _rollbackOfBatchId = string.IsNullOrWhiteSpace(rollbackOfBatchId) ? null : rollbackOfBatchId.Trim();
        var start = double.IsFinite(progressStart) ? Math.Clamp(progressStart, 0, 1) : 0;
        Progress = new BatchProgress(fraction => _host.RaiseProgress(start + (fraction * (1 - start))), ItemCount);
    }

    /// <summary>The id that ties the history entries of this batch together.</summary>
    internal string BatchId { get; } = Guid.NewGuid().ToString("N");

    internal OperationType Operation { get; }

    internal UpdateTarget Target { get; }

    internal int ItemCount { get; }

    /// <summary>The results so far, in item order.</summary>
    internal IReadOnlyList<OperationItemResult> Items => _items;

    /// <summary>The number of items that have ended (completed or skipped).</summary>
    internal int Position => _items.Count;

    /// <summary>The progress of the running item.</summary>
    internal BatchProgress Progress { get; }

    /// <summary>Whether an item changed the target.</summary>
    internal bool AnySucceeded => _items.Any(item => ChangedTarget(item.Outcome));

    /// <summary>Whether the batch was cancelled: an item ended cancelled or the rest was skipped after a stop request.</summary>
    internal bool Cancelled { get; private set; }

    /// <summary>Starts the next item.</summary>
    internal void BeginItem(string item)
    {
        _currentItem = item;
        _itemClock.Restart();
        Progress.BeginItem(Position);
        _host.RaiseItemStarted(item);
    }

    /// <summary>Reports the step text of the running item.</summary>
    internal void ReportStep(string description) => _host.RaiseStepChanged(Math.Min(Position + 1, Math.Max(ItemCount, 1)), Math.Max(ItemCount, 1), description);

    /// <summary>Ends the running item: records it, writes its history entry and tells the host.</summary>
    internal OperationItemResult CompleteItem(ItemCompletion completion)
    {
        ArgumentNullException.ThrowIfNull(completion);
        var result = completion.Result with { Duration = _itemClock.Elapsed };
        _itemClock.Reset();
        _currentItem = null;
        _items.Add(result);
        if (result.Outcome == ItemOutcome.Cancelled)
        {
            Cancelled = true;
        }

        // A mounted image that was changed needs a commit; the mount registry remembers that.
        if (ChangedTarget(result.Outcome))
        {
            _host.MarkMountModified(Target);
        }

        Record(result, completion.MessageArgs, completion.Detail, completion.SourcePath, completion.SourceSha256);
        Progress.CompleteItem();
        _host.RaiseItemCompleted(result);
        return result;
    }

    /// <summary>Notes why the batch stopped; the message and code go into the batch result.</summary>
    internal void SetStopReason(string? message, int? errorCode)
    {
        _stoppedEarly = true;
        _stopMessage = message;
        _stopErrorCode = errorCode;
    }

    /// <summary>
    /// Ends the items that will not run: each gets a result with <paramref name="reasonKey"/>, as
    /// cancelled after a stop request (<paramref name="remainingCancelled"/>) or else as skipped.
    /// </summary>
    internal void SkipRemaining(IEnumerable<(string Item, string? Title, string? KbArticleId)> items, string reasonKey,
        bool remainingCancelled = false)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentException.ThrowIfNullOrWhiteSpace(reasonKey);
        if (remainingCancelled)
        {
            Cancelled = true;
        }

        foreach (var (item, title, kbArticleId) in items)
        {
            _stoppedEarly = true;
            var result = new OperationItemResult
            {
                Item = item,
                Title = title ?? string.Empty,
                KbArticleId = kbArticleId,
                Outcome = remainingCancelled ? ItemOutcome.Cancelled : ItemOutcome.Skipped,
                Message = _host.Text(reasonKey),
                MessageKey = reasonKey,
            };
            _items.Add(result);
            Record(result, [], null, null, null);
            _host.RaiseItemStarted(item);
            _host.RaiseItemCompleted(result);
        }
    }

    /// <summary>Ends the batch and builds its result.</summary>
    /// <param name="stopwatch">The stopwatch of the whole operation.</param>
    /// <param name="rebootRequired">Whether the target needs a restart.</param>
    /// <param name="imageModified">Whether an image was changed and must be committed.</param>
    internal BatchResult Complete(Stopwatch stopwatch, bool rebootRequired = false, bool imageModified = false)
    {
        ArgumentNullException.ThrowIfNull(stopwatch);
        if (_currentItem is not null)
        {
            Log?.Warning("{0} batch {1}: item {2} was started but not completed.", Operation, BatchId, _currentItem);
        }

        Progress.Complete();
        return BatchResult.Completed(BatchId, Operation, Target, _items.ToArray(), rebootRequired, imageModified,
            _historyWrites > 0 && !_historyFailed, _stoppedEarly, Cancelled, stopwatch.Elapsed, _stopMessage, _stopErrorCode);
    }

    private void Record(OperationItemResult result, IReadOnlyList<string> messageArgs, string? detail,
        string? sourcePath, string? sourceSha256)
    {
        var entry = _host.NewHistoryEntry(Target, BatchId, Operation, result.Outcome, result.Item) with
        {
            Title = result.Title ?? string.Empty,
            KbArticleId = result.KbArticleId,
            ErrorCode = result.ErrorCode,
            MessageKey = result.MessageKey,
            MessageArgs = messageArgs ?? [],
            Detail = detail ?? string.Empty,
            AddedPackages = result.AddedPackages,
            RemovedPackages = result.RemovedPackages,
            RebootRequired = result.RebootRequired,
            SourcePath = sourcePath,
            SourceSha256 = sourceSha256,
            RollbackOfBatchId = _rollbackOfBatchId,
        };

        _historyWrites++;
        if (!_host.RecordHistory(Target, [entry]))
        {
            _historyFailed = true;
        }
    }

    private static bool ChangedTarget(ItemOutcome outcome) => outcome is ItemOutcome.Succeeded or ItemOutcome.SucceededPendingReboot;
}
