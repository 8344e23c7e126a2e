/*
 * Lets a toggle control stand for one value: it reads as checked when the bound value equals the
 * parameter.
 */
using System.Globalization;
using System.Windows.Data;

namespace MelsaRa.DiskCommander.LibUI.Support;

public class ComparisonConverter : IValueConverter
{
    #region Implemented Interfaces

    #region IValueConverter

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value?.Equals(parameter);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unchecking or a null value leaves the source as it is; only true writes the parameter
        // back.
        if (value == null || !value.Equals(true))
        {
            return Binding.DoNothing;
        }

        return parameter;
    }

    #endregion

    #endregion
}
