using MelsaRa.DiskCommander.WinApp.UI.Controls.ColumnFilter;

namespace MelsaRa.DiskCommander.WinApp.Tests;

public sealed class ColumnFilterTests
{
    private sealed record Row(string Name, long Size);

    [Fact]
    public void ColumnFilter_NamesStartingWithALetterOutsideAToZFallUnderOther()
    {
        // É and Ω are letters outside A to Z, so they go to the last bucket along with the digit.
        var rows = new List<object> { new Row("Émile", 1), new Row("Ωmega", 1), new Row("alpha", 1), new Row("1st", 1) };
        var state = new ColumnFilterState();
        ColumnFilterDefinition names = state.GetOrCreate("Name", rows);

        names.Buckets.Last().IsSelected = true;
        state.Invalidate();
        Assert.Equal(["Émile", "Ωmega", "1st"], rows.Where(state.Passes).Cast<Row>().Select(r => r.Name));

        foreach (ColumnFilterBucket bucket in names.Buckets)
            bucket.IsSelected = true;
        state.Invalidate();
        // With every bucket selected all rows pass, so the buckets cover every name.
        Assert.All(rows, row => Assert.True(state.Passes(row)));
    }
}
