using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>A page of a <see cref="SideNavigationTabControl"/>; its header is an entry of the navigation rail.</summary>
public class SideNavigationTabItem : TabItem
{
    public static readonly DependencyProperty IsLockedProperty =
        DependencyProperty.Register(nameof(IsLocked), typeof(bool), typeof(SideNavigationTabItem), new PropertyMetadata(false));

    public static readonly DependencyProperty ShowInNavigationProperty =
        DependencyProperty.Register(nameof(ShowInNavigation), typeof(bool), typeof(SideNavigationTabItem), new PropertyMetadata(true));

    static SideNavigationTabItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SideNavigationTabItem), new FrameworkPropertyMetadata(typeof(SideNavigationTabItem)));
    }

    /// <summary>The page belongs to a higher edition; the rail shows a lock on it.</summary>
    public bool IsLocked
    {
        get => (bool)GetValue(IsLockedProperty);
        set => SetValue(IsLockedProperty, value);
    }

    /// <summary>
    /// Whether the rail lists the page; a page left out can still be selected by the program. Takes
    /// effect with <see cref="SideNavigationTabControl.UpdateChildVisibility"/>.
    /// </summary>
    public bool ShowInNavigation
    {
        get => (bool)GetValue(ShowInNavigationProperty);
        set => SetValue(ShowInNavigationProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        ApplyShowInNavigation();
    }

    /// <summary>Shows or hides the page's entry in the rail; the page itself keeps its visibility.</summary>
    internal void ApplyShowInNavigation()
    {
        if (GetTemplateChild("PART_Header") is UIElement header)
        {
            header.Visibility = ShowInNavigation ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}

/// <summary>
/// A tab control laid out as a window's main area: a navigation rail with the tab headers (which
/// can collapse to a narrow strip), a navigation pane (such as a folder tree), the selected page,
/// and an optional secondary pane beside it. The pane sizes can be changed with splitters and are
/// available for saving.
/// </summary>
public class SideNavigationTabControl : TabControl
{
    public static readonly DependencyProperty IsCollapsedProperty =
        DependencyProperty.Register(nameof(IsCollapsed), typeof(bool), typeof(SideNavigationTabControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((SideNavigationTabControl)d).IsCollapsedChanged?.Invoke(d, EventArgs.Empty)));

    public static readonly DependencyProperty IsRailVisibleProperty =
        DependencyProperty.Register(nameof(IsRailVisible), typeof(bool), typeof(SideNavigationTabControl), new PropertyMetadata(true));

    public static readonly DependencyProperty IsNavigationPaneVisibleProperty =
        DependencyProperty.Register(nameof(IsNavigationPaneVisible), typeof(bool), typeof(SideNavigationTabControl),
            new PropertyMetadata(true, (d, _) => ((SideNavigationTabControl)d).UpdateColumns()));

    public static readonly DependencyProperty NavigationPaneContentProperty =
        DependencyProperty.Register(nameof(NavigationPaneContent), typeof(object), typeof(SideNavigationTabControl), new PropertyMetadata(null));

    public static readonly DependencyProperty NavigationPaneWidthProperty =
        DependencyProperty.Register(nameof(NavigationPaneWidth), typeof(double), typeof(SideNavigationTabControl),
            new PropertyMetadata(260.0, (d, _) => ((SideNavigationTabControl)d).UpdateColumns()));

    public static readonly DependencyProperty NavigationPaneMinWidthProperty =
        DependencyProperty.Register(nameof(NavigationPaneMinWidth), typeof(double), typeof(SideNavigationTabControl),
            new PropertyMetadata(120.0, (d, _) => ((SideNavigationTabControl)d).UpdateColumns()));

    public static readonly DependencyProperty IsSecondaryPaneVisibleProperty =
        DependencyProperty.Register(nameof(IsSecondaryPaneVisible), typeof(bool), typeof(SideNavigationTabControl),
            new PropertyMetadata(false, (d, _) => ((SideNavigationTabControl)d).UpdateColumns()));

    public static readonly DependencyProperty SecondaryPaneContentProperty =
        DependencyProperty.Register(nameof(SecondaryPaneContent), typeof(object), typeof(SideNavigationTabControl), new PropertyMetadata(null));

    public static readonly DependencyProperty SecondaryPaneShareProperty =
        DependencyProperty.Register(nameof(SecondaryPaneShare), typeof(double), typeof(SideNavigationTabControl),
            new PropertyMetadata(0.5, (d, _) => ((SideNavigationTabControl)d).UpdateColumns(), (_, v) => ClampShare((double)v)));

    private ColumnDefinition? _navigationColumn;
    private ColumnDefinition? _primaryColumn;
    private ColumnDefinition? _secondaryColumn;

    static SideNavigationTabControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SideNavigationTabControl), new FrameworkPropertyMetadata(typeof(SideNavigationTabControl)));
    }

    /// <summary>Raised when the rail is collapsed or expanded (also by the user).</summary>
    public event EventHandler? IsCollapsedChanged;

    /// <summary>The rail shows only a narrow strip.</summary>
    public bool IsCollapsed
    {
        get => (bool)GetValue(IsCollapsedProperty);
        set => SetValue(IsCollapsedProperty, value);
    }

    public bool IsRailVisible
    {
        get => (bool)GetValue(IsRailVisibleProperty);
        set => SetValue(IsRailVisibleProperty, value);
    }

    public bool IsNavigationPaneVisible
    {
        get => (bool)GetValue(IsNavigationPaneVisibleProperty);
        set => SetValue(IsNavigationPaneVisibleProperty, value);
    }

    public object? NavigationPaneContent
    {
        get => GetValue(NavigationPaneContentProperty);
        set => SetValue(NavigationPaneContentProperty, value);
    }

    public double NavigationPaneWidth
    {
        get => (double)GetValue(NavigationPaneWidthProperty);
        set => SetValue(NavigationPaneWidthProperty, value);
    }

    public double NavigationPaneMinWidth
    {
        get => (double)GetValue(NavigationPaneMinWidthProperty);
        set => SetValue(NavigationPaneMinWidthProperty, value);
    }

    public bool IsSecondaryPaneVisible
    {
        get => (bool)GetValue(IsSecondaryPaneVisibleProperty);
        set => SetValue(IsSecondaryPaneVisibleProperty, value);
    }

    public object? SecondaryPaneContent
    {
        get => GetValue(SecondaryPaneContentProperty);
        set => SetValue(SecondaryPaneContentProperty, value);
    }

    /// <summary>The part of the page width the secondary pane takes (0.1 to 0.9).</summary>
    public double SecondaryPaneShare
    {
        get => (double)GetValue(SecondaryPaneShareProperty);
        set => SetValue(SecondaryPaneShareProperty, value);
    }

    /// <summary>Lists in the rail only the pages whose <see cref="SideNavigationTabItem.ShowInNavigation"/> is set.</summary>
    public void UpdateChildVisibility()
    {
        foreach (SideNavigationTabItem item in Items.OfType<SideNavigationTabItem>())
        {
            item.ApplyShowInNavigation();
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _navigationColumn = GetTemplateChild("PART_NavigationColumn") as ColumnDefinition;
        _primaryColumn = GetTemplateChild("PART_PrimaryColumn") as ColumnDefinition;
        _secondaryColumn = GetTemplateChild("PART_SecondaryColumn") as ColumnDefinition;
        if (GetTemplateChild("PART_NavigationSplitter") is GridSplitter navigationSplitter)
        {
            navigationSplitter.DragCompleted += (_, _) =>
            {
                if (_navigationColumn != null)
                {
                    NavigationPaneWidth = _navigationColumn.ActualWidth;
                }
            };
        }

        if (GetTemplateChild("PART_SecondarySplitter") is GridSplitter secondarySplitter)
        {
            secondarySplitter.DragCompleted += (_, _) =>
            {
                if (_primaryColumn != null && _secondaryColumn != null)
                {
                    SecondaryPaneShare = ShareOf(_primaryColumn.ActualWidth, _secondaryColumn.ActualWidth);
                }
            };
        }

        UpdateColumns();
    }

    /// <summary>The secondary pane's part of the two widths, kept between 0.1 and 0.9.</summary>
    internal static double ShareOf(double primaryWidth, double secondaryWidth)
    {
        double total = primaryWidth + secondaryWidth;
        return total <= 0 ? 0.5 : ClampShare(secondaryWidth / total);
    }

    private static double ClampShare(double share) => double.IsNaN(share) ? 0.5 : Math.Clamp(share, 0.1, 0.9);

    private void UpdateColumns()
    {
        if (_navigationColumn != null)
        {
            _navigationColumn.MinWidth = IsNavigationPaneVisible ? NavigationPaneMinWidth : 0;
            _navigationColumn.Width = IsNavigationPaneVisible ? new GridLength(Math.Max(NavigationPaneWidth, NavigationPaneMinWidth)) : new GridLength(0);
        }

        if (_primaryColumn != null && _secondaryColumn != null)
        {
            double share = SecondaryPaneShare;
            _primaryColumn.Width = new GridLength(IsSecondaryPaneVisible ? 1 - share : 1, GridUnitType.Star);
            _secondaryColumn.Width = IsSecondaryPaneVisible ? new GridLength(share, GridUnitType.Star) : new GridLength(0);
        }
    }
}
