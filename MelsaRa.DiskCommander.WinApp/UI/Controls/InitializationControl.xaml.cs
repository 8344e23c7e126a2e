/*
 * Shows a panel with a title, text, status, icon and busy flag, bound from its own properties
 * because it is its own DataContext. A click on its button raises the bubbling AddClick routed
 * event, but only while the count of handlers added through the AddClick accessor is above zero.
 * Show and Hide switch between Visible and Collapsed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// Interaktionslogik für InitializationControl.xaml
/// </summary>
/// <remarks>See https://visualstudiomagazine.com/Articles/2020/01/27/WPF-Custom-Control.aspx</remarks>
public partial class InitializationControl : UserControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(InitializationControl), new PropertyMetadata());
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(InitializationControl), new PropertyMetadata());
    public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(string), typeof(InitializationControl), new PropertyMetadata());
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(string), typeof(InitializationControl), new PropertyMetadata());
    public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(InitializationControl), new PropertyMetadata(false));
    /// <summary>
    /// Bubble routing sends the event from this control up through its ancestors, so a container
    /// can handle it.
    /// </summary>
    public static readonly RoutedEvent AddClickEvent = EventManager.RegisterRoutedEvent("AddClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(InitializationControl));

    /// <summary>
    /// True while a handler added through the AddClick accessor remains, counted by addclick_count.
    /// </summary>
    private bool addclick_subscribed => addclick_count > 0;

    /// <summary>
    /// Goes up on each add through the accessor and down on each remove, but never below zero.
    /// Handlers attached by calling AddHandler directly are not counted.
    /// </summary>
    private int addclick_count = 0;

    public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public string Status { get => (string)GetValue(StatusProperty); set => SetValue(StatusProperty, value); }
    public string Icon { get => (string)GetValue(IconProperty); set => SetValue(IconProperty, value); }

        
    public event RoutedEventHandler AddClick
    {
        add
        {
            // Forwards to the routed-event system and keeps the count in step with the accessor
            // calls.
            AddHandler(AddClickEvent, value);
            addclick_count++;
        }
        remove
        {
            RemoveHandler(AddClickEvent, value);
            if (addclick_count > 0)
                addclick_count--;
        }
    }

    private void RaiseAddClickEvent()
    {
        RaiseEvent(new RoutedEventArgs(AddClickEvent));
    }

    public InitializationControl()
    {
        InitializeComponent();

        DataContext = this;

        // The hand cursor is chosen once, from the count at construction time.
        if (addclick_subscribed)
            GridToClick.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Raises the event without checking the count, unlike Button_Click.
    /// </summary>
    protected void OnAddClick()
    {
        RaiseAddClickEvent();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // With no counted handlers, a click does nothing.
        if (addclick_subscribed)
            RaiseAddClickEvent();

    }

    public void Show()
    {
        Visibility = Visibility.Visible;
    }


    public void Hide()
    {
        // Collapsed frees the layout space, unlike Hidden.
        Visibility = Visibility.Collapsed;
    }


}
