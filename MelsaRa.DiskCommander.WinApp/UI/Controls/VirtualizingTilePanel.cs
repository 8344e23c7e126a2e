/*
 * Lays item containers out as a grid of fixed-width tiles that scrolls vertically, and creates
 * containers only for the rows near the viewport. Each measure pass works out the column count
 * from the width and measures the first item to set one row height for every tile. It then
 * computes the scroll extent, recycles or removes children outside the visible index range, and
 * realizes the ones inside it. Arrange places each child by its item index, shifted up by the
 * vertical offset. Every scrolling method goes through SetVerticalOffset, which clamps the offset
 * and triggers a new measure, so the realized window follows the scroll position.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// Fixed-size, windowed panel for the file views. Realizes only the rows that
/// intersect the viewport and reshapes its columns to the available width;
/// the panel itself scrolls.
/// </summary>
public sealed class VirtualizingTilePanel : VirtualizingPanel, IScrollInfo
{
    // ---------------------------------------------------------------
    // Dependency properties
    // ---------------------------------------------------------------
    public static readonly DependencyProperty ItemWidthProperty =
        DependencyProperty.Register(
            nameof(ItemWidth),
            typeof(double),
            typeof(VirtualizingTilePanel),
            new FrameworkPropertyMetadata(
                212.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure),
            value => value is double width && double.IsFinite(width) && width > 0);

    /// <summary>
    /// Every tile gets this width, and measure divides the available width by it to get the column
    /// count; the validator rejects zero, negative and non-finite values, so that division stays
    /// finite.
    /// </summary>
    public double ItemWidth
    {
        get => (double)GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    // After every measure, ItemContainerGenerator's positions refer to these
    // children, so realization must be limited to the measured window.
    protected override Size MeasureOverride(Size availableSize)
    {
        var children = InternalChildren;
        _ = children;

        // Without an owning ItemsControl the panel counts zero items and realizes nothing.
        var owner = ItemsControl.GetItemsOwner(this);
        var count = owner?.Items.Count ?? 0;

        // Scroll viewers give an infinite extent; measuring with that would mint a
        // column per item, so the closest finite width wins instead.
        var availableWidth = double.IsFinite(availableSize.Width)
            ? availableSize.Width
            : Math.Max(ViewportWidth, ItemWidth);
        var availableHeight = double.IsFinite(availableSize.Height)
            ? availableSize.Height
            : Math.Max(ViewportHeight, 1);

        ViewportWidth = Math.Max(0.0, availableWidth);
        ViewportHeight = Math.Max(0.0, availableHeight);

        // Worked example: a width of 700 with tiles 212 wide gives 700 / 212 = 3.3, truncated to 3
        // columns; a width narrower than one tile still yields 1 column.
        _columns = Math.Max(1, (int)(availableWidth / ItemWidth));

        if (count > 0)
        {
            // Item 0 is measured at unbounded height, and its desired height becomes the row
            // height for all tiles; the floor of 1 keeps the later divisions by _itemHeight
            // finite.
            var measured = Realize(0);
            measured.Measure(new Size(ItemWidth, double.PositiveInfinity));
            _itemHeight = Math.Max(1, measured.DesiredSize.Height);
        }

        ExtentWidth = ViewportWidth;
        // Worked example: 10 items in 3 columns with rows 120 high give ceiling(10 / 3.0) = 4
        // rows, so the extent is 480.
        ExtentHeight = Math.Ceiling(count / (double)_columns) * _itemHeight;

        // The extent was just recomputed, so an offset from before a shrink or a widening may now
        // lie past the end; it is pulled back before the visible rows are derived from it.
        VerticalOffset = ClampOffset(VerticalOffset);
        ScrollOwner?.InvalidateScrollInfo();

        var firstVisible = (int)(VerticalOffset / _itemHeight);
        var lastVisible = (int)Math.Ceiling((VerticalOffset + availableHeight) / _itemHeight);

        // Worked example: offset 250, height 300, rows 120 high, 3 columns. firstVisible = 2 and
        // lastVisible = ceiling(550 / 120) = 5, so firstItem = 6 and lastItem = 17, capped at
        // count - 1. The window keeps one extra row past lastVisible.
        var firstItem = Math.Min(count, firstVisible * _columns);
        var lastItem = Math.Min(count - 1, ((lastVisible + 1) * _columns) - 1);

        // Children are walked from last to first, so removing one does not shift the positions of
        // the children not yet visited.
        for (var index = InternalChildren.Count - 1; index >= 0; index--)
        {
            var itemIndex = ItemContainerGenerator.IndexFromGeneratorPosition(
                new GeneratorPosition(index, 0));
            if (itemIndex >= firstItem && itemIndex <= lastItem)
            {
                continue;
            }

            var position = new GeneratorPosition(index, 0);
            // When the generator supports recycling, a discarded container can later come back
            // from GenerateNext instead of being built again.
            if (ItemContainerGenerator is IRecyclingItemContainerGenerator recycling)
            {
                recycling.Recycle(position, 1);
            }
            else
            {
                ItemContainerGenerator.Remove(position, 1);
            }

            // The generator call alone does not detach the visual, so the child is also removed
            // from InternalChildren to keep generator positions and child indices aligned.
            RemoveInternalChildRange(index, 1);
        }

        for (var itemIndex = firstItem; itemIndex <= lastItem; itemIndex++)
        {
            Realize(itemIndex).Measure(new Size(ItemWidth, _itemHeight));
        }

        return new Size(ViewportWidth, ViewportHeight);
    }

    /// <summary>
    /// Generates, inserts and prepares the container for one item index,
    /// reusing the recycled container when the generator hands one back.
    /// </summary>
    private UIElement Realize(int index)
    {
        var itemPosition = ItemContainerGenerator.GeneratorPositionFromIndex(index);
        // A nonzero offset means the item has no realized container, and the position points at
        // the preceding realized child, so the new child goes in right after it.
        var childIndex = itemPosition.Offset == 0 ? itemPosition.Index : itemPosition.Index + 1;

        using (ItemContainerGenerator.StartAt(itemPosition, GeneratorDirection.Forward, true))
        {
            var child = (UIElement)ItemContainerGenerator.GenerateNext(out var isNewlyRealized);
            // A recycled container comes back with isNewlyRealized false even though it has left
            // InternalChildren, so membership is checked as well before inserting and preparing
            // it.
            if (isNewlyRealized || !InternalChildren.Contains(child))
            {
                InsertInternalChild(childIndex, child);
                ItemContainerGenerator.PrepareItemContainer(child);
            }

            return child;
        }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        for (var index = 0; index < InternalChildren.Count; index++)
        {
            var itemIndex = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(index, 0));
            var child = InternalChildren[index];
            // Placement uses the item index, not the child index, because the children hold only
            // the realized window.
            var column = itemIndex % _columns;
            var row = itemIndex / _columns;

            child.Arrange(new Rect(
                column * ItemWidth,
                (row * _itemHeight) - VerticalOffset,
                ItemWidth,
                _itemHeight));
        }

        return finalSize;
    }

    protected override void OnItemsChanged(
        object sender,
        ItemsChangedEventArgs args)
    {
        // Children for removed, replaced or moved containers are dropped so that InternalChildren
        // keeps matching the generator's positions; an Add only triggers a remeasure.
        if (args.Action is
            NotifyCollectionChangedAction.Remove or
            NotifyCollectionChangedAction.Replace)
        {
            RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
        }
        else if (args.Action == NotifyCollectionChangedAction.Move)
        {
            RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
        }
        else if (args.Action == NotifyCollectionChangedAction.Reset)
        {
            RemoveInternalChildRange(0, InternalChildren.Count);
        }

        InvalidateMeasure();
    }

    protected override void BringIndexIntoView(int index)
    {
        var owner = ItemsControl.GetItemsOwner(this);
        var count = owner?.Items.Count ?? 0;
        if (index < 0 || index >= count)
        {
            return;
        }

        // The scroll is minimal: a row above the viewport is aligned to the top, a row below it is
        // aligned to the bottom, and a row already visible leaves the offset unchanged.
        var row = index / _columns;
        var y = row * _itemHeight;
        if (y < VerticalOffset)
        {
            SetVerticalOffset(y);
        }
        else if (y + _itemHeight > VerticalOffset + ViewportHeight)
        {
            SetVerticalOffset(y + _itemHeight - ViewportHeight);
        }
    }

    // Containers are brought into view through MakeVisible, so the container is
    // mapped back to its item index and scrolled there like an indexed request.
    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        DependencyObject? child = visual;
        // Climbs from the visual to the direct child of this panel, whose index maps to an item
        // index.
        while (child != null && VisualTreeHelper.GetParent(child) != this)
        {
            child = VisualTreeHelper.GetParent(child);
        }

        if (child is not UIElement element)
        {
            return Rect.Empty;
        }

        var childIndex = InternalChildren.IndexOf(element);
        var itemIndex = ItemContainerGenerator.IndexFromGeneratorPosition(
            new GeneratorPosition(childIndex, 0));

        BringIndexIntoView(itemIndex);

        // The rectangle is computed after BringIndexIntoView has moved VerticalOffset, so it
        // reflects the tile's position after the scroll.
        return new Rect(
            (itemIndex % _columns) * ItemWidth,
            (itemIndex / _columns * _itemHeight) - VerticalOffset,
            ItemWidth,
            _itemHeight);
    }

    /// <summary>
    /// Worked example: an extent of 480 and a viewport of 300 allow offsets from 0 to 180; content
    /// shorter than the viewport pins the offset at 0.
    /// </summary>
    private double ClampOffset(double offset) =>
        Math.Clamp(offset, 0.0, Math.Max(0.0, ExtentHeight - ViewportHeight));

    public void SetVerticalOffset(double offset)
    {
        // NaN is rejected here because it would pass through Math.Clamp unchanged.
        if (double.IsNaN(offset))
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        var clamped = ClampOffset(offset);
        // An unchanged offset returns early, which avoids a measure pass for each repeated scroll
        // request at either end.
        if (clamped == VerticalOffset)
        {
            return;
        }

        VerticalOffset = clamped;
        ScrollOwner?.InvalidateScrollInfo();
        // Realization depends on the offset, so a new offset needs a fresh measure to realize the
        // newly visible rows.
        InvalidateMeasure();
    }

    public bool CanVerticallyScroll { get; set; }

    public bool CanHorizontallyScroll { get; set; }

    public double ExtentWidth { get; private set; }

    public double ExtentHeight { get; private set; }

    public double ViewportWidth { get; private set; }

    public double ViewportHeight { get; private set; }

    public double HorizontalOffset => 0;

    public double VerticalOffset { get; private set; }

    public ScrollViewer? ScrollOwner { get; set; }

    public void LineUp() => SetVerticalOffset(VerticalOffset - _itemHeight);

    public void LineDown() => SetVerticalOffset(VerticalOffset + _itemHeight);

    public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);

    public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);

    public void MouseWheelUp() => ScrollWheel(-1);

    public void MouseWheelDown() => ScrollWheel(1);

    private void ScrollWheel(int direction)
    {
        // A negative wheel setting scrolls one viewport per notch; otherwise each configured line
        // scrolls one tile row.
        var step = SystemParameters.WheelScrollLines < 0
            ? ViewportHeight
            : SystemParameters.WheelScrollLines * _itemHeight;

        SetVerticalOffset(VerticalOffset + (direction * step));
    }

    public void SetHorizontalOffset(double offset)
    {
        // Tiles always fit the width.
    }

    public void LineLeft()
    {
    }

    public void LineRight()
    {
    }

    public void PageLeft()
    {
    }

    public void PageRight()
    {
    }

    public void MouseWheelLeft()
    {
    }

    public void MouseWheelRight()
    {
    }

    // Defaults stand in until the first measure supplies real values; 1 and 1
    // keep any early scroll offset arithmetic finite.
    private double _itemHeight = 1;

    private int _columns = 1;
}
