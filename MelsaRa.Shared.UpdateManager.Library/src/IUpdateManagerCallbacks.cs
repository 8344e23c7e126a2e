using MelsaRa.Shared.UpdateManager.Library.Results;

namespace MelsaRa.Shared.UpdateManager.Library;

/// <summary>
/// Optional host callbacks: the UI bridge. The library never shows UI itself.
/// </summary>
public interface IUpdateManagerCallbacks
{
    /// <summary>Overall progress, <paramref name="fraction"/> in [0, 1].</summary>
    void OnProgressChanged(double fraction);

    /// <summary>A short status line for the current step.</summary>
    void OnStatusTextChanged(string text);

    /// <summary>Step counter (1-based; 0/0 when unknown).</summary>
    void OnStepChanged(int currentStep, int totalSteps, string stepDescription);

    /// <summary>A user-visible error text (no message box from the engine itself).</summary>
    void OnError(string message, string title);

    /// <summary>Asks for a yes/no confirmation.</summary>
    bool OnConfirmation(string message, string title);

    /// <summary>
    /// Localizes a host-owned resource text for message wording that the host
    /// composes itself (e.g. a confirmation prompt naming the update). The
    /// default returns <paramref name="fallback"/> unchanged, so hosts that do
    /// not override it show exactly the library's built-in English text.
    /// </summary>
    string Localize(string resourceKey, string fallback) => fallback;

    /// <summary>Called when one install or removal item starts.</summary>
    void OnItemStarted(string item) { }

    /// <summary>Called when one install or removal item finishes.</summary>
    void OnItemCompleted(OperationItemResult result) { }

    /// <summary>
    /// Asks whether an update's license terms are accepted. Returning false
    /// declines the license. The default declines.
    /// </summary>
    bool OnAcceptLicense(string updateTitle, string licenseText) => false;
}
