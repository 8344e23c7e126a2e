using System;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls.ColumnFilter;

/// <summary>
/// One checkbox entry of a column filter panel: a display label, its checked
/// state, and the predicate selecting the rows it covers.
/// </summary>
public sealed class ColumnFilterBucket
{
    /// <summary>
    /// The predicate receives the raw row object and must return false, not throw, for rows it
    /// cannot read.
    /// </summary>
    public ColumnFilterBucket(string label, Func<object, bool> matches)
    {
        Label = label;
        Matches = matches;
    }

    public string Label { get; }

    /// <summary>
    /// Plain property with no change notification; the popup refreshes its list itself after
    /// changing it in bulk.
    /// </summary>
    public bool IsSelected { get; set; }

    public Func<object, bool> Matches { get; }
}
