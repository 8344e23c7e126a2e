using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

/// <summary>
/// A <see cref="DataGridTemplateColumn"/> that stamps the grid's cell text style onto the
/// elements it generates.
/// A column can be marked <see cref="IsSecondary"/>; <see cref="IsSecondaryConverter"/>
/// reads that flag from a column.
/// </summary>
public class ListColumn : DataGridTemplateColumn
{
    public static readonly DependencyProperty IsSecondaryProperty =
        DependencyProperty.RegisterAttached("IsSecondary", typeof(bool), typeof(ListColumn),
            new PropertyMetadata(false));

    /// <summary>
    /// A single shared stateless instance, usable from XAML bindings.
    /// </summary>
    public static readonly IValueConverter IsSecondaryConverter = new IsSecondaryValueConverter();

    public bool IsSecondary
    {
        get => (bool)GetValue(IsSecondaryProperty);
        set => SetValue(IsSecondaryProperty, value);
    }

    /// <summary>
    /// Attached form, so the flag can be read from any DependencyObject, not only a ListColumn.
    /// </summary>
    public static bool GetIsSecondary(DependencyObject column) => (bool)column.GetValue(IsSecondaryProperty);

    public static void SetIsSecondary(DependencyObject column, bool value) => column.SetValue(IsSecondaryProperty, value);

    protected override System.Windows.FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        => WithCellTextStyle(base.GenerateElement(cell, dataItem), cell);

    protected override System.Windows.FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        => WithCellTextStyle(base.GenerateEditingElement(cell, dataItem), cell);

    /// <summary>
    /// Resource key of the <c>TextBlock</c> style that is looked up from the cell and set as the
    /// implicit <c>TextBlock</c> style on each generated element.
    /// </summary>
    public const string CellTextStyleKey = "DataGridCellTextBlock";

    /// <summary>
    /// The style is looked up from the cell so it comes from the grid's resources. If no Style is
    /// found or the element is null, the element is returned unchanged. The style becomes the
    /// implicit TextBlock style, so it reaches only TextBlocks without an explicit Style.
    /// </summary>
    private static FrameworkElement WithCellTextStyle(FrameworkElement element, DataGridCell cell)
    {
        if (element is not null && cell.TryFindResource(CellTextStyleKey) is Style style)
            element.Resources[typeof(TextBlock)] = style;
        return element;
    }

    private sealed class IsSecondaryValueConverter : IValueConverter
    {
        /// <summary>
        /// Values that are not DependencyObjects, null included, convert to false.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is DependencyObject column && GetIsSecondary(column);

        /// <summary>
        /// One-way only; a two-way binding throws here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
