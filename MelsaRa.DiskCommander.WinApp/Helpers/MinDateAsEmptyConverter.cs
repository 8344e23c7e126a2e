using System;
using System.Globalization;
using System.Windows.Data;

namespace MelsaRa.DiskCommander.WinApp.Helpers;

/// <summary>A date as short date and time; an unset date (the minimum) as empty text.</summary>
internal sealed class MinDateAsEmptyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is DateTime date && date > DateTime.MinValue ? date.ToString("g", culture) : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
