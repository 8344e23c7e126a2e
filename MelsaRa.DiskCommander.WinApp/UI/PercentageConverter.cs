/*
 * Markup-extension converter that multiplies the bound number by the ConverterParameter, both
 * parsed with the invariant culture, e.g. value 200 and parameter "0.5" give 100.0.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Globalization;

namespace MelsaRa.DiskCommander.WinApp.UI
{
    public class PercentageConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Created on first use in XAML and shared by every later use.
        /// </summary>
        private static PercentageConverter? _instance;

        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            
            // Either input missing yields null instead of a number.
            if (value == null || parameter == null) {
                return null;
            }
            return System.Convert.ToDouble(value, CultureInfo.InvariantCulture) * System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            return _instance ?? (_instance = new PercentageConverter());
        }
    }
}
