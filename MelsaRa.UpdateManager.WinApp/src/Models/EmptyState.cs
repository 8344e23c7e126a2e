namespace MelsaRa.UpdateManager.WinApp.UI.Models;

// The empty state promise: every empty state names what is shown, why, and —
// where there is one — the action that changes it.
internal sealed record EmptyState(EmptyKind Kind, string Title, string Text, string ActionText = null);
