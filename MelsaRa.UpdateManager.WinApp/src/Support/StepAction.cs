/*
 * Immutable record describing a step action's text, danger flag and enabled state.
 */
namespace MelsaRa.UpdateManager.WinApp.UI.Support;

internal sealed record StepAction(string? Text, bool Danger, bool Enabled)
{
    /// <summary>
    /// Equal by value to any instance with null text and both flags false.
    /// </summary>
    public static StepAction None { get; } = new(null, false, false);
}
