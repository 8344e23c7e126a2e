/*
 * Turns a FileCategory into display values for the WPF UI: a localized label, a brush or colour
 * taken from the application's resource dictionary, and System.Drawing colours for the used-space
 * chart. CategoryText and CategoryBrush each switch on the category type, and CategoryColor reuses
 * CategoryBrush. The chart colour properties borrow the same category brushes and convert them
 * with the ToDrawingColor extensions, so a change to a category brush in XAML also recolours the
 * chart.
 */
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Helpers;
using MelsaRa.DiskStat.WinApp.Properties;
using System;
using System.Windows;
using System.Windows.Media;

namespace MelsaRa.DiskStat.WinApp.UI
{
    /// <summary>
    /// Converter for FileCategory to easier display values
    /// </summary>
    public static class CategoryConverter
    {
        /// <summary>
        /// Builds the localized category label and, for cloud items, wraps it in the cloud
        /// template.
        /// </summary>
        public static string CategoryText(FileCategory fileCategory, bool isCloud)
        {
            string category;
            switch (fileCategory.Category)
            {
                case FileCategory.CategoryType.Application: category = Resources.Category_Application; break;
                case FileCategory.CategoryType.Document: category = Resources.Category_Document; break;
                case FileCategory.CategoryType.File: category = Resources.Category_File; break;
                case FileCategory.CategoryType.Music: category = Resources.Category_Music; break;
                case FileCategory.CategoryType.Picture: category = Resources.Category_Picture; break;
                case FileCategory.CategoryType.Photo: category = Resources.Category_Photo; break;
                case FileCategory.CategoryType.PhotoRaw: category = Resources.Category_PhotoRaw; break;
                case FileCategory.CategoryType.StoreApp: category = Resources.Category_StoreApp; break;
                case FileCategory.CategoryType.System: category = Resources.Category_System; break;
                case FileCategory.CategoryType.Video: category = Resources.Category_Video; break;
                case FileCategory.CategoryType.None: category = Resources.Category_None; break;
                case FileCategory.CategoryType.Custom:
                // Custom and any enum value not listed above share this branch: a non-empty custom
                // Name wins, and a null or empty Name falls back to the generic Custom label.
                default: category = !string.IsNullOrEmpty(fileCategory.Name) ? fileCategory.Name : Resources.Category_Custom; break;
            }

            // Category_CloudTemplate is a composite format string whose {0} receives the plain
            // label, so a Music item in the cloud gets the music label inside that template.
            if (isCloud)
            {
                category = string.Format(Resources.Category_CloudTemplate, category);
            }

            return category;
        }

        /// <summary>
        /// Looks up the brush by a fixed resource key. The `as` cast gives null when the key is
        /// missing or the resource is not a Brush, so callers can receive null.
        /// </summary>
        public static Brush CategoryBrush(FileCategory fileCategory)
        {
            Brush drawingBrush;
            switch (fileCategory.Category)
            {
                case FileCategory.CategoryType.Application: drawingBrush = Application.Current.Resources["CategoryApplicationBrush"] as Brush; break;
                case FileCategory.CategoryType.Document: drawingBrush = Application.Current.Resources["CategoryDocumentBrush"] as Brush; break;
                case FileCategory.CategoryType.File: drawingBrush = Application.Current.Resources["CategoryFileBrush"] as Brush; break;
                case FileCategory.CategoryType.Music: drawingBrush = Application.Current.Resources["CategoryMusicBrush"] as Brush; break;
                // Picture, Photo and PhotoRaw deliberately share one brush, so the three
                // categories look alike in the UI.
                case FileCategory.CategoryType.Picture: drawingBrush = Application.Current.Resources["CategoryPhotoBrush"] as Brush; break;
                case FileCategory.CategoryType.Photo: drawingBrush = Application.Current.Resources["CategoryPhotoBrush"] as Brush; break;
                case FileCategory.CategoryType.PhotoRaw: drawingBrush = Application.Current.Resources["CategoryPhotoBrush"] as Brush; break;
                case FileCategory.CategoryType.StoreApp: drawingBrush = Application.Current.Resources["CategoryStoreAppBrush"] as Brush; break;
                case FileCategory.CategoryType.System: drawingBrush = Application.Current.Resources["CategorySystemBrush"] as Brush; break;
                case FileCategory.CategoryType.Video: drawingBrush = Application.Current.Resources["CategoryVideoBrush"] as Brush; break;
                case FileCategory.CategoryType.None: drawingBrush = Application.Current.Resources["CategoryNoneBrush"] as Brush; break;
                case FileCategory.CategoryType.Custom:
                // Custom and unknown types use the None brush, so they have no colour of their
                // own.
                default: drawingBrush = Application.Current.Resources["CategoryNoneBrush"] as Brush; break;
            }

            return drawingBrush;
        }

        /// <summary>
        /// Each chart colour reads its brush on every get, so a swapped resource dictionary takes
        /// effect on the next read. Each brush must be a SolidColorBrush, or the conversion below
        /// throws.
        /// </summary>
        public static System.Drawing.Color UsedSpaceChart_HorizontalLine
        {
            get => Application.Current.Resources["CategorySystemBrush"].ToDrawingColor();
        }

        public static System.Drawing.Color UsedSpaceChart_FillColorUsed
        {
            get => Application.Current.Resources["CategoryFileBrush"].ToDrawingColor();
        }

        public static System.Drawing.Color UsedSpaceChart_FillColorExtrapolated
        {
            get => Application.Current.Resources["CategoryNoneBrush"].ToDrawingColor();
        }

        public static System.Drawing.Color UsedSpaceChart_AnnotationBackground
        {
            get => Application.Current.Resources["CategoryStoreAppBrush"].ToDrawingColor();
        }
        public static System.Drawing.Color UsedSpaceChart_AnnotationBackground_Warning
        {
            get => Application.Current.Resources["CategoryVideoBrush"].ToDrawingColor();
        }

        /// <summary>
        /// Copies the alpha, red, green and blue channels one for one, so a fully opaque WPF colour
        /// with A=255 stays opaque as a GDI+ colour.
        /// </summary>
        public static System.Drawing.Color ToDrawingColor(this System.Windows.Media.Color mcolor)
        {
            return System.Drawing.Color.FromArgb(mcolor.A, mcolor.R, mcolor.G, mcolor.B);
        }

        /// <summary>
        /// Because this extends object, it is offered on any value in scope. It casts straight to
        /// SolidColorBrush, so any other resource type throws InvalidCastException.
        /// </summary>
        public static System.Drawing.Color ToDrawingColor(this object resource)
            => ToDrawingColor(((SolidColorBrush)resource).Color);

        /// <summary>
        /// Returns null when the category's brush is missing or is not a solid colour, such as a
        /// gradient or drawing brush, because the soft cast below yields null.
        /// </summary>
        public static System.Windows.Media.Color? CategoryColor(FileCategory fileCategory)
        {
            var brush = CategoryBrush(fileCategory) as SolidColorBrush;
            return brush?.Color;
        }
    }
}
