// Stand-in for the AutoCompleteBox of the package "DotNetProjects.Input.Toolkit": a text box with a
// drop-down of suggestions. Typing raises Populating; the handler fills ItemsSource and calls
// PopulateComplete, which opens the drop-down with the entries that start with the typed text
// (the box does so itself after the handler too, with the list it has).
using System.Collections;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls;

/// <summary>Arguments of <see cref="AutoCompleteBox.Populating"/>.</summary>
public class PopulatingEventArgs : RoutedEventArgs
{
    /// <summary>
    /// Unlike the toolkit's arguments, these carry no Parameter text and no Cancel, so a handler
    /// cannot defer the drop-down; the box always goes on to PopulateComplete.
    /// </summary>
    public PopulatingEventArgs(RoutedEvent routedEvent) : base(routedEvent)
    {
    }
}

public delegate void PopulatingEventHandler(object sender, PopulatingEventArgs e);

/// <summary>A text box that offers suggestions from <see cref="ItemsSource"/> in a drop-down.</summary>
public class AutoCompleteBox : Control
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(AutoCompleteBox),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(IEnumerable), typeof(AutoCompleteBox));

    public static readonly RoutedEvent PopulatingEvent = EventManager.RegisterRoutedEvent(
        nameof(Populating), RoutingStrategy.Bubble, typeof(PopulatingEventHandler), typeof(AutoCompleteBox));

    private readonly TextBox _textBox = new() { BorderThickness = new Thickness(0) };
    private readonly ListBox _list = new() { MaxHeight = 300 };
    private readonly Popup _popup = new() { StaysOpen = false, Placement = PlacementMode.Bottom };
    private bool _settingText;

    public AutoCompleteBox()
    {
        var grid = new Grid();
        grid.Children.Add(_textBox);
        _popup.PlacementTarget = _textBox;
        _popup.Child = _list;
        grid.Children.Add(_popup);
        AddVisualChild(grid);
        AddLogicalChild(grid);
        _root = grid;

        _textBox.TextChanged += (_, _) => TextBoxChanged();
        _textBox.PreviewKeyDown += TextBoxPreviewKeyDown;
        _list.MouseUp += (_, _) => Choose();
    }

    private readonly Grid _root;

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _root;

    protected override Size MeasureOverride(Size constraint)
    {
        _root.Measure(constraint);
        return _root.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _root.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>The inner text box (for focus and caret handling of derived boxes).</summary>
    protected TextBox TextBox => _textBox;

    public event PopulatingEventHandler Populating
    {
        add => AddHandler(PopulatingEvent, value);
        remove => RemoveHandler(PopulatingEvent, value);
    }

    /// <summary>Shows the suggestions of <see cref="ItemsSource"/> that start with the typed text.</summary>
    public void PopulateComplete()
    {
        _list.Items.Clear();
        if (ItemsSource != null)
        {
            foreach (var item in ItemsSource)
            {
                if (item?.ToString() is { } s && s.StartsWith(Text ?? string.Empty, StringComparison.CurrentCultureIgnoreCase))
                {
                    // Only the item's text goes into the list, so a choice yields that string; the
                    // toolkit keeps the items themselves.
                    _list.Items.Add(s);
                }
            }
        }
        _popup.IsOpen = _list.Items.Count > 0 && _textBox.IsKeyboardFocusWithin;
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (AutoCompleteBox)d;
        if (box._textBox.Text != (string?)e.NewValue)
        {
            box._settingText = true;
            box._textBox.Text = (string?)e.NewValue ?? string.Empty;
            box._textBox.CaretIndex = box._textBox.Text.Length;
            box._settingText = false;
        }
    }

    private void TextBoxChanged()
    {
        Text = _textBox.Text;
        if (_settingText)
        {
            return;
        }
        // Raised on every edit, empty text included, with no minimum prefix length or delay as in
        // the toolkit.
        RaiseEvent(new PopulatingEventArgs(PopulatingEvent));
        PopulateComplete();
    }

    private void TextBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_popup.IsOpen)
        {
            return;
        }
        switch (e.Key)
        {
            case Key.Down:
                _list.SelectedIndex = Math.Min(_list.SelectedIndex + 1, _list.Items.Count - 1);
                e.Handled = true;
                break;
            case Key.Up:
                _list.SelectedIndex = Math.Max(_list.SelectedIndex - 1, 0);
                e.Handled = true;
                break;
            case Key.Enter when _list.SelectedItem != null:
                Choose();
                break;
            case Key.Escape:
                _popup.IsOpen = false;
                e.Handled = true;
                break;
        }
    }

    private void Choose()
    {
        if (_list.SelectedItem is string s)
        {
            _settingText = true;
            Text = s;
            _textBox.CaretIndex = s.Length;
            _settingText = false;
        }
        _popup.IsOpen = false;
        _textBox.Focus();
    }
}
