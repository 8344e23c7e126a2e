/*
 * Two one-way WPF value converters that turn a bound FileCategory into display text or a brush by
 * delegating to CategoryConverter. Each public Convert casts the bound value with "as" and wraps
 * it in a one-element array for a second Convert overload, which catches any exception, traces it
 * and returns UnsetValue so the binding falls back to its default. Converting back is refused: it
 * traces an error and returns UnsetValue or null.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Diagnostics;
using MelsaRa.DiskCommander.LibEngine.DataStructures;

namespace MelsaRa.DiskCommander.WinApp.UI
{
    [ValueConversion(typeof(FileCategory.CategoryType), typeof(String))]
    public class CategoryTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // A value that is not a FileCategory becomes a null element; CategoryText then fails
            // on it, and the catch below turns that into UnsetValue.
            return Convert(new[] { value as FileCategory }, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            Trace.TraceError("CategoryTextConverter: does not support TwoWay or OneWayToSource bindings.");
            return DependencyProperty.UnsetValue;
        }

        public object Convert(FileCategory[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            try {
                // Only the first element is used and cloud wording is never applied here.
                return CategoryConverter.CategoryText(values[0], false);
            } catch (Exception exception) {
                Trace.TraceError($"CategoryTextConverter({parameter}): {exception.Message}");
                return DependencyProperty.UnsetValue;
            }
        }

        public object[]? ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
            Trace.TraceError("CategoryTextConverter: does not support TwoWay or OneWayToSource bindings.");
            return null;
        }
    }

    [ValueConversion(typeof(FileCategory.CategoryType), typeof(System.Windows.Media.Brush))]
    public class CategoryColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return Convert(new[] { value as FileCategory }, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            Trace.TraceError("CategoryColorConverter: does not support TwoWay or OneWayToSource bindings.");
            return DependencyProperty.UnsetValue;
        }

        public object Convert(FileCategory[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            try {
                // A missing brush resource comes back as null, which reaches the binding as null
                // rather than UnsetValue.
                return CategoryConverter.CategoryBrush(values[0]);
            } catch (Exception exception) {
                Trace.TraceError($"CategoryColorConverter({parameter}): {exception.Message}");
                return DependencyProperty.UnsetValue;
            }
        }

        public object[]? ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
            Trace.TraceError("CategoryColorConverter: does not support TwoWay or OneWayToSource bindings.");
            return null;
        }
    }
}
