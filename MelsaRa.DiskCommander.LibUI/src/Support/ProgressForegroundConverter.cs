/*
 * Picks the foreground brush of a small progress bar from its fill percentage by comparing it with
 * the user's critical and warning thresholds, looking brushes up in the main window's resources.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

using MelsaRa.DiskCommander.LibEngine.Configuration;

namespace MelsaRa.DiskCommander.LibUI.Support;

public class ProgressForegroundConverter : IValueConverter
{
    #region Implemented Interfaces

    #region IValueConverter

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values that are not IConvertible count as 0 and get the OK brush.
        Double percent = (value is IConvertible ? ((IConvertible)value).ToDouble(CultureInfo.InvariantCulture) : 0);

        SolidColorBrush brush = (SolidColorBrush)Application.Current.MainWindow.FindResource("SmallProgressBarOKForegroundBrush");

        // Critical is checked first, so with warning 80 and critical 90, a value of 95 gets
        // critical and 85 gets warning.
        if (percent >= SharedConfig.UserSettings.FillLevelForCriticalInPercent)
        {
            brush = (SolidColorBrush)Application.Current.MainWindow.FindResource("SmallProgressBarCriticalForegroundBrush");
        }
        else if (percent >= SharedConfig.UserSettings.FillLevelForWarningInPercent)
        {
            brush = (SolidColorBrush)Application.Current.MainWindow.FindResource("SmallProgressBarWarningForegroundBrush");
        }

        return brush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    #endregion

    #endregion
}
