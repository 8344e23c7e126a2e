using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace MelsaRa.DiskCommander.WinApp.UI
{
    /// <summary>
    /// Upper-cases a text for caption buttons; the markup extension hands out one shared instance.
    /// </summary>
    public class ToUpper : MarkupExtension, IValueConverter
    {
        private static ToUpper? _instance;

        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value?.ToString()?.ToUpper(culture);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();

        public override object ProvideValue(IServiceProvider serviceProvider) => _instance ??= new ToUpper();
    }
}
