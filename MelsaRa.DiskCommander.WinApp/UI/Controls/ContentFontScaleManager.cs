using System;
using System.Collections.Generic;
using System.Windows;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Properties;
using WC = System.Windows.Controls;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    /// <summary>
    /// The content view's type sizes, published as application resources the view's own styles
    /// bind to.
    /// </summary>
    public static class ContentFontScaleManager
    {
        /// <summary>
        /// The keys the XAML styles look up with DynamicResource. Renaming one breaks the binding
        /// without any error.
        /// </summary>
        public const string TextFontSizeKey = "ContentTextFontSize";
        public const string SmallTextFontSizeKey = "ContentSmallTextFontSize";
        public const string HeadlineFontSizeKey = "ContentHeadlineFontSize";
        public const string CaptionFontSizeKey = "ContentCaptionFontSize";
        public const string GlyphFontSizeKey = "ContentGlyphFontSize";
        public const string LineHeightKey = "ContentLineHeight";
        public const string RowMinHeightKey = "ContentRowMinHeight";
        public const string HeaderMinHeightKey = "ContentHeaderMinHeight";
        public const string CellContentMarginKey = "ContentCellContentMargin";
        public const string HeaderPaddingKey = "ContentHeaderPadding";

        /// <summary>
        /// The Fluent theme's minimum data grid row height, set to the scaled row height.
        /// </summary>
        private const string FluentRowMinHeightKey = "FluentDataGridMinRowHeight";

        /// <summary>The toolbar's caption size; it follows the content text size.</summary>
        public const string ToolbarCaptionFontSizeKey = "ToolbarCaptionFontSize";

        /// <summary>
        /// The merged dictionary holding the column widths that are scaled along with the text.
        /// </summary>
        private const string ColumnSizesDictionary = "DataGridColumnSizes.xaml";

        /// <summary>The content view's text size at the Regular scale.</summary>
        private const double RegularTextFontSize = 14.0;

        /// <summary>The column widths the dictionary had as started up, captured once before the first scaling.</summary>
        private static Dictionary<string, object> _defaultColumnWidths;

        /// <summary>
        /// The sizes for each scale. Any unknown value falls back to Regular, whose text size of 14
        /// is the base for the column widths.
        /// </summary>
        private static Metrics MetricsFor(ContentFontScale scale)
        {
            switch (scale)
            {
                case ContentFontScale.Small:
                    return new Metrics(
                        text: 12.0, smallText: 11.0, caption: 9.0, glyph: RegularTextFontSize, headline: RegularTextFontSize,
                        lineHeight: 17.0, rowHeight: 22.0, headerHeight: 26.0,
                        cellMargin: new Thickness(4, 0, 4, 0), headerPadding: new Thickness(4, 0, 6, 0));
                case ContentFontScale.Large:
                    return new Metrics(
                        text: 16.0, smallText: RegularTextFontSize, caption: 12.0, glyph: 18.0, headline: 19.0,
                        lineHeight: 23.0, rowHeight: 30.0, headerHeight: 34.0,
                        cellMargin: new Thickness(8, 0, 8, 0), headerPadding: new Thickness(8, 0, 10, 0));
                default:
                    return new Metrics(
                        text: RegularTextFontSize, smallText: 12.0, caption: 10.0, glyph: 16.0, headline: 16.0,
                        lineHeight: 20.0, rowHeight: 26.0, headerHeight: 30.0,
                        cellMargin: new Thickness(6, 0, 6, 0), headerPadding: new Thickness(6, 0, 8, 0));
            }
        }

        public static ContentFontScale Current { get; private set; } = ContentFontScale.Regular;

        /// <summary>
        /// Gives an element the content line height, stacked by block line height, so text in one
        /// row shares the scaled line height.
        /// </summary>
        public static void ShareBaseline(FrameworkElement element)
        {
            // A resource reference, so the line height follows later calls to Apply.
            element.SetResourceReference(WC.TextBlock.LineHeightProperty, LineHeightKey);
            element.SetValue(WC.TextBlock.LineStackingStrategyProperty, LineStackingStrategy.BlockLineHeight);
        }

        /// <summary>
        /// Brings the views' type sizes in line with the scale the user asked for, as the
        /// application starts.
        /// </summary>
        public static void ApplyFromSettings()
        {
            // A missing or unreadable setting falls back to Regular. It isn't written back, since
            // persist is false.
            if (!Enum.TryParse(SharedConfig.UserSettings.ContentFontScale, out ContentFontScale scale))
            {
                scale = ContentFontScale.Regular;
            }
            Apply(scale, persist: false);
        }

        /// <summary>
        /// Publishes the scale: its sizes into the application resources the content views
        /// bind to, and, when asked, into the setting, so the user's choice is what starts up next time.
        /// </summary>
        public static void Apply(ContentFontScale scale, bool persist = true)
        {
            // Current and the setting are updated even when there is no application to publish to.
            Current = scale;
            if (persist)
            {
                SharedConfig.UserSettings.ContentFontScale = scale.ToString();
            }

            var resources = Application.Current?.Resources;
            if (resources == null)
            {
                return; // No host to write to.
            }

            var metrics = MetricsFor(scale);
            resources[TextFontSizeKey] = metrics.Text;
            resources[SmallTextFontSizeKey] = metrics.SmallText;
            resources[CaptionFontSizeKey] = metrics.Caption;
            resources[GlyphFontSizeKey] = metrics.Glyph;
            resources[HeadlineFontSizeKey] = metrics.Headline;
            resources[LineHeightKey] = metrics.LineHeight;
            resources[RowMinHeightKey] = metrics.RowHeight;
            resources[HeaderMinHeightKey] = metrics.HeaderHeight;
            resources[CellContentMarginKey] = metrics.CellMargin;
            resources[HeaderPaddingKey] = metrics.HeaderPadding;
            // The theme's own row minimum gets the same height, so it can't keep rows taller than
            // the scale.
            resources[FluentRowMinHeightKey] = metrics.RowHeight;

            // The toolbar's caption scales with the content text.
            resources[ToolbarCaptionFontSizeKey] = metrics.Text;

            // Widths scale with the text size. For example, Large gives 16 / 14 ≈ 1.143, so a
            // column width of 140 becomes 160.
            ApplyColumnWidths(resources, metrics.Text / RegularTextFontSize);
        }

        /// <summary>
        /// Scales the absolute column widths of the column sizes dictionary, always from the
        /// widths it had as started up.
        /// </summary>
        private static void ApplyColumnWidths(ResourceDictionary resources, double factor)
        {
            // The base widths are captured only on the first scaling away from Regular. Until
            // then, the dictionary still holds them and Regular needs nothing.
            if (factor == 1.0 && _defaultColumnWidths == null)
            {
                return; // Nothing has been scaled yet, so Regular needs no change.
            }

            // Capturing once means repeated scaling always starts from the start-up widths, never
            // from widths already scaled, so rounding and factors don't build up.
            if (_defaultColumnWidths == null)
            {
                _defaultColumnWidths = CaptureColumnWidths(resources);
            }
            foreach (var width in _defaultColumnWidths)
            {
                switch (width.Value)
                {
                    case WC.DataGridLength length:
                        // Rounded to whole pixels. The new length is absolute, matching the
                        // captured one.
                        resources[width.Key] = new WC.DataGridLength(Math.Round(length.Value * factor));
                        break;
                    case double value:
                        resources[width.Key] = Math.Round(value * factor);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the absolute widths and plain numbers out of the column sizes dictionary;
        /// non-absolute widths are left alone.
        /// </summary>
        private static Dictionary<string, object> CaptureColumnWidths(ResourceDictionary resources)
        {
            // Returns an empty map when the dictionary isn't merged in, so scaling then does
            // nothing.
            var widths = new Dictionary<string, object>();
            var dictionary = FindDictionary(resources, ColumnSizesDictionary);
            if (dictionary == null)
            {
                return widths;
            }

            foreach (object key in dictionary.Keys)
            {
                if (!(key is string name))
                {
                    continue;
                }

                switch (dictionary[key])
                {
                    // Star and auto widths aren't captured, so they are never scaled.
                    case WC.DataGridLength length when length.IsAbsolute:
                        widths[name] = length;
                        break;
                    case double value:
                        widths[name] = value;
                        break;
                }
            }
            return widths;
        }

        /// <summary>Finds the dictionary merged from the file of the name, at any depth — first match.</summary>
        private static ResourceDictionary FindDictionary(ResourceDictionary root, string sourceFileName)
        {
            foreach (ResourceDictionary dictionary in root.MergedDictionaries)
            {
                // Matched by the end of the source path, ignoring case, so relative and pack URIs
                // both match.
                if (dictionary.Source?.OriginalString.EndsWith(sourceFileName, StringComparison.OrdinalIgnoreCase) == true)
                {
                    return dictionary;
                }

                // Merged dictionaries can nest.
                var nested = FindDictionary(dictionary, sourceFileName);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }

        private readonly struct Metrics
        {
            public Metrics(double text, double smallText, double caption, double glyph, double headline,
                           double lineHeight, double rowHeight, double headerHeight,
                           Thickness cellMargin, Thickness headerPadding)
            {
                Text = text;
                SmallText = smallText;
                Caption = caption;
                Glyph = glyph;
                Headline = headline;
                LineHeight = lineHeight;
                RowHeight = rowHeight;
                HeaderHeight = headerHeight;
                CellMargin = cellMargin;
                HeaderPadding = headerPadding;
            }

            public double Text { get; }
            public double SmallText { get; }
            public double Caption { get; }
            public double Glyph { get; }
            public double Headline { get; }
            public double LineHeight { get; }
            public double RowHeight { get; }
            public double HeaderHeight { get; }
            public Thickness CellMargin { get; }
            public Thickness HeaderPadding { get; }
        }
    }
}
