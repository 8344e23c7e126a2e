using System.Globalization;
using System.Windows.Data;

namespace MelsaRa.Shared.Lib.UI.Converter;

/// <summary>
/// Binds a byte count (any integer type) to its display text with two decimals, e.g. "1.5 GB".
/// Values that are no number pass through unchanged.
/// </summary>
public class BytesConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value switch
        {
            ulong u => Converter.ConvertBytes(u, 2, true),
            long l => Converter.ConvertBytes(l, 2, true),
            int i => Converter.ConvertBytes(i, 2, true),
            uint ui => Converter.ConvertBytes((ulong)ui, 2, true),
            double d when !double.IsNaN(d) => Converter.ConvertBytes((long)d, 2, true),
            _ => value
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
