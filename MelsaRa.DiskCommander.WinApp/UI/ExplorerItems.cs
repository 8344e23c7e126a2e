/*
 * Converters for explorer item rows: the category icon's brush, its tooltip text and whether it
 * shows at all, plus a multi-value converter that picks a foreground brush from four file state
 * flags. Each Convert catches exceptions, traces them and returns a neutral result, UnsetValue or
 * Collapsed, so a bad binding never breaks rendering. All of them refuse reverse conversion by
 * throwing NotSupportedException.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Diagnostics;
using MelsaRa.DiskCommander.LibEngine.DataStructures;

namespace MelsaRa.DiskCommander.WinApp.UI
{
    [ValueConversion(typeof(FileCategory), typeof(Brush))]
    public class CategoryIconBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            try {
                // Null or any other type yields UnsetValue, so the binding uses its fallback or
                // the property default.
                if (value is not FileCategory fileCategory) {
                    return DependencyProperty.UnsetValue;
                }

                return CategoryConverter.CategoryBrush(fileCategory);
            } catch (Exception exception) {
                Trace.TraceError($"CategoryIconBrushConverter: {exception.Message}");
                return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException("CategoryIconBrushConverter does not support TwoWay bindings.");
        }
    }

    [ValueConversion(typeof(FileCategory), typeof(string))]
    public class CategoryIconTooltipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            try {
                if (value is not FileCategory fileCategory) {
                    return DependencyProperty.UnsetValue;
                }

                // Tooltips always use the plain category text, without the cloud wording.
                return CategoryConverter.CategoryText(fileCategory, false);
            } catch (Exception exception) {
                Trace.TraceError($"CategoryIconTooltipConverter: {exception.Message}");
                return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException("CategoryIconTooltipConverter does not support TwoWay bindings.");
        }
    }

    [ValueConversion(typeof(FileCategory), typeof(Visibility))]
    public class CategoryIconVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            try {
                // Unlike the other converters, the fallback here is Collapsed, so an unknown value
                // hides the icon instead of leaving the property at its default.
                if (value is not FileCategory fileCategory) {
                    return Visibility.Collapsed;
                }

                // Plain files and uncategorized items get no icon; every other type, custom ones
                // included, shows one, e.g. Music gives Visible.
                if (fileCategory.Category is FileCategory.CategoryType.File or FileCategory.CategoryType.None) {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            } catch (Exception exception) {
                Trace.TraceError($"CategoryIconVisibilityConverter: {exception.Message}");
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException("CategoryIconVisibilityConverter does not support TwoWay bindings.");
        }
    }

    /// <summary>
    /// Expects four bound values in this order: accessible, access denied, compressed, encrypted.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Brush))]
    public class FileItemForegroundConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            try {
                // With fewer than four values the flags cannot be read by position, so the default
                // foreground is kept.
                if (values == null || values.Length < 4) {
                    return DependencyProperty.UnsetValue;
                }

                // Anything that is not a bool, such as a binding that has not resolved yet, counts
                // as false.
                bool isAccessible = values[0] is bool b0 && b0;
                bool isAccessDenied = values[1] is bool b1 && b1;
                bool isCompressed = values[2] is bool b2 && b2;
                bool isEncrypted = values[3] is bool b3 && b3;

                // The checks run in priority order, so an item that is both encrypted and
                // compressed gets the encrypted brush, and access denied beats both.
                if (isAccessDenied) {
                    return Application.Current.Resources["InaccessibleObjectBrush"] as Brush;
                }

                if (isEncrypted) {
                    return Application.Current.Resources["EncrytpedObjectBrush"] as Brush;
                }

                if (isCompressed) {
                    return Application.Current.Resources["CompressedObjectBrush"] as Brush;
                }

                // An accessible item with no other flag is drawn gray; with no flag set at all the
                // default foreground is kept.
                if (isAccessible) {
                    return Brushes.Gray;
                }

                return DependencyProperty.UnsetValue;
            } catch (Exception exception) {
                Trace.TraceError($"FileItemForegroundConverter: {exception.Message}");
                return DependencyProperty.UnsetValue;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException("FileItemForegroundConverter does not support TwoWay bindings.");
        }
    }
}
