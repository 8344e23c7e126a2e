using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.UI.Controls.Toolbar;

/// <summary>How strongly a toolbar button stands out.</summary>
public enum ToolbarButtonEmphasis
{
    Neutral,
    /// <summary>The main command of the view (accent colour).</summary>
    Primary,
    /// <summary>A command that deletes or cannot be undone (warning colour).</summary>
    Critical
}

/// <summary>The icon-and-text content the toolbar buttons share.</summary>
internal sealed class ToolbarButtonContent : StackPanel
{
    private readonly ContentControl _icon = new() { Width = 16, Height = 16, Focusable = false, IsTabStop = false, Margin = new Thickness(0, 0, 6, 0) };
    private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center };

    public ToolbarButtonContent()
    {
        Orientation = Orientation.Horizontal;
        Children.Add(_icon);
        Children.Add(_text);
        Update(null, null);
    }

    public void Update(DataTemplate? icon, string? text)
    {
        _icon.ContentTemplate = icon;
        _icon.Visibility = icon == null ? Visibility.Collapsed : Visibility.Visible;
        _icon.Margin = new Thickness(0, 0, string.IsNullOrEmpty(text) ? 0 : 6, 0);
        _text.Text = text ?? string.Empty;
        _text.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>A flat toolbar command with an icon (a template) and a text.</summary>
public class ToolbarButton : Button
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(ToolbarButton),
            new PropertyMetadata(null, (d, _) => ((ToolbarButton)d).UpdateContent()));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(DataTemplate), typeof(ToolbarButton),
            new PropertyMetadata(null, (d, _) => ((ToolbarButton)d).UpdateContent()));

    public static readonly DependencyProperty EmphasisProperty =
        DependencyProperty.Register(nameof(Emphasis), typeof(ToolbarButtonEmphasis), typeof(ToolbarButton),
            new PropertyMetadata(ToolbarButtonEmphasis.Neutral, (d, _) => ((ToolbarButton)d).ApplyStyle()));

    private readonly ToolbarButtonContent _content = new();

    public ToolbarButton()
    {
        Content = _content;
        ApplyStyle();
    }

    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public DataTemplate? Icon
    {
        get => (DataTemplate?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public ToolbarButtonEmphasis Emphasis
    {
        get => (ToolbarButtonEmphasis)GetValue(EmphasisProperty);
        set => SetValue(EmphasisProperty, value);
    }

    /// <summary>The theme style key of an emphasis.</summary>
    internal static string StyleKeyOf(ToolbarButtonEmphasis emphasis) => emphasis switch
    {
        ToolbarButtonEmphasis.Primary => "ToolbarPrimaryButtonStyle",
        ToolbarButtonEmphasis.Critical => "ToolbarCriticalButtonStyle",
        _ => "ToolbarButtonStyle"
    };

    private void UpdateContent() => _content.Update(Icon, Text);

    private void ApplyStyle() => SetResourceReference(StyleProperty, StyleKeyOf(Emphasis));
}

/// <summary>A toolbar switch (such as "show the navigation pane") with an icon and a text.</summary>
public class ToolbarToggleButton : ToggleButton
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(ToolbarToggleButton),
            new PropertyMetadata(null, (d, _) => ((ToolbarToggleButton)d).UpdateContent()));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(DataTemplate), typeof(ToolbarToggleButton),
            new PropertyMetadata(null, (d, _) => ((ToolbarToggleButton)d).UpdateContent()));

    private readonly ToolbarButtonContent _content = new();

    public ToolbarToggleButton()
    {
        Content = _content;
        SetResourceReference(StyleProperty, "ToolbarToggleButtonStyle");
    }

    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public DataTemplate? Icon
    {
        get => (DataTemplate?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    private void UpdateContent() => _content.Update(Icon, Text);
}

/// <summary>A thin vertical line between toolbar parts.</summary>
public class ToolbarSeparator : Border
{
    public ToolbarSeparator()
    {
        Width = 1;
        Margin = new Thickness(4, 6, 4, 6);
        SetResourceReference(BackgroundProperty, "DividerBrush");
    }
}

/// <summary>A menu on the toolbar; each of its top items shows as a toolbar entry that opens a submenu.</summary>
public class ToolbarMenu : Menu
{
    public ToolbarMenu()
    {
        Background = Brushes.Transparent;
        VerticalAlignment = VerticalAlignment.Center;
    }
}

/// <summary>Commands of a toolbar that belong together; separators are drawn between groups.</summary>
public class ToolbarGroup : StackPanel
{
    public ToolbarGroup()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
    }
}

/// <summary>
/// A row of <see cref="ToolbarGroup"/>s. A separator stands between two groups while both show
/// something, so hidden groups or commands leave no doubled lines.
/// </summary>
[ContentProperty(nameof(Groups))]
public class Toolbar : StackPanel
{
    private readonly Dictionary<ToolbarGroup, ToolbarSeparator> _separators = [];

    public Toolbar()
    {
        Orientation = Orientation.Horizontal;
        Groups.CollectionChanged += Groups_CollectionChanged;
    }

    /// <summary>The groups in their order.</summary>
    public ObservableCollection<ToolbarGroup> Groups { get; } = [];

    /// <summary>Which separators show: the one before a group when it and an earlier group show something.</summary>
    internal static bool[] SeparatorsShown(IReadOnlyList<bool> groupsShown)
    {
        var shown = new bool[groupsShown.Count];
        bool anyBefore = false;
        for (int i = 0; i < groupsShown.Count; i++)
        {
            shown[i] = anyBefore && groupsShown[i];
            anyBefore |= groupsShown[i];
        }

        return shown;
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // A command or group that is shown or hidden changes the toolbar's size, so the
        // separators are brought up to date on each measure.
        UpdateSeparators();
        return base.MeasureOverride(constraint);
    }

    private void Groups_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (ToolbarSeparator separator in _separators.Values)
        {
            Children.Remove(separator);
        }

        foreach (ToolbarGroup group in _separators.Keys)
        {
            Children.Remove(group);
        }

        _separators.Clear();
        foreach (ToolbarGroup group in Groups)
        {
            if (group.Parent is Panel oldParent && !ReferenceEquals(oldParent, this))
            {
                oldParent.Children.Remove(group);
            }

            var separator = new ToolbarSeparator();
            _separators[group] = separator;
            Children.Add(separator);
            Children.Add(group);
        }

        InvalidateMeasure();
    }

    private void UpdateSeparators()
    {
        bool[] shown = SeparatorsShown(Groups.Select(ShowsSomething).ToList());
        for (int i = 0; i < Groups.Count; i++)
        {
            Visibility visibility = shown[i] ? Visibility.Visible : Visibility.Collapsed;
            if (_separators[Groups[i]].Visibility != visibility)
            {
                _separators[Groups[i]].Visibility = visibility;
            }
        }
    }

    private static bool ShowsSomething(ToolbarGroup group) =>
        group.Visibility == Visibility.Visible && group.Children.OfType<UIElement>().Any(c => c.Visibility == Visibility.Visible);
}
