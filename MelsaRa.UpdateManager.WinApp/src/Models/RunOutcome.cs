using MelsaRa.Shared.UpdateManager.Library.Results;

namespace MelsaRa.UpdateManager.WinApp.UI.Models;

/// <summary>Everything shown once the operation has ended.</summary>
internal sealed record RunOutcome(UmTask Task, BatchResult Batch, string BannerTitle, string BannerText, string BannerBrushKey, bool RestartRequired, bool ShowLog);
