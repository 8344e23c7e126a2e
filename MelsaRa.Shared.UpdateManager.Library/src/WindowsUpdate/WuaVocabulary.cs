namespace MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

/// <summary>Progress of one batch operation through the running item.</summary>
internal readonly record struct WuProgress(int CurrentIndex, int PercentComplete, int CurrentUpdatePercentComplete);

/// <summary>How one item of a batch operation ended.</summary>
internal readonly record struct WuItemResult(WuResultCode ResultCode, int HResult, bool RebootRequired);

/// <summary>One item of a single-transaction hide/show operation.</summary>
internal readonly record struct WuHideItem(string UpdateId, bool Hidden, string? Title = null, string? KbArticleId = null);
