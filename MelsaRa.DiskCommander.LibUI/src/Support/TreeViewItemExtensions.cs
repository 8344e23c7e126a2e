/*
 * Indents tree view items by nesting depth: the converter multiplies Length by the depth GetDepth
 * finds walking up the visual tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MelsaRa.DiskCommander.LibUI.Support;

public class LeftMarginMultiplierConverter : IValueConverter
{
    #region Public Properties

    /// <summary>
    /// Left margin added per nesting level.
    /// </summary>
    public double Length { get; set; }

    #endregion

    #region Implemented Interfaces

    #region IValueConverter

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var item = value as TreeViewItem;

        if (item == null)
            return new Thickness(0);

        // With Length 19 and an item two levels down, the left margin is 38.
        return new Thickness(this.Length * item.GetDepth(), 0, 0, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    #endregion

    #endregion
}

public static class TreeViewItemExtensions
{
    #region Public Methods and Operators

    public static int GetDepth(this TreeViewItem item)
    {
        TreeViewItem? parent;
        // The body returns on its first pass, so depth comes from recursion, each ancestor item
        // adding one.
        while ((parent = GetParent(item)) != null)
        {
            return GetDepth(parent) + 1;
        }

        return 0;
    }

    #endregion

    #region Methods

    private static TreeViewItem? GetParent(TreeViewItem item)
    {
        var parent = VisualTreeHelper.GetParent(item);

        // Stops at the nearest TreeViewItem or TreeView; reaching the TreeView or the top gives
        // null, ending the count.
        while (parent != null && !(parent is TreeViewItem || parent is TreeView))
        {
            parent = VisualTreeHelper.GetParent(parent);
        }

        return parent as TreeViewItem;
    }

    #endregion
}
