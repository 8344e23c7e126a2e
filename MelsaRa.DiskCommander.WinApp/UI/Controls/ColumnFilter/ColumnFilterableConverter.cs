using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls.ColumnFilter;

/// <summary>
/// Shows the small filter (funnel) affordance on a header only for columns
/// that can be filtered.
/// </summary>
public sealed class ColumnFilterableConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-string value maps to None, so such a header never shows the filter button.
        ColumnFilterKind kind = ColumnFilterState.GetKind(value as string);
        return kind != ColumnFilterKind.None ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The converter only feeds a one-way visibility binding; converting back is not supported.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
