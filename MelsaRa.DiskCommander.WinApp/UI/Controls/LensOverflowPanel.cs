using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// Layout panel for the filter lens: lays its children out horizontally, keeping only the
/// children that fit. Children that do not fit are moved off-screen and reported through
/// <see cref="OverflowedChildren"/>; the overflow button is then placed right after the last
/// shown child. Overflow happens an entire `group' at a time (attached as
/// <see cref="GroupProperty"/>): a group is never split apart. The panel's <c>ClipToBounds</c>
/// hides the moved children.
/// </summary>
public sealed class LensOverflowPanel : Panel
{
    /// <summary>
    /// Distance beyond the right edge where hidden children and an unused overflow button are
    /// placed; ClipToBounds keeps them out of view.
    /// </summary>
    private const double OffscreenOffset = 4000;

    public static readonly DependencyProperty GroupProperty =
        DependencyProperty.RegisterAttached("Group", typeof(int?), typeof(LensOverflowPanel),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure));

    private readonly List<UIElement> _overflowed = [];

    public LensOverflowPanel()
    {
        ClipToBounds = true;
    }

    public static int? GetGroup(UIElement element) => (int?)element.GetValue(GroupProperty);

    public static void SetGroup(UIElement element, int? value) => element.SetValue(GroupProperty, value);

    /// <summary>The button that stands for the hidden children; it is not counted in the measured
    /// width and is placed right after the last shown child, or off-screen when nothing is hidden.</summary>
    public UIElement OverflowButton { get; set; }

    /// <summary>A child that is always shown when the panel overflows; its width is reserved
    /// before the other children are placed.</summary>
    public UIElement PinnedChild { get; set; }

    /// <summary>Children hidden by the last arrange pass, in their order of appearance — next
    /// candidates for the overflow button.</summary>
    public IReadOnlyList<UIElement> OverflowedChildren => _overflowed;

    protected override Size MeasureOverride(Size availableSize)
    {
        // Children are measured with unlimited width so each reports its full width; the fit
        // decision is made in ArrangeOverride.
        Size infinite = new(double.PositiveInfinity, availableSize.Height);
        double height = 0, width = 0;

        foreach (UIElement child in InternalChildren)
        {
            child.Measure(infinite);
            height = Math.Max(height, child.DesiredSize.Height);
            // The overflow button is left out of the width so it does not force overflow when
            // everything else fits.
            if (child != OverflowButton)
                width += child.DesiredSize.Width;
        }

        // The desired width is capped at the available width; with unlimited width the full sum is
        // reported.
        return new Size(double.IsInfinity(availableSize.Width) ? width : Math.Min(width, availableSize.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Rebuilt on every arrange, so OverflowedChildren always reflects the latest layout.
        _overflowed.Clear();

        // totalWidth holds only the overflow button's width; it is set aside before any child is
        // placed.
        double totalWidth = (OverflowButton?.DesiredSize.Width) ?? 0d, baseWidth = 0;
        foreach (UIElement child in InternalChildren)
            if (child != OverflowButton)
                baseWidth += child.DesiredSize.Width;

        bool overflow = baseWidth > finalSize.Width + 0.5; // rounding tolerance: never hide over a sub-pixel difference
        var shown = new HashSet<UIElement>();
        if (overflow)
        {
            // Keep the leftmost children shown, leaving room for the overflow button and the
            // pinned child. Stop at the first child that doesn't fit; if it belongs to a group,
            // drop the already shown members of that group too. The pinned child always shows.
            double availableBase = finalSize.Width - totalWidth, used = 0, pinnedWidth = PinnedChild?.DesiredSize.Width ?? 0;
            foreach (UIElement child in InternalChildren)
            {
                if (child == OverflowButton || child == PinnedChild) continue;
                double childWidth = child.DesiredSize.Width;
                // The pinned child's width is reserved on every check. Example: 300 available, a
                // 40 button and a 30 pinned child leave 230 for the others.
                if (used + childWidth + pinnedWidth > availableBase)
                {
                    int? group = GetGroup(child);
                    if (group is null) break;
                    int groupValue = group.Value;
                    // A group is all or nothing: when one member doesn't fit, the members already
                    // kept are hidden too. Later children are never considered, even narrow ones.
                    shown.RemoveWhere(element => GetGroup(element) == groupValue);
                    break;
                }
                shown.Add(child);
                used += childWidth;
            }

            if (PinnedChild is not null) shown.Add(PinnedChild);
        }

        double left = 0;
        foreach (UIElement child in InternalChildren)
        {
            if (child == OverflowButton) continue;

            double width = child.DesiredSize.Width;
            // Without overflow every child is laid out left to right in order.
            if (!overflow || shown.Contains(child))
            {
                child.Arrange(new Rect(left, 0, width, finalSize.Height));
                left += width;
            }
            else
            {
                _overflowed.Add(child);
                child.Arrange(new Rect(finalSize.Width + OffscreenOffset, 0, width, finalSize.Height));
            }
        }

        // The overflow button is drawn right after the last shown child only when something is
        // hidden; otherwise it goes off-screen.
        if (OverflowButton != null)
            OverflowButton.Arrange(_overflowed.Count > 0
                ? new Rect(left, 0, totalWidth, finalSize.Height)
                : new Rect(finalSize.Width + OffscreenOffset, 0, totalWidth, finalSize.Height));

        // The panel always claims the full size it was given.
        return finalSize;
    }
}
