using System.Collections;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// A data grid that keeps the user's sort when its rows are replaced: the sort of the columns is
/// remembered and applied again to each new items source.
/// </summary>
public class SortKeepingDataGrid : DataGrid
{
    private List<SortDescription> _sort = [];

    protected override void OnSorting(DataGridSortingEventArgs eventArgs)
    {
        base.OnSorting(eventArgs);
        Remember();
    }

    protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
    {
        base.OnItemsSourceChanged(oldValue, newValue);
        Restore();
    }

    private void Remember()
    {
        // The grid updates its sort descriptions after OnSorting; they are read once it has.
        Dispatcher.BeginInvoke(() => _sort = Items.SortDescriptions.ToList());
    }

    private void Restore()
    {
        if (_sort.Count > 0)
        {
            Apply(_sort);
        }
    }

    private void Apply(IReadOnlyList<SortDescription> sort)
    {
        ICollectionView view = CollectionViewSource.GetDefaultView(ItemsSource ?? Items);
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            foreach (SortDescription description in sort)
            {
                view.SortDescriptions.Add(description);
            }
        }

        foreach (DataGridColumn column in Columns)
        {
            string? path = SortPathOf(column);
            column.SortDirection = sort.FirstOrDefault(s => s.PropertyName == path) is { PropertyName: not null } match ? match.Direction : null;
        }
    }

    private static string? SortPathOf(DataGridColumn column)
    {
        if (!string.IsNullOrEmpty(column.SortMemberPath))
        {
            return column.SortMemberPath;
        }

        return (column as DataGridBoundColumn)?.Binding is Binding binding ? binding.Path?.Path : null;
    }
}
