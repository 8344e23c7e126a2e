/*
 * Plain mutable holder that bundles state, search, operation, progress and timing values into one
 * object, with no logic of its own.
 */
using System;
using System.Collections.Generic;

namespace MelsaRa.DiskCommander.WinApp.Logic;

/// <summary>
/// Snapshot of the application's global state at a given moment.
/// </summary>
public class ApplicationStateInfo
{
    public ApplicationState State { get; set; }
    public string SearchPattern { get; set; }
    public string SearchScope { get; set; }
    public string OperationType { get; set; }
    /// <summary>
    /// Null is distinct from zero here, so check for a value before using it.
    /// </summary>
    public double? ProgressPercentage { get; set; }
    public int QueuedCount { get; set; } = 0;
    public DateTime? LastAnalysisCompletedTime { get; set; }
    public DateTime? OperationStartedTime { get; set; }
    public TimeSpan? LastAnalysisDuration { get; set; }
    public bool WasCancelled { get; set; }
    public bool UsesMftFastScan { get; set; }
    /// <summary>
    /// Starts as an empty list, so it is non-null unless a caller assigns null.
    /// </summary>
    public List<string> Drives { get; set; } = new();
}
