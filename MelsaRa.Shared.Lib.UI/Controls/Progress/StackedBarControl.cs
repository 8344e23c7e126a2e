using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MelsaRa.Shared.Lib.UI.Controls.Progress;

/// <summary>A part of a <see cref="StackedBarControl"/>: its share of the bar in percent and its colour.</summary>
public class StackedBarSegment : FrameworkContentElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(StackedBarSegment),
            new PropertyMetadata(0.0, (d, _) => ((StackedBarSegment)d).Owner?.Refresh()));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(StackedBarSegment),
            new PropertyMetadata(null, (d, _) => ((StackedBarSegment)d).Owner?.Refresh()));

    /// <summary>The share of the whole bar in percent.</summary>
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>The colour; a segment without one takes the bar's colour for its position.</summary>
    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    internal StackedBarControl? Owner { get; set; }
}

/// <summary>
/// A horizontal bar made of coloured segments side by side, each as wide as its percentage; the
/// rest of the bar shows the track. Used for disk usage and space shares.
/// </summary>
[ContentProperty(nameof(Segments))]
public class StackedBarControl : Border
{
    /// <summary>Colours for segments without their own, by position.</summary>
    internal static readonly Color[] DefaultColors =
    [
        Colors.MediumPurple, Colors.Gray, Colors.SteelBlue, Colors.Firebrick, Colors.SeaGreen, Colors.Goldenrod
    ];

    private readonly Grid _grid = new();

    public StackedBarControl()
    {
        Height = 12;
        CornerRadius = new CornerRadius(3);
        ClipToBounds = true;
        SetResourceReference(BackgroundProperty, "SizeShareTrackBrush");
        SetResourceReference(BorderBrushProperty, "SizeShareTrackBorderBrush");
        BorderThickness = new Thickness(1);
        Child = _grid;
        Segments.CollectionChanged += Segments_CollectionChanged;
    }

    public ObservableCollection<StackedBarSegment> Segments { get; } = [];

    /// <summary>Star widths of the segments and of the empty rest (percentages clamped so they add up to at most 100).</summary>
    internal static double[] Widths(IEnumerable<double> values)
    {
        var widths = new List<double>();
        double used = 0;
        foreach (double value in values)
        {
            double width = double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 100 - used);
            widths.Add(width);
            used += width;
        }

        widths.Add(100 - used);
        return widths.ToArray();
    }

    internal void Refresh()
    {
        _grid.Children.Clear();
        _grid.ColumnDefinitions.Clear();
        double[] widths = Widths(Segments.Select(s => s.Value));
        for (int i = 0; i < Segments.Count; i++)
        {
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[i], GridUnitType.Star) });
            var rectangle = new Rectangle
            {
                Fill = Segments[i].Fill ?? new SolidColorBrush(DefaultColors[i % DefaultColors.Length]),
                ToolTip = Segments[i].ToolTip
            };
            Grid.SetColumn(rectangle, i);
            _grid.Children.Add(rectangle);
        }

        _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[^1], GridUnitType.Star) });
    }

    private void Segments_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (StackedBarSegment segment in e.OldItems?.OfType<StackedBarSegment>() ?? [])
        {
            segment.Owner = null;
            RemoveLogicalChild(segment);
        }

        foreach (StackedBarSegment segment in e.NewItems?.OfType<StackedBarSegment>() ?? [])
        {
            segment.Owner = this;
            AddLogicalChild(segment);
        }

        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (StackedBarSegment segment in Segments)
            {
                segment.Owner = this;
            }
        }

        Refresh();
    }
}
