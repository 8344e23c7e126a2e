/*
 * WPF binding converters that turn file categories, file-type groups and file attribute flags into
 * display text, brushes, colors and visibility. The category text and brush converters delegate to
 * CategoryConverter, while the group and foreground converters look up brushes by key in the
 * application's resources. All conversions are one-way. Most converters trace failures and return
 * DependencyProperty.UnsetValue or a fixed fallback instead of letting the exception reach the
 * binding engine.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Logic.Statistics;

namespace MelsaRa.DiskStat.WinApp.UI
{
    /// <summary>
    /// Shows a FileCategory as text through CategoryConverter.CategoryText, called with false as
    /// its second argument.
    /// </summary>
    [ValueConversion(typeof(FileCategory.CategoryType), typeof(String))]
    public class CategoryTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a FileCategory becomes a null array element; if CategoryText
            // throws on it, the overload below catches the exception.
            return Convert(new[] { value as FileCategory }, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Reverse conversion is refused with a trace, and UnsetValue tells the binding that no
            // value was produced.
            Trace.TraceError("CategoryTextConverter: does not support TwoWay or OneWayToSource bindings.");
            return DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// Array overload, not a member of IValueConverter. Only the first element is read, so an
        /// empty array raises IndexOutOfRangeException, which is caught and yields UnsetValue.
        /// </summary>
        public object Convert(FileCategory[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                return CategoryConverter.CategoryText(values[0], false);
            }
            catch (Exception ex)
            {
                // The ConverterParameter is logged so one failing binding can be told apart from
                // others that use this converter.
                Trace.TraceError("CategoryTextConverter({0}): {1}", parameter, ex.Message);
                return DependencyProperty.UnsetValue;
            }
        }

        /// <summary>
        /// Multi-binding shaped reverse overload; it is not an interface member here, and it only
        /// traces and returns null.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            Trace.TraceError("CategoryTextConverter: does not support TwoWay or OneWayToSource bindings.");
            return null;
        }

    }

    /// <summary>
    /// Same shape as CategoryTextConverter, but it yields the brush from
    /// CategoryConverter.CategoryBrush instead of text.
    /// </summary>
    [ValueConversion(typeof(FileCategory.CategoryType), typeof(Brush))]
    public class CategoryColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(new[] { value as FileCategory }, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Trace.TraceError("CategoryColorConverter: does not support TwoWay or OneWayToSource bindings.");
            return DependencyProperty.UnsetValue;
        }

        public object Convert(FileCategory[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                return CategoryConverter.CategoryBrush(values[0]);
            }
            catch (Exception ex)
            {
                Trace.TraceError("CategoryColorConverter({0}): {1}", parameter, ex.Message);
                return DependencyProperty.UnsetValue;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            Trace.TraceError("CategoryColorConverter: does not support TwoWay or OneWayToSource bindings.");
            return null;
        }
    }

    /// <summary>
    /// Scales a numeric bound value by the numeric ConverterParameter. For example, value 200 with
    /// parameter "0.5" gives 200 * 0.5 = 100.0. As a MarkupExtension, it can be written inline in
    /// XAML without a resource entry.
    /// </summary>
    public class PercentageConverter : MarkupExtension, IValueConverter
    {
        private static PercentageConverter _instance;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // If either side is missing, the result is null rather than a number.
            if (value == null || parameter == null)
            {
                return null;
            }
            else
            {
                // InvariantCulture makes string parameters parse with a dot decimal separator
                // whatever the UI culture is. A non-numeric string throws FormatException, and
                // nothing here catches it.
                return System.Convert.ToDouble(value, CultureInfo.InvariantCulture) * System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Lazily creates one shared instance and hands the same object to every XAML use.
            return _instance ?? (_instance = new PercentageConverter());
        }
    }

    /// <summary>
    /// Maps a GroupType to a Color, not a brush, by reading the Color of the matching
    /// SolidColorBrush in the application's resources.
    /// </summary>
    [ValueConversion(typeof(FileTypeGroupStats.GroupType), typeof(System.Windows.Media.Color))]
    public class GroupColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return DependencyProperty.UnsetValue;
            }

            try
            {
                // A value that cannot be unboxed as GroupType throws InvalidCastException here; it
                // is caught below and the method returns Gray.
                string resourceKey = GetResourceKey((FileTypeGroupStats.GroupType)value);
                // Application.Current is null outside a running WPF application. A missing key or
                // a brush that is not a SolidColorBrush also fails this pattern. All of these
                // cases fall through to Gray.
                if (Application.Current?.Resources[resourceKey] is System.Windows.Media.SolidColorBrush brush)
                {
                    return brush.Color;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("GroupColorConverter: {0}", ex.Message);
            }

            return System.Windows.Media.Colors.Gray;
        }

        /// <summary>
        /// Public and static, so it can be used without a converter instance. For example, Audio
        /// gives "CategoryMusicBrush". WastedSpace and any unlisted value both give
        /// "CategoryNoneBrush".
        /// </summary>
        public static string GetResourceKey(FileTypeGroupStats.GroupType groupType)
        {
            return groupType switch
            {
                FileTypeGroupStats.GroupType.Images => "CategoryPhotoBrush",
                FileTypeGroupStats.GroupType.Videos => "CategoryVideoBrush",
                FileTypeGroupStats.GroupType.Audio => "CategoryMusicBrush",
                FileTypeGroupStats.GroupType.Documents => "CategoryDocumentBrush",
                FileTypeGroupStats.GroupType.Apps => "CategoryApplicationBrush",
                FileTypeGroupStats.GroupType.System => "CategorySystemBrush",
                FileTypeGroupStats.GroupType.UserData => "CategoryFileBrush",
                FileTypeGroupStats.GroupType.WastedSpace => "CategoryNoneBrush",
                _ => "CategoryNoneBrush",
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    [ValueConversion(typeof(FileCategory), typeof(Brush))]
    public class CategoryIconBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Unlike CategoryColorConverter, a value that is not a FileCategory returns
                // UnsetValue before CategoryBrush is called.
                if (value is not FileCategory fileCategory)
                {
                    return DependencyProperty.UnsetValue;
                }

                return CategoryConverter.CategoryBrush(fileCategory);
            }
            catch (Exception ex)
            {
                Trace.TraceError("CategoryIconBrushConverter: {0}", ex.Message);
                return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("CategoryIconBrushConverter does not support TwoWay bindings.");
        }
    }

    [ValueConversion(typeof(FileCategory), typeof(string))]
    public class CategoryIconTooltipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // A value that is not a FileCategory gives UnsetValue, so the binding uses its
                // FallbackValue or the property default instead of tooltip text.
                if (value is not FileCategory fileCategory)
                {
                    return DependencyProperty.UnsetValue;
                }

                return CategoryConverter.CategoryText(fileCategory, false);
            }
            catch (Exception ex)
            {
                Trace.TraceError("CategoryIconTooltipConverter: {0}", ex.Message);
                return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("CategoryIconTooltipConverter does not support TwoWay bindings.");
        }
    }

    [ValueConversion(typeof(FileCategory), typeof(Visibility))]
    public class CategoryIconVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Anything that is not a FileCategory, including null, hides the icon rather than
                // leaving it visible.
                if (value is not FileCategory fileCategory)
                {
                    return Visibility.Collapsed;
                }

                // None never shows an icon
                if (fileCategory.Category == FileCategory.CategoryType.None)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Errors collapse the icon as well.
                Trace.TraceError("CategoryIconVisibilityConverter: {0}", ex.Message);
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("CategoryIconVisibilityConverter does not support TwoWay bindings.");
        }
    }

    [ValueConversion(typeof(bool), typeof(Brush))]
    public class FileItemForegroundConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // With fewer than four bound values, the result is UnsetValue and the element
                // keeps its default foreground.
                if (values == null || values.Length < 4)
                {
                    return DependencyProperty.UnsetValue;
                }

                // Entries that are not bool, such as UnsetValue while a binding is still
                // resolving, count as false. A non-bool can-access value therefore shows the item
                // as inaccessible.
                bool isFolder = values[0] is bool v0 && v0;
                bool canAccess = values[1] is bool v1 && v1;
                bool isCompressed = values[2] is bool v2 && v2;
                bool isEncrypted = values[3] is bool v3 && v3;

                // Checks run by priority: inaccessible, then encrypted, then compressed, then
                // folder. For example, an accessible compressed folder gets CompressedObjectBrush,
                // not gray. A missing resource key gives null through the as cast.
                if (!canAccess)
                {
                    return Application.Current.Resources["InaccessibleObjectBrush"] as Brush;
                }
                if (isEncrypted)
                {
                    return Application.Current.Resources["EncrytpedObjectBrush"] as Brush;
                }
                if (isCompressed)
                {
                    return Application.Current.Resources["CompressedObjectBrush"] as Brush;
                }
                if (isFolder)
                {
                    return Brushes.Gray;
                }

                // Ordinary accessible files get UnsetValue and keep the foreground they would
                // otherwise have.
                return DependencyProperty.UnsetValue;
            }
            catch (Exception ex)
            {
                Trace.TraceError("FileItemForegroundConverter: {0}", ex.Message);
                return DependencyProperty.UnsetValue;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("FileItemForegroundConverter does not support TwoWay bindings.");
        }
    }
}
