using System.Globalization;
using System.Windows.Data;
using System.Diagnostics.CodeAnalysis;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls;

[ValueConversion(typeof(object), typeof(double))]
[SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "WPF IMultiValueConverter.Convert contract is established in SizeShareWidthConverter; ShareOfLargestConverter shares the same shape")]
public class ShareOfLargestConverter : IMultiValueConverter
{
    public object Convert(object[]? values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values == null || values.Length < 2)
        {
            return 0.0;
        }

        // values[2] is an optional bool; when it is true, values[3] is returned as the result.
        if (values.Length >= 4 && values[2] is bool isMax && isMax)
        {
            // When the flag is set, the percentage step is skipped and values[3] is returned after
            // parsing only.
            return SizeShareWidthConverter.ToDouble(values[3]);
        }

        double itemValue = SizeShareWidthConverter.ToDouble(values[0]);
        double maxValue = SizeShareWidthConverter.ToDouble(values[1]);
        if (itemValue <= 0 || maxValue <= 0)
        {
            return 0.0;
        }

        // For example, 30 of 120 gives 25, while 150 of 100 would give 150 and is capped at 100.
        return Math.Min(100, 100 * itemValue / maxValue);
    }

    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "WPF IMultiValueConverter contract")]
    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        System.Diagnostics.Trace.TraceError($"ShareOfLargestConverter: does not support TwoWay or OneWayToSource bindings.");
        return null!;
    }
}
