using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Attached behaviours for data grids.</summary>
public static class DataGridBehavior
{
    /// <summary>While true, the grid scrolls to each row that is added at its end, as a log does.</summary>
    public static readonly DependencyProperty AutoscrollProperty =
        DependencyProperty.RegisterAttached("Autoscroll", typeof(bool), typeof(DataGridBehavior),
            new PropertyMetadata(false, OnAutoscrollChanged));

    /// <summary>
    /// Keeps the grid's own handler so it can be removed when autoscroll is switched off or set
    /// again.
    /// </summary>
    private static readonly DependencyProperty HandlerProperty =
        DependencyProperty.RegisterAttached("Handler", typeof(NotifyCollectionChangedEventHandler), typeof(DataGridBehavior));

    public static bool GetAutoscroll(DataGrid grid) => (bool)grid.GetValue(AutoscrollProperty);

    public static void SetAutoscroll(DataGrid grid, bool value) => grid.SetValue(AutoscrollProperty, value);

    private static void OnAutoscrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid)
        {
            return;
        }

        // Items reflects ItemsSource as well, so rows added to a bound collection arrive here too.
        INotifyCollectionChanged items = grid.Items;
        // The previous handler is removed first, so setting true twice never subscribes twice.
        if (grid.GetValue(HandlerProperty) is NotifyCollectionChangedEventHandler old)
        {
            items.CollectionChanged -= old;
            grid.ClearValue(HandlerProperty);
        }

        if (e.NewValue is true)
        {
            NotifyCollectionChangedEventHandler handler = (_, args) =>
            {
                // Only additions scroll; removals and resets leave the view where it is.
                if (args.Action == NotifyCollectionChangedAction.Add && grid.Items.Count > 0)
                {
                    grid.ScrollIntoView(grid.Items[^1]);
                }
            };
            items.CollectionChanged += handler;
            grid.SetValue(HandlerProperty, handler);
            // When switched on with rows already present, the grid jumps to the last row at once.
            if (grid.Items.Count > 0)
            {
                grid.ScrollIntoView(grid.Items[^1]);
            }
        }
    }
}
