namespace MelsaRa.DiskCommander.WinApp.UI.MainControls;

/// <summary>State of one pipeline phase row (pending, then running, then done).</summary>
public enum WizardPhaseState
{
    /// <summary>
    /// Members run in the order a phase row moves through, pending to done.
    /// </summary>
    Pending,
    Running,
    Done,
}
