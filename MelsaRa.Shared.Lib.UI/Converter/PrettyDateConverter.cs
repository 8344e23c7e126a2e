using System.Globalization;
using System.Windows.Data;

namespace MelsaRa.Shared.Lib.UI.Converter;

/// <summary>
/// Binds a date to a short, friendly text: "Today, 14:30", "Yesterday, 09:12", otherwise the
/// short date and time. Other values pass through unchanged.
/// </summary>
public class PrettyDateConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value switch
        {
            DateTime date => Format(date, DateTime.Now, culture ?? CultureInfo.CurrentCulture),
            DateTimeOffset offset => Format(offset.LocalDateTime, DateTime.Now, culture ?? CultureInfo.CurrentCulture),
            _ => value
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    internal static string Format(DateTime date, DateTime now, CultureInfo culture)
    {
        if (date.Kind == DateTimeKind.Utc)
        {
            date = date.ToLocalTime();
        }

        string time = date.ToString("t", culture);
        if (date.Date == now.Date)
        {
            return Properties.Resources.Date_Today + ", " + time;
        }

        if (date.Date == now.Date.AddDays(-1))
        {
            return Properties.Resources.Date_Yesterday + ", " + time;
        }

        return date.ToString("d", culture) + " " + time;
    }
}
