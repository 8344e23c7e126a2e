using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// Recolors the plain <see cref="TextBlock"/> cells of a list-header row in the selected
/// list-item's style (dark text over a light selection tone), for rows that draw the
/// dark-accent background of the file/folder lists. Inheritable, so it can sit on a row
/// container and reach every cell.
/// </summary>
public static class SelectedRowText
{
    /// <summary>
    /// Inherits, so setting it on a row container reaches every descendant cell unless one
    /// overrides it.
    /// </summary>
    public static readonly DependencyProperty UseHighlightTextProperty =
        DependencyProperty.RegisterAttached("UseHighlightText", typeof(bool), typeof(SelectedRowText),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetUseHighlightText(DependencyObject element)
    {
        return (bool)element.GetValue(UseHighlightTextProperty);
    }

    public static void SetUseHighlightText(DependencyObject element, bool value)
    {
        element.SetValue(UseHighlightTextProperty, value);
    }
}
