using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>A button that opens its <see cref="FrameworkElement.ContextMenu"/> below itself; <see cref="DropDownOpening"/> lets the owner update the items first.</summary>
public class DropDownMenuButton : Button
{
    public static readonly RoutedEvent DropDownOpeningEvent =
        EventManager.RegisterRoutedEvent(nameof(DropDownOpening), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DropDownMenuButton));

    public DropDownMenuButton()
    {
        Content ??= "\u22EF";
        SetResourceReference(StyleProperty, "ButtonNoMarginStyle");
    }

    /// <summary>Raised before the menu opens.</summary>
    public event RoutedEventHandler DropDownOpening
    {
        add => AddHandler(DropDownOpeningEvent, value);
        remove => RemoveHandler(DropDownOpeningEvent, value);
    }

    protected override void OnClick()
    {
        base.OnClick();
        if (ContextMenu is not { } menu)
        {
            return;
        }

        RaiseEvent(new RoutedEventArgs(DropDownOpeningEvent, this));
        menu.PlacementTarget = this;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }
}
