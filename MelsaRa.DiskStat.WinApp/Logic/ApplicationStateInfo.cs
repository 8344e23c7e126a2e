/*
 * Carries application status as settable properties with no behavior of its own. Drives starts as
 * an empty list rather than null, while progress and last completion time may be null.
 */
using System;

namespace MelsaRa.DiskStat.WinApp.Logic {

  public class ApplicationStateInfo {

    public ApplicationState State { get; set; }
    public string SearchPattern { get; set; }
    public string SearchScope { get; set; }
    public System.Collections.Generic.List<string> Drives { get; set; } = new();
    public string OperationType { get; set; }
    public double? ProgressPercentage { get; set; }
    public int QueuedCount { get; set; }
    public DateTime? LastAnalysisCompletedTime { get; set; }
    public bool WasCancelled { get; set; }

  }

}
