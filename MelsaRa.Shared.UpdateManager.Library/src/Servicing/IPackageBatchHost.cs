using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.UpdateManager.Library.Targets;

using System.Collections.Generic;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing
{
  /// <summary>
  /// Everything the package batch orchestration needs from the operation layer:
  /// events, caches, history recording, confirmation, inspector and scratch setup.
  /// </summary>
  internal interface IPackageBatchHost
  {
    /// <summary>
    /// The system facts layer.
    /// </summary>
    ISystemEnvironment SystemEnvironment { get; }

    /// <summary>
    /// Package detail cache of the batch lifetime.
    /// </summary>
    PackageDetailCache DetailCache { get; }

    /// <summary>
    /// Localized text for a key with arguments.
    /// </summary>
    string Text(string key, params object[] args);

    /// <summary>
    /// Total progress 0..1.
    /// </summary>
    void RaiseProgress(double fraction);

    /// <summary>
    /// Step change with its localized status text.
    /// </summary>
    void RaiseStepChanged(int currentStep, int totalSteps, string description);

    /// <summary>
    /// An item started.
    /// </summary>
    void RaiseItemStarted(string item);

    /// <summary>
    /// One result for a started item.
    /// </summary>
    /// <param name="result"></param>
    void RaiseItemCompleted(OperationItemResult result);

    /// <summary>
    /// Frontend confirmation.
    /// </summary>
    bool Confirm(string message, string title);

    /// <summary>
    /// Creates a history entry for an item of the batch.
    /// </summary>
    OperationHistoryEntry NewHistoryEntry(UpdateTarget target, string batchId, OperationType operation, ItemOutcome outcome, string item);

    /// <summary>
    /// Adds entries to the history of the target.
    /// </summary>
    bool RecordHistory(UpdateTarget target, OperationHistoryEntry[] entries);

    /// <summary>
    /// Reads the history of the target.
    /// </summary>
    IReadOnlyList<OperationHistoryEntry> ReadHistory(UpdateTarget target);

    /// <summary>
    /// Marks the target mounted by this tool modified.
    /// </summary>
    void MarkMountModified(UpdateTarget target);

    /// <summary>
    /// Fresh CAB/MSU inspector of the batch lifetime.
    /// </summary>
    PackageFileInspector CreateInspector();

    /// <summary>
    /// Scratch directory or null on failure.
    /// </summary>
    string? TryCreateScratchDirectory();
  }
}
