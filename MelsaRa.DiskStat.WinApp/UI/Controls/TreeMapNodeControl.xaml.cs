/*
 * Draws a recursive tree map of a folder's contents. Update colors the node by depth, fills in the
 * name and size labels and then rebuilds its Grid. Each child large enough gets its own star-sized
 * row or column, holding a new instance of this control one level deeper with the opposite
 * orientation, and Update is called on it straight away, so one call builds the whole subtree down
 * to MaxDepth. Children too small to show are added to "other" totals that are passed on to
 * AddContainer. Render-size changes hide the name area on tiny nodes, and mouse handlers open the
 * item on double-click or show a context menu on right-click.
 */
using System.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskStat.WinApp.Main;
using static MelsaRa.DiskStat.WinApp.Main.Content;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for TreeMapNodeControl.xaml
    /// </summary>
    public partial class TreeMapNodeControl : UserControl
    {
        /// <summary>
        /// When true, children are placed side by side as columns, otherwise stacked as rows; each
        /// child gets the opposite value, so the layout direction alternates at every depth.
        /// </summary>
        public static readonly DependencyProperty IsVerticalProperty =
            DependencyProperty.Register(nameof(IsVertical), typeof(bool), typeof(TreeMapNodeControl));

        public bool IsVertical
        {
            get => (bool)GetValue(IsVerticalProperty);
            set => SetValue(IsVerticalProperty, value);
        }

        /// <summary>
        /// Depth below the root node: Level % 3 picks the color set, and Update stops adding
        /// children once it reaches MaxDepth.
        /// </summary>
        public static readonly DependencyProperty LevelProperty =
            DependencyProperty.Register(nameof(Level), typeof(int), typeof(TreeMapNodeControl));

        public int Level
        {
            get => (int)GetValue(LevelProperty);
            set => SetValue(LevelProperty, value);
        }

        /// <summary>
        /// Count and total size of the small children folded into a summary entry; AddContainer
        /// sets them on the controls it creates, and Clear sets them back to zero.
        /// </summary>
        public long RemainingElements { get; set; }
        public long RemainingSize { get; set; }

        public TreeMapNodeControl()
        {
            InitializeComponent();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            // Either dimension below its configured minimum is enough to collapse the label, so
            // long thin cells lose it too.
            FileNameGrid.Visibility = IsSmall(sizeInfo.NewSize) ? Visibility.Collapsed : Visibility.Visible;
            base.OnRenderSizeChanged(sizeInfo);
        }

        private bool IsSmall(Size newSize)
        {
            return newSize.Width < SharedConfig.UserSettings.TreeMapSettings.MinSizeForShowingWidth ||
                   newSize.Height < SharedConfig.UserSettings.TreeMapSettings.MinSizeForShowingHeight;
        }

        /// <summary>
        /// Colors and labels are set before the early returns, so unanalyzed folders and nodes at
        /// the depth limit still show their name and size.
        /// </summary>
        public void Update(FileObject? fileObject)
        {
            // Levels 0, 3, 6… share one set of keys, e.g. Level 4 gives "TreeMapLevel1Brush";
            // SetResourceReference keeps following the resource if it changes later, unlike a
            // one-time assignment.
            string resourceName = $"TreeMapLevel{(Level % 3)}Brush";
            if (Application.Current?.MainWindow?.TryFindResource(resourceName) is SolidColorBrush)
            {
                Border.SetResourceReference(Border.BackgroundProperty, resourceName);
            }
            else
            {
                Border.SetResourceReference(Border.BackgroundProperty, "TreeMapBackgroundBrush");
            }

            var resourceName2 = $"TreeMapLevel{(Level % 3)}TextBrush";
            if(Application.Current?.MainWindow?.TryFindResource(resourceName2) is SolidColorBrush)
            {
                SizeTextBlock.SetResourceReference(TextBlock.ForegroundProperty, resourceName2);
                ElementsTextBlock.SetResourceReference(TextBlock.ForegroundProperty, resourceName2);
                // The name text sits inside FileNameControl and is found by name; if it is not
                // found, only the size and count texts are recolored.
                if (FileNameControl.FindName("TextBlock") is TextBlock fileNameTextBlock)
                {
                    fileNameTextBlock.SetResourceReference(TextBlock.ForegroundProperty, resourceName2);
                }
            }
            else
            {
                // With no text brush resource, black or white text is worked out from the
                // background color's luminance.
                Color backgroundColor = GetColorForLevel(Level);
                var textBrush = new SolidColorBrush(GetContrastingTextColor(backgroundColor));

                SizeTextBlock.Foreground = textBrush;
                ElementsTextBlock.Foreground = textBrush;
                if (FileNameControl.FindName("TextBlock") is TextBlock fileNameTextBlock)
                {
                    fileNameTextBlock.Foreground = textBrush;
                }
            }

            FileNameControl.FileName = fileObject.Name ?? string.Empty;
            SizeTextBlock.Text = Converter.ConvertBytes(fileObject.SizeOnDisk, 2, true);

            // This return comes before the grid is cleared, so any children placed by an earlier
            // Update stay where they are.
            if (!fileObject.IsFolderAnalyzed)
            {
                return;
            }
            
            if (Level >= SharedConfig.UserSettings.TreeMapSettings.MaxDepth)
            {
                return;
            }

            // Rows, columns and children are all removed so that repeated Update calls rebuild the
            // layout from scratch.
            Container.Children.Clear();
            Container.RowDefinitions.Clear();
            Container.ColumnDefinitions.Clear();

            long size = fileObject.SizeOnDisk;

            // Guards the division that computes each child's ratio below.
            if (size <= 0)
            {
                return;
            }

            int count = 0;
            double otherSpace = 0;
            long otherSize = 0;
            long otherElements = 0;

            if (fileObject.Children != null)
            {
                // Largest first, so index 0 holds the biggest child, and count numbers only the
                // children that are actually placed.
                foreach (FileObject child in fileObject.Children.OrderByDescending(p => p.SizeOnDisk))
                {
                    // Zero-size children are dropped completely and are not counted in the "other"
                    // totals.
                    if (child.SizeOnDisk == 0)
                    {
                        continue;
                    }

                    // Share of the parent on a 0–1 scale, e.g. 250 MB of 1000 MB gives 0.25, and
                    // the settings thresholds are compared on the same scale.
                    double ratio = (double)child.SizeOnDisk / size;

                    if (ratio <= SharedConfig.UserSettings.TreeMapSettings.IgnoreBelowPercentage)
                    {
                        // E.g. three children of 0.01 each add up to otherSpace 0.03,
                        // otherElements 3.
                        otherSpace += ratio;
                        otherSize += child.SizeOnDisk;
                        otherElements++;
                        continue;
                    }

                    AddContainer(child, ratio, size, count);
                    count++;
                }
            }

            if (otherSpace >= SharedConfig.UserSettings.TreeMapSettings.SummarizedContainerAbovePercentage)
            {
                // The summary goes in at the next index after the last placed child, with no
                // FileObject and the accumulated totals.
                AddContainer(null, otherSpace, size, count, otherElements, otherSize);
            }
        }

        /// <summary>
        /// Resets layout, labels and remaining counters; the color resources set by Update are left
        /// in place.
        /// </summary>
        public void Clear()
        {
            Container.Children.Clear();
            Container.RowDefinitions.Clear();
            Container.ColumnDefinitions.Clear();
            FileNameControl.FileName = string.Empty;
            SizeTextBlock.Text = string.Empty;
            RemainingElements = 0;
            RemainingSize = 0;
        }

        /// <summary>
        /// Returns at once for a null child. A star size splits the grid in proportion, e.g. ratios
        /// 0.5 and 0.25 share the space 2:1.
        /// </summary>
        private void AddContainer(FileObject? child, double ratio, long totalSize, int count,
            long remainingElements = 0, long remainingSize = 0)
        {
            if (child == null)
            {
                return;
            }

            var gr = new GridLength(ratio, GridUnitType.Star);

            if (IsVertical)
            {
                Container.ColumnDefinitions.Add(new ColumnDefinition { Width = gr });
            }
            else
            {
                Container.RowDefinitions.Add(new RowDefinition { Height = gr });
            }

            // DataContext carries the FileObject that the mouse handlers read back.
            var child2 = new TreeMapNodeControl
            {
                DataContext = child,
                RemainingElements = remainingElements,
                RemainingSize = remainingSize,
                Level = Level + 1,
                IsVertical = !IsVertical
            };

            Container.Children.Add(child2);
            // The index matches the definition just added above.
            if (IsVertical)
            {
                Grid.SetColumn(child2, count);
            }
            else
            {
                Grid.SetRow(child2, count);
            }

            // Recursion: the child builds its own children before this call returns.
            child2.Update(child);
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only double-clicks act; Handled stops the click from being handled again by
            // enclosing nodes' borders along the bubbling route.
            if (e.ClickCount > 1)
            {
                using (new WaitCursor())
                {
                    MainWindow? instance = MainWindow.Instance;
                    instance?.DiskStatContent.OpenFileOrFolderInList(DataContext as FileObject, SelectedFolderSourceType.DataGrid);
                }

                e.Handled=true;
            }
        }
        private void Border_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The direct cast leaves null when there is no DataContext, which ends the handler.
            FileObject fileObject = (FileObject)DataContext;
            if (fileObject == null)
            {
                return;
            }

            if (MainWindow.Instance == null)
            {
                return;
            }

            // The tree map's selection is moved to this item only when something is already
            // selected.
            if (MainWindow.Instance?.DiskStatContent.TreeMapControl.SelectedItem != null)
            {
                MainWindow.Instance.DiskStatContent.TreeMapControl.SelectedItem = fileObject;
            }
            
            var c = sender as Border;
            // The menu is built for this one item and then opened at the clicked border.
            var cm = MainWindow.Instance?.DiskStatContent.GetContextMenu(ContextMenuType.TreeMap, new()
            {
                {fileObject}
            });
            if (cm != null)
            {
                cm.PlacementTarget = c;
                cm.IsOpen = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Tries the per-level color, ignoring exceptions from the lookup, then the general
        /// background color, then light gray.
        /// </summary>
        private Color GetColorForLevel(int level)
        {
            var levelIndex = level % 3;
            string resourceKey = $"TreeMapLevel{levelIndex}Color";

            try
            {
                if (Application.Current?.MainWindow?.TryFindResource(resourceKey) is Color color)
                {
                    return color;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            if (Application.Current?.MainWindow?.TryFindResource("TreeMapBackgroundColor") is Color resourceColor)
            {
                return resourceColor;
            }

            return Colors.LightGray; // Fallback if resources aren't found
        }

        private Color GetContrastingTextColor(Color backgroundColor)
        {
            // Calculate luminance using relative luminance formula (sRGB)
            double r = GetColorComponentLuminance(backgroundColor.R);
            double g = GetColorComponentLuminance(backgroundColor.G);
            double b = GetColorComponentLuminance(backgroundColor.B);

            // Weights for red, green and blue; e.g. mid gray 128 linearizes to about 0.216, which
            // is above 0.179 and so gets black text, while black (0) gets white.
            double luminance = 0.2126 * r + 0.7152 * g + 0.0722 * b;

            // Use white text for dark backgrounds, black text for light backgrounds
            return luminance > 0.179 ? Colors.Black : Colors.White;
        }

        private double GetColorComponentLuminance(byte component)
        {
            double normalized = component / 255.0;
            // Converts an sRGB channel to linear light: a straight segment below 0.03928 and a
            // 2.4-power curve above it.
            return normalized <= 0.03928
                ? normalized / 12.92
                : Math.Pow((normalized + 0.055) / 1.055, 2.4);
        }
    }
}
