using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Support.Help;

/// <summary>
/// The help page of an element: set <c>HelpID</c> on a view or control, and F1 in it opens that
/// page (see <see cref="HelpProviderBase.ShowOnlineHelpWnd"/>).
/// </summary>
public static class HelpProvider
{
    public static readonly DependencyProperty HelpIDProperty =
        DependencyProperty.RegisterAttached("HelpID", typeof(int), typeof(HelpProvider),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.Inherits));

    public static int GetHelpID(DependencyObject element) => (int)element.GetValue(HelpIDProperty);

    public static void SetHelpID(DependencyObject element, int value) => element.SetValue(HelpIDProperty, value);
}
