namespace MelsaRa.Shared.CheckAndRepair.Library;

/// <summary>
/// What the engine reports to, and asks of, its host while a check or repair runs. The engine
/// calls these from the thread it runs on.
/// </summary>
public interface ICheckAndRepairCallbacks
{
    /// <summary>The progress of the running tool, from 0 to 1.</summary>
    void OnProgressChanged(double progressPercent);

    /// <summary>A line worth recording: the command that runs, the tool's messages, the outcome.</summary>
    void OnStatusTextChanged(string text);

    void OnStepChanged(int currentStep, int totalSteps, string stepDescription);

    /// <summary>
    /// The host's text for <paramref name="resourceKey"/> in the application language, or
    /// <paramref name="fallback"/> (the engine's English text) when it has none.
    /// </summary>
    string? Localize(string resourceKey, string fallback);

    void OnError(string message, string title);

    /// <summary>True when the user answered the question with yes.</summary>
    bool OnConfirmation(string message, string title);

    /// <summary>The file the user chose, or null when the dialog was closed without one.</summary>
    string? OnBrowseForFile(string filter, string title);
}
