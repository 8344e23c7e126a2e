using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// A search field: raises <see cref="ApplyFilter"/> on Enter, on the search button, when it is
/// cleared, and (with <see cref="AutoFireMilliseconds"/>) after typing pauses. While
/// <see cref="IsBusy"/>, the button stops the search instead (<see cref="StopRequested"/>).
/// The icons are the theme's templates "CmdSearchPath", "FilterResetPath" and "FilterStopPath".
/// </summary>
public class FilterControl : UserControl
{
    public static readonly RoutedEvent ApplyFilterEvent =
        EventManager.RegisterRoutedEvent(nameof(ApplyFilter), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FilterControl));

    public static readonly RoutedEvent StopRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(StopRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FilterControl));

    /// <summary>
    /// Binds two-way by default; a null value reaches the box as an empty string.
    /// </summary>
    public static readonly DependencyProperty FilterTextProperty =
        DependencyProperty.Register(nameof(FilterText), typeof(string), typeof(FilterControl),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((FilterControl)d).OnFilterTextChanged(e.NewValue as string ?? string.Empty)));

    public static readonly DependencyProperty LabelTextProperty =
        DependencyProperty.Register(nameof(LabelText), typeof(string), typeof(FilterControl),
            new PropertyMetadata(Properties.Resources.Filter_Placeholder, (d, _) => ((FilterControl)d).UpdateParts()));

    public static readonly DependencyProperty ShortcutHintTextProperty =
        DependencyProperty.Register(nameof(ShortcutHintText), typeof(string), typeof(FilterControl),
            new PropertyMetadata(string.Empty, (d, _) => ((FilterControl)d).UpdateParts()));

    public static readonly DependencyProperty IsShortcutHintVisibleProperty =
        DependencyProperty.Register(nameof(IsShortcutHintVisible), typeof(bool), typeof(FilterControl),
            new PropertyMetadata(false, (d, _) => ((FilterControl)d).UpdateParts()));

    public static readonly DependencyProperty StopToolTipTextProperty =
        DependencyProperty.Register(nameof(StopToolTipText), typeof(string), typeof(FilterControl),
            new PropertyMetadata(Properties.Resources.Filter_Stop, (d, _) => ((FilterControl)d).UpdateParts()));

    public static readonly DependencyProperty IsBusyProperty =
        DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(FilterControl),
            new PropertyMetadata(false, (d, _) => ((FilterControl)d).UpdateParts()));

    public static readonly DependencyProperty AutoFireMillisecondsProperty =
        DependencyProperty.Register(nameof(AutoFireMilliseconds), typeof(int), typeof(FilterControl), new PropertyMetadata(0));

    private readonly TextBox _box = new() { BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, Background = Brushes.Transparent };
    private readonly TextBlock _label = new() { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
    private readonly TextBlock _hint = new() { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
    private readonly Button _reset;
    private readonly Button _action;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set while one side of the box/FilterText pair writes the other, so the change does not come
    /// back and move the caret.
    /// </summary>
    private bool _syncing;

    public FilterControl()
    {
        _label.SetResourceReference(TextBlock.ForegroundProperty, "TextHintBrush");
        _hint.SetResourceReference(TextBlock.ForegroundProperty, "TextHintBrush");
        _reset = IconButton("FilterResetPath", "\u2715", Properties.Resources.Filter_Reset);
        _reset.Click += (_, _) =>
        {
            // Clears the box through OnFilterTextChanged, then applies the empty filter at once.
            FilterText = string.Empty;
            Fire();
            _box.Focus();
        };
        _action = IconButton("CmdSearchPath", "\u2315", Properties.Resources.Filter_Search);
        _action.Click += (_, _) =>
        {
            if (IsBusy)
            {
                RaiseEvent(new RoutedEventArgs(StopRequestedEvent, this));
            }
            else
            {
                Fire();
            }
        };

        // Input priority, on this control's dispatcher; created stopped, so nothing fires until
        // the first key.
        _timer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher);
        _timer.Tick += (_, _) =>
        {
            // One shot: the filter applies once per pause in typing, not repeatedly.
            _timer.Stop();
            Fire();
        };
        _box.TextChanged += (_, _) =>
        {
            if (_syncing)
            {
                return;
            }

            // Keeps OnFilterTextChanged from writing the same text back into the box.
            _syncing = true;
            FilterText = _box.Text;
            _syncing = false;
            UpdateParts();
            // Zero or a negative value turns the delayed apply off.
            if (AutoFireMilliseconds > 0)
            {
                // Stop before Start restarts the countdown from the last key: with 300 ms and keys
                // every 100 ms, the filter applies once, 300 ms after the last key. The interval
                // is read again on each key.
                _timer.Interval = TimeSpan.FromMilliseconds(AutoFireMilliseconds);
                _timer.Stop();
                _timer.Start();
            }
        };
        _box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Drops a pending delayed apply so Enter does not apply the same text twice.
                _timer.Stop();
                Fire();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && _box.Text.Length > 0)
            {
                // Escape clears only a non-empty field; on an empty one it stays unhandled and
                // goes on to the window.
                FilterText = string.Empty;
                Fire();
                e.Handled = true;
            }
        };
        // The shortcut hint hides while the box has keyboard focus.
        _box.GotKeyboardFocus += (_, _) => UpdateParts();
        _box.LostKeyboardFocus += (_, _) => UpdateParts();

        var field = new Grid();
        field.Children.Add(_label);
        field.Children.Add(_hint);
        // Added last so the box is on top; label and hint take no hits, so clicks reach it.
        field.Children.Add(_box);
        _hint.HorizontalAlignment = HorizontalAlignment.Right;

        var dock = new DockPanel();
        DockPanel.SetDock(_action, Dock.Right);
        DockPanel.SetDock(_reset, Dock.Right);
        // Both dock right in the order added: the action button at the far right, reset beside it;
        // the field, added last, fills the rest.
        dock.Children.Add(_action);
        dock.Children.Add(_reset);
        dock.Children.Add(field);

        var border = new Border { Child = dock, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(4, 1, 2, 1), MinHeight = 28 };
        border.SetResourceReference(Border.BorderBrushProperty, "TextBoxBorderBrush");
        border.SetResourceReference(Border.BackgroundProperty, SystemColors.WindowBrushKey);
        Content = border;
        UpdateParts();
    }

    /// <summary>Puts the keyboard focus into the filter text, with all of it selected.</summary>
    public void FocusFilterTextBox()
    {
        _box.Focus();
        _box.SelectAll();
    }

    /// <summary>Raised when the filter text is to be applied.</summary>
    public event RoutedEventHandler ApplyFilter
    {
        add => AddHandler(ApplyFilterEvent, value);
        remove => RemoveHandler(ApplyFilterEvent, value);
    }

    /// <summary>Raised when the user stops a running search.</summary>
    public event RoutedEventHandler StopRequested
    {
        add => AddHandler(StopRequestedEvent, value);
        remove => RemoveHandler(StopRequestedEvent, value);
    }

    public string FilterText
    {
        get => (string)GetValue(FilterTextProperty);
        set => SetValue(FilterTextProperty, value);
    }

    /// <summary>The placeholder shown while the field is empty.</summary>
    public string LabelText
    {
        get => (string)GetValue(LabelTextProperty);
        set => SetValue(LabelTextProperty, value);
    }

    /// <summary>A keyboard shortcut hint shown at the right of the empty field.</summary>
    public string ShortcutHintText
    {
        get => (string)GetValue(ShortcutHintTextProperty);
        set => SetValue(ShortcutHintTextProperty, value);
    }

    public bool IsShortcutHintVisible
    {
        get => (bool)GetValue(IsShortcutHintVisibleProperty);
        set => SetValue(IsShortcutHintVisibleProperty, value);
    }

    public string StopToolTipText
    {
        get => (string)GetValue(StopToolTipTextProperty);
        set => SetValue(StopToolTipTextProperty, value);
    }

    /// <summary>A search is running; the button stops it.</summary>
    public bool IsBusy
    {
        get => (bool)GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    /// <summary>Applies the filter this long after the last key; 0 applies only on Enter.</summary>
    public int AutoFireMilliseconds
    {
        get => (int)GetValue(AutoFireMillisecondsProperty);
        set => SetValue(AutoFireMillisecondsProperty, value);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Only focus given to the control itself, as by Tab or Focus(), is passed on to the box.
        if (ReferenceEquals(e.NewFocus, this))
        {
            _box.Focus();
        }
    }

    private void Fire()
    {
        RaiseEvent(new RoutedEventArgs(ApplyFilterEvent, this));
    }

    private void OnFilterTextChanged(string text)
    {
        // Skipped for changes coming from the box and when it already shows the text, so the caret
        // stays where the user is typing.
        if (!_syncing && _box.Text != text)
        {
            _syncing = true;
            _box.Text = text;
            _box.CaretIndex = text.Length;
            _syncing = false;
        }

        UpdateParts();
    }

    private void UpdateParts()
    {
        bool empty = string.IsNullOrEmpty(_box.Text);
        _label.Text = LabelText;
        _label.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        _hint.Text = ShortcutHintText;
        _hint.Visibility = empty && IsShortcutHintVisible && !_box.IsKeyboardFocused && !string.IsNullOrEmpty(ShortcutHintText)
            ? Visibility.Visible
            : Visibility.Collapsed;
        _reset.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        // The search icon swaps to the stop icon while busy; SetIcon sets both fallback and
        // template again each time.
        SetIcon(_action, IsBusy ? "FilterStopPath" : "CmdSearchPath", IsBusy ? "\u25A0" : "\u2315");
        _action.ToolTip = IsBusy ? StopToolTipText : Properties.Resources.Filter_Search;
    }

    private static Button IconButton(string iconKey, string fallback, string toolTip)
    {
        // Not focusable, so clicking the buttons leaves keyboard focus in the text box.
        var button = new Button
        {
            Width = 24,
            Height = 24,
            Padding = new Thickness(2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
            ToolTip = toolTip
        };
        SetIcon(button, iconKey, fallback);
        return button;
    }

    private static void SetIcon(Button button, string iconKey, string fallback)
    {
        // The icon template is looked up dynamically, so a host may replace it (as 006 does) or a
        // theme change may restyle it; without a template the fallback character shows.
        button.Content = fallback;
        button.SetResourceReference(ContentTemplateProperty, iconKey);
    }
}
