/*
 * Shows an empty-state hint built from a title, a text and an icon template, with an optional wait
 * indicator. The Click event reuses the left mouse button down event, but its handlers are
 * attached to the inner GridToClick, so only presses on that grid reach them. Subscribing also
 * switches the grid's cursor to a hand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskCommander.LibUI.UI.Controls;

/// <summary>
/// Interaction logic for HintWhenEmpty.xaml
/// </summary>
public partial class HintWhenEmpty : UserControl
{
    #region Dependency Properties

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(HintWhenEmpty));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(HintWhenEmpty));

    public static readonly DependencyProperty IconPathProperty =
        DependencyProperty.Register(nameof(IconPath), typeof(System.Windows.DataTemplate), typeof(HintWhenEmpty));

    /// <summary>
    /// Read only in UserControl_Loaded, where it decides whether the wait indicator is shown.
    /// </summary>
    public static readonly DependencyProperty WaitProgressProperty =
        DependencyProperty.Register(nameof(WaitProgress), typeof(bool), typeof(HintWhenEmpty));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public System.Windows.DataTemplate IconPath
    {
        get => (System.Windows.DataTemplate)GetValue(IconPathProperty);
        set => SetValue(IconPathProperty, value);
    }

    public bool WaitProgress
    {
        get => (bool)GetValue(WaitProgressProperty);
        set => SetValue(WaitProgressProperty, value);
    }

    #endregion

    #region Routed Event

    /// <summary>
    /// Routed event raised when the hint area is clicked.
    /// </summary>
    public static readonly RoutedEvent ClickEvent =
        UIElement.MouseLeftButtonDownEvent.AddOwner(typeof(HintWhenEmpty));

    /// <summary>
    /// Occurs when the hint area is clicked.
    /// </summary>
    public event RoutedEventHandler Click
    {
        // Handlers go onto GridToClick rather than the control itself, so they receive mouse-down
        // events from that grid with this control's ClickEvent identity.
        add 
        { 
            GridToClick.AddHandler(ClickEvent, value);
            ClickEventSubscribed = true;
            GridToClick.Cursor = Cursors.Hand;
        }
        remove
        { 
            GridToClick.RemoveHandler(ClickEvent, value);
            ClickEventSubscribed = false;
        }
    }

    private bool ClickEventSubscribed  = false;

    public HintWhenEmpty()
    {
        InitializeComponent();
        if(ClickEventSubscribed)
            GridToClick.Cursor = Cursors.Hand;

    }
    #endregion

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Hidden, unlike Collapsed, keeps the indicator's layout space even when no progress is
        // shown.
        WaitProgressCtrl.Visibility = this.WaitProgress ? Visibility.Visible : Visibility.Hidden;
    }
}
