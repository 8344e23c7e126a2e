/*
 * Converts a statistics group type to a Color by reusing the category brush keys, so group charts
 * match category colors. Any failure, a missing application or a non-solid brush gives gray.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Diagnostics;
using System.Windows.Markup;
using System.Globalization;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;

namespace MelsaRa.DiskCommander.WinApp.UI
{
    [ValueConversion(typeof(FileTypeGroupStats.GroupType), typeof(System.Windows.Media.Color))]
    public class GroupColorConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object parameter, CultureInfo culture) {
            // A null binding value is left to the binding's fallback rather than shown as gray.
            if (value == null)
                return DependencyProperty.UnsetValue;

            try {
                // A value that is not a GroupType makes this cast throw; the catch traces it and
                // the method returns gray.
                string resourceKey = GetResourceKey((FileTypeGroupStats.GroupType)value);
                if (Application.Current?.Resources[resourceKey] is SolidColorBrush brush) {
                    return brush.Color;
                }
            } catch (Exception ex) {
                Trace.TraceError($"GroupColorConverter: {ex.Message}");
            }
            return Colors.Gray;
        }

        /// <summary>
        /// Public and static so the same mapping can be used outside bindings; UserData reuses the
        /// File brush, and WastedSpace plus any unlisted group use the None brush.
        /// </summary>
        public static string GetResourceKey(FileTypeGroupStats.GroupType groupType) {
            if (groupType == FileTypeGroupStats.GroupType.Images) return "CategoryPhotoBrush";
            if (groupType == FileTypeGroupStats.GroupType.Videos) return "CategoryVideoBrush";
            if (groupType == FileTypeGroupStats.GroupType.Audio) return "CategoryMusicBrush";
            if (groupType == FileTypeGroupStats.GroupType.Documents) return "CategoryDocumentBrush";
            if (groupType == FileTypeGroupStats.GroupType.Apps) return "CategoryApplicationBrush";
            if (groupType == FileTypeGroupStats.GroupType.System) return "CategorySystemBrush";
            if ( groupType == FileTypeGroupStats.GroupType.UserData) return "CategoryFileBrush";
            if (groupType == FileTypeGroupStats.GroupType.WastedSpace) return "CategoryNoneBrush";

            return "CategoryNoneBrush";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
