/*
 * Immutable record holding one Windows Update history entry for export: when it happened, the
 * operation and result, identifying strings of the update, and its source server and service.
 */
using System;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

internal sealed record WuHistoryEntryExport
{
    public DateTime DateUtc { get; init; }
    public WuHistoryOperation Operation { get; init; }
    public WuResultCode Result { get; init; }
    /// <summary>
    /// Kept as text and defaults to empty rather than null.
    /// </summary>
    public string HResult { get; init; } = string.Empty;
    public int UnmappedResultCode { get; init; }
    public string? Title { get; init; }
    public string? Description { get; init; }
    public string? KbArticleId { get; init; }
    public string? UpdateId { get; init; }
    public int RevisionNumber { get; init; }
    public string? ClientApplicationId { get; init; }
    public WuServer Server { get; init; }
    public string? ServiceId { get; init; }
    public string? SupportUrl { get; init; }
}
