/*
 * Shows how a place's size splits by file category as a headline, a proportional storage bar and a
 * clickable legend. Update stores the place and works out how far the bar should reach. Show then
 * merges the category stats into a dictionary of reusable legend entries, drops keys that are no
 * longer reported, sorts the rest by size and pushes them into both bar and legend. ShowEmpty
 * clears everything and shows a placeholder instead. Bar and legend share the same Entry objects
 * as keys, so hovering either one highlights the other and clicking either starts a category
 * search.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.DiskCommander.WinApp.Main;
using MelsaRa.DiskCommander.WinApp.UI.Charts.Core;
using MelsaRa.Shared.Lib.UI.Converter;
using Resources = MelsaRa.DiskCommander.WinApp.Properties.Resources;

namespace MelsaRa.DiskCommander.WinApp.UI.Charts
{
    public sealed class CategoryStorageControl : UserControl
    {
        private readonly TextBlock _headline;
        /// <summary>
        /// Bold total size, followed by a muted qualifier in _headlineText ("of N" while scanning,
        /// otherwise a file count).
        /// </summary>
        private readonly Run _headlineValue;
        private readonly Run _headlineText;
        /// <summary>
        /// Segments are keyed by Entry objects, which is how clicks and hovers on the bar map back
        /// to legend entries.
        /// </summary>
        private readonly StorageBar _bar;
        private readonly WrapPanel _legend;

        // The volume's unread space – one legend entry, added below whenever the capacity
        // exceeds what we have categorized so far.
        private readonly Border _unreadEntry;
        private readonly TextBlock _unreadAmount;

        private readonly TextBlock _emptyText;

        // Entries are kept per category between updates – only added, updated and removed,
        // never rebuilt.
        private readonly Dictionary<(LibEngine.DataStructures.FileCategory Category, bool IsCloud), Entry> _entries = new();

        /// <summary>
        /// Last place passed to Update, possibly null; the theme callback redraws from it.
        /// </summary>
        private FileObject _place;

        public CategoryStorageControl()
        {
            StackPanel content = new()
            {
                Margin = new Thickness(14, 10, 14, 10)
            };

            _headlineValue = new Run { FontWeight = FontWeights.SemiBold };
            _headlineValue.SetResourceReference(TextElement.FontSizeProperty, "ContentHeadlineFontSize");
            _headlineValue.SetResourceReference(TextElement.ForegroundProperty, "TextPrimaryBrush");

            Run separator = new() { Text = "  " };
            separator.SetResourceReference(TextElement.FontSizeProperty, "ContentTextFontSize");

            _headlineText = new Run();
            _headlineText.SetResourceReference(TextElement.FontSizeProperty, "ContentTextFontSize");
            _headlineText.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");

            _headline = new TextBlock
            {
                Inlines = { _headlineValue, separator, _headlineText },
                Margin = new Thickness(0, 0, 0, 10)
            };
            content.Children.Add(_headline);

            _bar = new StorageBar(14)
            {
                Margin = new Thickness(0, 0, 0, 12)
            };
            // A key that is not an Entry becomes null: ShowFilesOf then does nothing, and
            // HighlightLegend resets every entry not under the mouse.
            _bar.SegmentClicked += (_, key) => ShowFilesOf(key as Entry);
            _bar.SegmentHovered += (_, key) => HighlightLegend(key as Entry);
            content.Children.Add(_bar);

            _legend = new WrapPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(_legend);

            (_unreadEntry, var unreadDot, var unreadName, _unreadAmount) = BuildLegendItem();
            unreadDot.SetResourceReference(Shape.FillProperty, "SurfacePressedBrush");
            unreadDot.SetResourceReference(Shape.StrokeProperty, "DividerStrongBrush");
            unreadDot.StrokeThickness = 1;
            unreadName.Text = global::MelsaRa.DiskCommander.WinApp.Properties.Resources.CategoryUsage_NotRead;
            unreadName.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            // A null cursor also disables the hover background, because BuildLegendItem's
            // MouseEnter handler checks for it.
            _unreadEntry.Cursor = null;

            _emptyText = new TextBlock
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 0, 0, 4)
            };
            _emptyText.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
            _emptyText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            content.Children.Add(_emptyText);

            Content = content;

            // Fills come from ChartTheme.Fill as computed brushes rather than resource references,
            // so they are recomputed by running Update again when the scheme is toggled.
            MainWindow.AddToggleResourceShemeCallback(() => Update(_place));
        }

        public void Update(FileObject place)
        {
            _place = place;

            // While a volume is being scanned, the bar is stretched to the volume's used
            // space so the part not read yet stays visible. Everywhere else only what has
            // been read is shown.
            long knownBelow = place is { IsVolume: true, IsScanRunningOrScheduled: true }
                ? FileObject.GetUsedSpaceSize(place)
                : 0;

            Show(place?.FileCategoryStats, knownBelow);
        }

        internal void Show(IReadOnlyList<FileCategoryStats> stats, long fillToward)
        {
            // An unscanned place and a place without a single categorized file both show the
            // same placeholder.
            if (stats == null || stats.Count == 0)
            {
                ShowEmpty();
                return;
            }

            // Guards against duplicate (category, cloud) keys in one stats list: only the first
            // one is counted, so the totals never double up.
            HashSet<(LibEngine.DataStructures.FileCategory, bool)> seen = new();
            long total = 0, totalCount = 0;

            foreach (FileCategoryStats stat in stats)
            {
                LibEngine.DataStructures.FileCategory category = stat.Category;

                // Stats with no category or no chart color are skipped entirely and do not add to
                // the total.
                if (category == null)
                    continue;

                System.Windows.Media.Color? color = CategoryConverter.CategoryColor(category);

                if (!color.HasValue)
                    continue;

                (LibEngine.DataStructures.FileCategory, bool) key = (category, stat.IsCloud);

                if (!seen.Add(key))
                    continue;

                if (!_entries.TryGetValue(key, out Entry entry))
                {
                    entry = AddEntry(category, stat.IsCloud);
                    _entries[key] = entry;
                }

                // Negative sizes are clamped to 0, which keeps the total and the percentages
                // non-negative.
                entry.Bytes = long.Max(0, stat.SizeOnDisk);
                entry.Count = stat.Count;
                entry.Fill = ChartTheme.Fill(color.Value, stat.IsCloud);

                total += entry.Bytes;
                totalCount += entry.Count;
            }

            // ToList snapshots the stale keys first, because removing from a Dictionary while
            // enumerating its Keys would throw.
            foreach ((LibEngine.DataStructures.FileCategory, bool) key in _entries.Keys.Where(key => !seen.Contains(key)).ToList())
                _entries.Remove(key);

            // Zero-byte entries stay in _entries, so they are reused if they grow again, but they
            // are left out of the bar and legend.
            List<Entry> shown = _entries.Values
                .Where(entry => entry.Bytes > 0)
                .OrderByDescending(entry => entry.Bytes)
                .ToList();

            // Every remaining entry has zero bytes, so there is nothing to draw.
            if (shown.Count == 0)
            {
                ShowEmpty();
                return;
            }

            // The bar spans the larger of the categorized total and the requested fill.
            long fillWidth = long.Max(total, fillToward);
            CultureInfo culture = CultureInfo.CurrentCulture;

            foreach (Entry entry in shown)
            {
                entry.Dot.Fill = entry.Fill;
                entry.Name.Text = CategoryConverter.CategoryText(entry.Category, entry.IsCloud);
                entry.Amount.Text = Converter.ConvertBytes(entry.Bytes) ?? string.Empty;
                // The percentage is relative to the categorized total, not the bar width: 10 GB of
                // 40 GB shows 25.0%. Here total is above 0, because shown is non-empty and every
                // shown entry has Bytes > 0.
                entry.Root.ToolTip = string.Format(culture, global::MelsaRa.DiskCommander.WinApp.Properties.Resources.CategoryUsage_ToolTip, entry.Name.Text, entry.Amount.Text, entry.Count.ToString("N0", culture), (entry.Bytes / (double)total).ToString("P1", culture));
            }

            // Each segment reuses the legend entry's tooltip string as its own hover text.
            _bar.SetSegments(shown.Select(entry => new StorageBar.Segment(entry, entry.Bytes, entry.Fill, entry.Root.ToolTip as string)).ToList(), fillWidth);

            List<UIElement> legend = shown.Select(entry => (UIElement)entry.Root).ToList();

            // When the bar reaches beyond the categorized total, the rest is space not read
            // yet – it gets its own legend entry.
            bool readWhatsLeft = fillToward > total;

            if (readWhatsLeft)
            {
                _unreadAmount.Text = Converter.ConvertBytes(fillToward - total) ?? string.Empty;
                legend.Add(_unreadEntry);
            }

            // The legend is rebuilt only when its items or their order change.
            if (!((UIElementCollection)_legend.Children).Cast<UIElement>().SequenceEqual(legend))
            {
                _legend.Children.Clear();
                foreach (UIElement item in legend)
                    _legend.Children.Add(item);
            }

            _headlineValue.Text = Converter.ConvertBytes(total) ?? string.Empty;
            // While unread space remains, the headline reads as the categorized amount out of the
            // bar's full size; otherwise it shows the file count.
            _headlineText.Text = readWhatsLeft
                ? string.Format(culture, global::MelsaRa.DiskCommander.WinApp.Properties.Resources.CategoryUsage_ReadOf, Converter.ConvertBytes(fillToward))
                : string.Format(culture, global::MelsaRa.DiskCommander.WinApp.Properties.Resources.CategoryUsage_InFiles, totalCount.ToString("N0", culture));

            _emptyText.Visibility = Visibility.Collapsed;
            _headline.Visibility = Visibility.Visible;
            _bar.Visibility = Visibility.Visible;
            _legend.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clearing _entries throws away all legend items, so the next successful Show builds fresh
        /// ones through AddEntry.
        /// </summary>
        private void ShowEmpty()
        {
            _entries.Clear();
            _legend.Children.Clear();
            // The bar is emptied as well as hidden, so stale segments cannot flash back when it is
            // shown again.
            _bar.SetSegments([], 0);

            _headlineValue.Text = string.Empty;
            _headlineText.Text = string.Empty;
            _emptyText.Text = global::MelsaRa.DiskCommander.WinApp.Properties.Resources.FileCategories_NotYetAvailable_Title;

            _emptyText.Visibility = Visibility.Visible;
            _headline.Visibility = Visibility.Collapsed;
            _bar.Visibility = Visibility.Collapsed;
            _legend.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Creates a legend item for one category/cloud key and ties it to the bar through the
        /// Entry it returns.
        /// </summary>
        private Entry AddEntry(LibEngine.DataStructures.FileCategory category, bool isCloud)
        {
            (Border root, Ellipse dot, TextBlock name, TextBlock amount) = BuildLegendItem();

            Entry entry = new() { Category = category, IsCloud = isCloud, Root = root, Dot = dot, Name = name, Amount = amount };

            root.MouseEnter += (_, _) => _bar.Highlight(entry);
            root.MouseLeave += (_, _) => _bar.Highlight(null);
            // Handled stops the click from bubbling further up the visual tree after the search
            // has been opened.
            root.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowFilesOf(entry); };

            return entry;
        }

        private static (Border Root, Ellipse Dot, TextBlock Name, TextBlock Amount) BuildLegendItem()
        {
            Ellipse dot = new()
            {
                Width = 10,
                Height = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 1, 7, 0)
            };

            TextBlock name = new() { VerticalAlignment = VerticalAlignment.Center };
            name.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");

            TextBlock amount = new()
            {
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            amount.SetResourceReference(TextBlock.FontSizeProperty, "ContentTextFontSize");
            amount.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            StackPanel panel = new() { Orientation = Orientation.Horizontal };
            panel.Children.Add(dot);
            panel.Children.Add(name);
            panel.Children.Add(amount);

            // A transparent background so the whole entry reacts to the pointer, not just the
            // text within it – hovering is what points at a kind's segment in the bar.
            Border root = new()
            {
                Child = panel,
                Padding = new Thickness(6, 3, 8, 3),
                Margin = new Thickness(-6, 0, 18, 4),
                CornerRadius = new CornerRadius(4),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand
            };

            root.MouseEnter += (_, _) =>
            {
                // Only items with a hand cursor highlight on hover, which excludes the
                // unread-space entry.
                if (root.Cursor != null)
                    root.SetResourceReference(Border.BackgroundProperty, "ToolbarButtonHotBackgroundBrush");
            };

            root.MouseLeave += (_, _) => root.Background = Brushes.Transparent;

            return (root, dot, name, amount);
        }

        /// <summary>
        /// Mirrors a bar hover into the legend. An entry already under the mouse keeps its own
        /// hover background instead of being reset.
        /// </summary>
        private void HighlightLegend(Entry hovered)
        {
            foreach (Entry entry in _entries.Values)
            {
                if (ReferenceEquals(entry, hovered))
                    entry.Root.SetResourceReference(Border.BackgroundProperty, "ToolbarButtonHotBackgroundBrush");
                else if (!entry.Root.IsMouseOver)
                    entry.Root.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Turns the entry's category into a search query and opens the search view. A key
        /// containing a space is quoted, e.g. a b becomes category:"a b".
        /// </summary>
        private static void ShowFilesOf(Entry entry)
        {
            if (entry == null)
                return;

            string key = LibEngine.Search.SearchCategoryFilter.KeyOf(entry.Category);
            string query = "category:" + (key.Contains(' ') ? "\"" + key + "\"" : key);

            // Does nothing when no main window instance exists.
            MainWindow.Instance?.DiskCommanderContent.ShowSearch(query, false);
        }

        /// <summary>
        /// Per-category state shared by the legend and the bar. Bytes and Count are overwritten on
        /// every Show, and Fill is kept for the next redraw.
        /// </summary>
        private sealed class Entry
        {
            public required LibEngine.DataStructures.FileCategory Category { get; init; }
            public required bool IsCloud { get; init; }
            public required Border Root { get; init; }
            public required Ellipse Dot { get; init; }
            public required TextBlock Name { get; init; }
            public required TextBlock Amount { get; init; }
            public long Bytes { get; set; }
            public long Count { get; set; }
            public Brush Fill { get; set; } = Brushes.Transparent;
        }
    }
}
