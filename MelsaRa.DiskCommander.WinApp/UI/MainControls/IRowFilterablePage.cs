namespace MelsaRa.DiskCommander.WinApp.UI.MainControls;

/// <summary>
/// Implemented by every main page that offers the in-page row filter, which narrows the page's rows
/// without adding a column. The shell's filter box is shown only while the active page implements this
/// and returns <c>true</c> from <see cref="CanFilterRows"/>.
/// </summary>
public interface IRowFilterablePage
{
    /// <summary>Applies the term (empty clears) to the page's rows.</summary>
    void ApplyRowFilter(string term);

    /// <summary>The page's current filter term (empty when inactive).</summary>
    string RowFilter { get; }

    /// <summary>Rows currently shown (after filtering).</summary>
    int FilteredRowCount { get; }

    /// <summary>Rows the page holds (unfiltered).</summary>
    int TotalRowCount { get; }

    /// <summary>False while the page shows no list at all.</summary>
    bool CanFilterRows { get; }
}
