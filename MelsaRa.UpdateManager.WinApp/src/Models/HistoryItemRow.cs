using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Results;

using MelsaRa.UpdateManager.WinApp.UI.Support;

namespace MelsaRa.UpdateManager.WinApp.UI.Models;

// One recorded operation inside a run (read-only detail of a history entry).
internal sealed class HistoryItemRow : RowBase
{
    public HistoryItemRow(OperationHistoryEntry entry, string? message)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        DetailText = ItemTexts.DetailText(message, entry.ErrorCode);
    }

    public OperationHistoryEntry Entry { get; }

    // An update's title — falling back to the KB id — else the item identity.
    public string Title => FirstNonEmpty(Entry.Title, Entry.KbArticleId) ?? Entry.Item;

    public string? KbNumber => string.IsNullOrWhiteSpace(Entry.KbArticleId) ? null : Entry.KbArticleId;

    public StateTone StateTone => ItemTexts.ToneOf(Entry.Outcome);

    public string StateText => Entry.Outcome.Text();

    public string DetailText { get; }

    public bool HasDetail => !string.IsNullOrEmpty(DetailText);

    public string AccessibleName => ItemTexts.AccessibleName(Title, KbNumber, StateText);

    /// <summary>
    /// Returns null when every value is blank, which lets the caller chain a further fallback.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}
