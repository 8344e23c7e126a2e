using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>A check box of a settings list that raises one <see cref="CheckBoxChanged"/> event for ticking and unticking.</summary>
public class CheckBoxControl : CheckBox
{
    /// <summary>
    /// The event bubbles, so a parent list can handle all its boxes with one handler.
    /// </summary>
    public static readonly RoutedEvent CheckBoxChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(CheckBoxChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CheckBoxControl));

    public CheckBoxControl()
    {
        Margin = new Thickness(0, 4, 0, 4);
        // A resource reference resolves the style when it becomes available and follows later
        // changes of that resource.
        SetResourceReference(StyleProperty, "SF_CheckBoxStyle");
    }

    /// <summary>Raised when the check state changes.</summary>
    public event RoutedEventHandler CheckBoxChanged
    {
        add => AddHandler(CheckBoxChangedEvent, value);
        remove => RemoveHandler(CheckBoxChangedEvent, value);
    }

    protected override void OnChecked(RoutedEventArgs e)
    {
        base.OnChecked(e);
        RaiseEvent(new RoutedEventArgs(CheckBoxChangedEvent, this));
    }

    protected override void OnUnchecked(RoutedEventArgs e)
    {
        base.OnUnchecked(e);
        RaiseEvent(new RoutedEventArgs(CheckBoxChangedEvent, this));
    }

    /// <summary>
    /// The indeterminate state raises it too, so all three states arrive as the one event, each
    /// after the base class raised its own event.
    /// </summary>
    protected override void OnIndeterminate(RoutedEventArgs e)
    {
        base.OnIndeterminate(e);
        RaiseEvent(new RoutedEventArgs(CheckBoxChangedEvent, this));
    }
}
