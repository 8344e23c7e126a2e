/*
 * Maps a file category to the localized text and the themed brush or color the UI shows for it.
 * Text comes from the resource strings; a category outside the known types falls back to its own
 * name, and the result can be wrapped in a cloud template. Brushes are looked up by key in the
 * current application's resource dictionary on every call, so whatever dictionary is loaded at
 * that moment decides the color. A few static properties turn the same category brushes into
 * System.Drawing colors for older chart code.
 */
using System.Windows;
using System.Windows.Media;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using DrawingColor = System.Drawing.Color;


namespace MelsaRa.DiskCommander.WinApp.UI
{
    public static class CategoryConverter
    {
        /// <summary>
        /// Picks the resource string for each known category type, then optionally wraps it; the
        /// cloud flag changes only the wording, never the chosen category.
        /// </summary>
        public static string CategoryText(FileCategory fileCategory, bool isCloud) {
            string ret;

            switch (fileCategory.Category) {
                case FileCategory.CategoryType.Application:
                    ret = Properties.Resources.Category_Application;
                    break;

                case FileCategory.CategoryType.Document:
                    ret = Properties.Resources.Category_Document;
                    break;

                case FileCategory.CategoryType.File:
                    ret = Properties.Resources.Category_File;
                    break;

                case FileCategory.CategoryType.Music:
                    ret = Properties.Resources.Category_Music;
                    break;

                case FileCategory.CategoryType.Picture:
                    ret = Properties.Resources.Category_Picture;
                    break;

                case FileCategory.CategoryType.Photo:
                    ret = Properties.Resources.Category_Photo;
                    break;
                case FileCategory.CategoryType.PhotoRaw:
                    ret = Properties.Resources.Category_PhotoRaw;
                    break;

                case FileCategory.CategoryType.StoreApp:
                    ret = Properties.Resources.Category_StoreApp;
                    break;

                case FileCategory.CategoryType.System:
                    ret = Properties.Resources.Category_System;
                    break;

                case FileCategory.CategoryType.Video:
                    ret = Properties.Resources.Category_Video;
                    break;

                case FileCategory.CategoryType.None:
                    ret = Properties.Resources.Category_None;
                    break;

                // Any category type without its own case lands here, e.g. a category named
                // "Backups" shows "Backups", while one with a null or empty name shows the generic
                // custom text.
                default:
                    ret = string.IsNullOrEmpty(fileCategory.Name) ? 
                        Properties.Resources.Category_Custom : fileCategory.Name;
                    break;

            }

            // The already chosen text is the single format argument of the cloud template, so the
            // template decides where it appears.
            if (isCloud) {
                ret = string.Format(Properties.Resources.Category_CloudTemplate, ret);
            }

            return ret;
        }

        /// <summary>
        /// Returns null rather than throwing when the key is missing or the resource is not a
        /// Brush, because of the "as" casts.
        /// </summary>
        public static Brush? CategoryBrush(FileCategory fileCategory) {
            Brush? brush;
            switch (fileCategory.Category) {
                case FileCategory.CategoryType.Application:
                    brush = Application.Current.Resources["CategoryApplicationBrush"] as Brush;
                    break;

                case FileCategory.CategoryType.Document:
                    brush = Application.Current.Resources["CategoryDocumentBrush"] as Brush;
                    break;

                case FileCategory.CategoryType.File:
                    brush = Application.Current.Resources["CategoryFileBrush"] as Brush;
                    break;

                case FileCategory.CategoryType.Music:
                    brush = Application.Current.Resources["CategoryMusicBrush"] as Brush;
                    break;

                // Picture, Photo and PhotoRaw have separate texts but share one brush.
                case FileCategory.CategoryType.Picture:
                case FileCategory.CategoryType.Photo:
                case FileCategory.CategoryType.PhotoRaw:
                    brush = Application.Current.Resources["CategoryPhotoBrush"] as Brush;
                    break;

                case FileCategory.CategoryType.StoreApp:
                    brush = Application.Current.Resources["CategoryStoreAppBrush"] as Brush;
                    break;

                case FileCategory.CategoryType.System:
                    brush = Application.Current.Resources["CategorySystemBrush"] as Brush;
                    break;

                case FileCategory.CategoryType.Video:
                    brush = Application.Current.Resources["CategoryVideoBrush"] as Brush;
                    break;

                // None and every unlisted or custom category share the None brush.
                case FileCategory.CategoryType.None:
                default:
                    brush = Application.Current.Resources["CategoryNoneBrush"] as Brush;
                    break;
            }
            return brush;
        }

        #region Support for old Parts/Columns using drawting.color

        /// <summary>
        /// These properties reuse category brush keys for chart colors; each read goes through the
        /// object overload of ToDrawingColor, whose cast throws if the resource is not a
        /// SolidColorBrush.
        /// </summary>
        public static DrawingColor UsedSpaceChart_HorizontalLine => Application.Current.Resources["CategorySystemBrush"].ToDrawingColor();
        public static DrawingColor UsedSpaceChart_FillColorUsed => Application.Current.Resources["CategoryFileBrush"].ToDrawingColor();
        public static DrawingColor UsedSpaceChart_FillColorExtrapolated => Application.Current.Resources["CategoryNoneBrush"].ToDrawingColor();
        public static DrawingColor UsedSpaceChart_AnnotationBackground => Application.Current.Resources["CategoryStoreAppBrush"].ToDrawingColor();
        public static DrawingColor UsedSpaceChart_AnnotationBackground_Warning => Application.Current.Resources["CategoryVideoBrush"].ToDrawingColor();

        /// <summary>
        /// Copies the four channels one to one, e.g. a WPF color with A=255, R=10, G=20, B=30 gives
        /// the same ARGB drawing color.
        /// </summary>
        public static DrawingColor ToDrawingColor(this System.Windows.Media.Color mcolor) {
            return DrawingColor.FromArgb(mcolor.A, mcolor.R, mcolor.G, mcolor.B);
        }
        /// <summary>
        /// Extends every object, so it is only meant for values that really are SolidColorBrush
        /// resources.
        /// </summary>
        public static DrawingColor ToDrawingColor(this object resource) {
            return ToDrawingColor(((SolidColorBrush)resource).Color);
        }
        #endregion Support for old Parts/Columns using drawting.color

        /// <summary>
        /// Yields null when the brush is missing or is not a solid brush, such as a gradient, since
        /// only a solid brush has one color.
        /// </summary>
        public static System.Windows.Media.Color? CategoryColor(FileCategory fileCategory) {
            var brush = CategoryBrush(fileCategory);
            return (brush as SolidColorBrush)?.Color;
        }

    }
}
