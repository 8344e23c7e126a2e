using MelsaRa.Shared.UpdateManager.Library.Results;

namespace MelsaRa.UpdateManager.WinApp.UI.Models;

// A pending apply's advisory line — neutral, never a warning stripe.
internal sealed record CautionItem(string Text);
