/*
 * A one-way multi-binding converter: the first bound value is the total and the optional second
 * value is the cloud part. Both are turned into longs by ToLong. The difference is clamped at zero
 * and formatted as a count when the parameter is "count" in any letter case, otherwise as bytes.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup
{
    /// <summary>
    /// Computes the purely local portion of a cloud folder's files as
    /// <c>max(0, total - cloud)</c> – either as a size (ConvertBytes) or a count
    /// (PrettyNumberConverter), depending on the converter parameter.
    /// </summary>
    public sealed class LocalValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing total gives an empty string rather than a formatted zero.
            if (values == null || values.Length < 1 || values[0] == null)
            {
                return string.Empty;
            }

            var total = ToLong(values[0]);
            // Without a second value the cloud part is zero; a cloud part larger than the total,
            // such as 15 of 10, gives 0.
            var cloud = values.Length > 1 ? ToLong(values[1]) : 0L;
            var local = Math.Max(0L, total - cloud);

            return string.Equals(parameter as string, "count", StringComparison.OrdinalIgnoreCase)
                ? Converter.PrettyNumberConverter(local)
                : Converter.ConvertBytes(local, 2, false);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Longs and ints are used directly; any other value is parsed from its ToString in the
        /// invariant culture, and a value that cannot be parsed counts as 0.
        /// </summary>
        private static long ToLong(object v)
        {
            switch (v)
            {
                case null:
                    return 0L;
                case long l:
                    return l;
                case int i:
                    return i;
                default:
                    return long.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
                        ? parsed : 0L;
            }
        }
    }
}
