using System.Collections.ObjectModel;
using System.Linq;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls.ColumnFilter;

/// <summary>
/// The filter of one column: its buckets (checkable groups of values) and the
/// predicate derived from the checked ones. Multiple checked buckets combine
/// with OR ("Today" or "Yesterday"). Unchecking everything clears the filter
/// on purpose: "select something to filter, clear the selection to show all"
/// is the whole panel interaction.
/// </summary>
public sealed class ColumnFilterDefinition
{
    /// <summary>
    /// Snapshot of the checked buckets, refreshed only by Invalidate; checking a box has no effect
    /// on Passes until then.
    /// </summary>
    private ColumnFilterBucket[] _selected = System.Array.Empty<ColumnFilterBucket>();

    public ColumnFilterDefinition(ColumnFilterKind kind, System.Collections.Generic.IEnumerable<ColumnFilterBucket> buckets)
    {
        Kind = kind;
        Buckets = new ObservableCollection<ColumnFilterBucket>(buckets);
    }

    public ColumnFilterKind Kind { get; }

    public ObservableCollection<ColumnFilterBucket> Buckets { get; }

    public bool HasSelection => _selected.Length > 0;

    public void Invalidate()
    {
        // Must run after any IsSelected change, otherwise HasSelection and Passes keep reflecting
        // the old checks.
        _selected = Buckets.Where(b => b.IsSelected).ToArray();
    }

    public bool Passes(object item)
    {
        foreach (ColumnFilterBucket b in _selected)
        {
            if (b.Matches(item))
            {
                return true;
            }
        }
        // No checked bucket means no filter, so every row passes; with checks, a row passes if any
        // one bucket matches.
        return _selected.Length == 0;
    }

    public void Clear()
    {
        foreach (ColumnFilterBucket b in Buckets)
        {
            b.IsSelected = false;
        }
        Invalidate();
    }
}
