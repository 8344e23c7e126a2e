using System.Globalization;
using System.Runtime.Versioning;

using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Results;

using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Support;

namespace MelsaRa.UpdateManager.WinApp.UI.Models;

// One run in the Operation history pane: a batch with its outcome summary and
// undo state, grouping its items for the expandable detail.
internal sealed class HistoryRunRow : RowBase
{
    // Non-null exactly for a rollback batch: the forward batch it undid.
    private readonly BatchSummary? _original;
    private readonly bool _readOnly;
    private bool _canUndoNow;

    public HistoryRunRow(BatchSummary batch, IReadOnlyList<HistoryItemRow> items, BatchSummary? original = null, bool readOnly = false)
    {
        Batch = batch ?? throw new ArgumentNullException(nameof(batch));
        Items = items ?? throw new ArgumentNullException(nameof(items));
        _original = original;
        _readOnly = readOnly;
    }

    public BatchSummary Batch { get; }

    public IReadOnlyList<HistoryItemRow> Items { get; }

    // The start time in local time, and its culture-formatted text.
    public DateTime StartedLocal => Batch.StartedUtc.ToLocalTime().DateTime;

    public string StartedText => StartedLocal.ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// A rollback whose original batch is unknown falls back to the plain operation name rather
    /// than a header without a time.
    /// </summary>
    public string HeaderText => Batch.Operation == OperationType.Rollback && _original is not null
        ? string.Format(
            CultureInfo.CurrentCulture,
            Resources.History_Run_Rollback_Format,
            _original.StartedUtc.ToLocalTime().DateTime.ToString("g", CultureInfo.CurrentCulture))
        : Batch.Operation.Text();

    public string ByText => string.IsNullOrWhiteSpace(Batch.Operator)
        ? string.Empty
        : string.Format(CultureInfo.CurrentCulture, Resources.History_Run_By_Format, Batch.Operator);

    // The Cmd label names how the run was performed (the "Cmd" host marker).
    public bool IsViaCmd => string.Equals(Batch.Host, "Cmd", StringComparison.OrdinalIgnoreCase);

    public string ViaCmdText => IsViaCmd
        ? Resources.History_Run_ViaCmd
        : string.Empty;

    /// <summary>
    /// Restart-pending items are counted with failures, from the loaded items rather than from a
    /// batch count, so the figure depends on which items were passed in.
    /// </summary>
    public string SummaryText => string.Format(
        CultureInfo.CurrentCulture,
        Resources.History_Run_Summary_Format,
        Batch.SucceededCount,
        Items.Count(item => item.Entry.Outcome is ItemOutcome.Failed or ItemOutcome.RebootRequired));

    public bool IsUndone => Batch.IsRolledBack;

    /// <summary>
    /// An undone batch without a recorded undo time shows the rollback operation name only.
    /// </summary>
    public string UndoneText => Batch.IsRolledBack
        ? Batch.RolledBackUtc is { } rolledBackUtc
            ? string.Format(
                CultureInfo.CurrentCulture,
                Resources.History_Run_Undone_Format,
                rolledBackUtc.ToLocalTime().DateTime.ToString("g", CultureInfo.CurrentCulture))
            : OperationType.Rollback.Text()
        : string.Empty;

    public string TitleText => ItemTexts.Join(StartedText, HeaderText);

    public string MetaText => ItemTexts.Join(ByText, ViaCmdText, SummaryText, UndoneText);

    // Absent in the read-only preview — an undo writes, and a preview writes
    // nothing.
    public bool CanUndo => !_readOnly && Batch.CanRollBack;

    /// <summary>
    /// Set from outside; whether undo can run at this moment is kept apart from CanUndo, which only
    /// says whether the row offers it.
    /// </summary>
    public bool CanUndoNow
    {
        get => _canUndoNow;
        set => Set(ref _canUndoNow, value);
    }

    public string UndoAccessibleName =>
        Resources.History_Undo + " " + HeaderText + ", " + StartedText;
}
