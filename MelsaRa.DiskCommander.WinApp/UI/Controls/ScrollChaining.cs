/*
 * An attached boolean that, when true on an element, intercepts its PreviewMouseWheel and
 * re-raises the wheel movement as a new MouseWheel event on the element's visual parent. This lets
 * an outer container scroll instead of the inner one.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    /// <summary>
    /// Forwards vertical mouse-wheel events to the parent element.
    /// </summary>
    public static class ScrollChaining
    {
        public static readonly DependencyProperty ForwardMouseWheelProperty = DependencyProperty.RegisterAttached(
            "ForwardMouseWheel", typeof(bool), typeof(ScrollChaining),
            new PropertyMetadata(false, OnForwardMouseWheelChanged));

        public static bool GetForwardMouseWheel(DependencyObject element)
        {
            return (bool) element.GetValue(ForwardMouseWheelProperty);
        }

        public static void SetForwardMouseWheel(DependencyObject element, bool value)
        {
            element.SetValue(ForwardMouseWheelProperty, value);
        }

        private static void OnForwardMouseWheelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement uiElement)
            {
                // Removing the handler before adding keeps repeated true values from attaching it
                // twice; removing a handler that was never added has no effect.
                uiElement.PreviewMouseWheel -= Element_PreviewMouseWheel;

                if ((bool) e.NewValue)
                {
                    uiElement.PreviewMouseWheel += Element_PreviewMouseWheel;
                }
            }
        }

        private static void Element_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (e.Handled) return;
            if (sender is not DependencyObject sourceControl) return;
            
            var parent = VisualTreeHelper.GetParent(sourceControl) as UIElement;
            if (parent == null) return;

            // Marking the original handled keeps the element itself from scrolling, since the
            // paired bubbling MouseWheel arrives already handled.
            e.Handled = true;
            
            // A fresh args object carries the same device, timestamp and delta, because the
            // original has already been routed; Source stays the original sender.
            var args = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender
            };
            
            parent.RaiseEvent(args);
        }
    }
}
