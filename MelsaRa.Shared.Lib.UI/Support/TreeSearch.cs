using System.Windows;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Searches the visual tree.</summary>
public static class TreeSearch
{
    /// <summary>The nearest element of the type at or above the element (visual parents, logical for content elements); null when there is none.</summary>
    public static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match)
            {
                return match;
            }

            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }
}
