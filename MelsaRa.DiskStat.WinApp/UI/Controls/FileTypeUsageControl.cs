using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.Logic.Cleanup;
using MelsaRa.DiskStat.WinApp.Logic.Statistics;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.DiskStat.WinApp.UI.MainControls;
using MelsaRa.Shared.Lib.UI.Converter;
using Application = System.Windows.Application;

namespace MelsaRa.DiskStat.WinApp.UI.Controls;

public partial class FileTypeUsageControl : BaseControl
{
    /// <summary>
    /// Any change to Compact re-runs UpdateData, which reuses the cached groups when the object and
    /// its category count are unchanged.
    /// </summary>
    private static void OnCompactChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        (target as FileTypeUsageControl)?.UpdateData();
    }

    public bool Compact
    {
        get => (bool)GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }
    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.Register("Compact", typeof(bool), typeof(FileTypeUsageControl),
            new FrameworkPropertyMetadata(false, OnCompactChanged));

    // Minimum percentage (0.1%) that a type must have to be visible in the progress bar
    private const double MinimumVisiblePercentage = 0.1;

    private readonly BytesConverter _bytesConverter = new();

    // Cache special colors from resources
    private readonly Dictionary<FileTypeGroupStats.GroupType, Brush> _brushCache = new();

    // Cache for grouped data
    private List<FileTypeGroupStats>? _cachedGroupedStats;
    private FileObject? _cachedFileObject;
    /// <summary>
    /// -1 never equals a real count, so after ClearData the next update always recomputes the
    /// groups.
    /// </summary>
    private int _cachedFileCategoryStatsCount = -1;

    public FileTypeUsageControl()
    {
        InitializeComponent();
        Loaded += FileTypeUsageControl_Loaded;
        SizeChanged += FileTypeUsageControl_SizeChanged;
    }

    private void FileTypeUsageControl_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateProgressBarClip();
    }

    private void FileTypeUsageControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateProgressBarClip();
    }

    /// <summary>
    /// The clip is sized from the parent's ActualWidth and ActualHeight, so it is rebuilt on Loaded
    /// and on every resize; before layout those sizes are zero.
    /// </summary>
    private void UpdateProgressBarClip()
    {
        if (FindName("ProgressBarContainer") is not Grid progressBarContainer ||
            progressBarContainer.Parent is not Border parentBorder)
        {
            return;
        }

        // RectangleGeometry takes a single radius pair for all four corners, so only the TopLeft
        // radius of the parent Border is used.
        var cornerRadius = parentBorder.GetValue(Border.CornerRadiusProperty) is CornerRadius radius
            ? radius
            : new CornerRadius(0);

        // Create a clip that matches the parent border's corner radius
        var clip = new System.Windows.Media.RectangleGeometry(
            new Rect(0, 0, parentBorder.ActualWidth, parentBorder.ActualHeight),
            cornerRadius.TopLeft, // x-radius
            cornerRadius.TopLeft // y-radius
        );

        progressBarContainer.Clip = clip;
    }

    /// <summary>
    /// A missing FileObject clears the display even when the control is hidden. A hidden control
    /// with data keeps its previous display until a later update.
    /// </summary>
    public void UpdateData()
    {
        var fileObject = DataContext as FileObject;
        if (fileObject == null)
        {
            ClearData();
            return;
        }

        if (!IsControlVisibleForUpdate())
            return;

        var fileCategoryStats = fileObject.FileCategoryStats;

        // Handle empty stats immediately
        if (fileCategoryStats == null || fileCategoryStats.Count == 0)
        {
            ClearData();
            return;
        }

        // Check if we need to regenerate grouped stats
        if (_cachedGroupedStats != null &&
            ReferenceEquals(_cachedFileObject, fileObject) &&
            _cachedFileCategoryStatsCount == fileCategoryStats.Count)
        {
            // Data unchanged - just reuse cached results
            UpdateProgressBar(_cachedGroupedStats);
            UpdateDataGrid(_cachedGroupedStats);
            return;
        }

        // Passed both checks - calculate new stats
        var groupedStats = GroupFileTypesByCategory(fileCategoryStats);

        // Validate calculation results
        if (groupedStats == null || !groupedStats.Any())
        {
            ClearData();
            return;
        }

        // Update cache with new data
        _cachedGroupedStats = groupedStats;
        _cachedFileCategoryStatsCount = fileCategoryStats.Count;
        _cachedFileObject = fileObject;

        UpdateProgressBar(groupedStats);
        UpdateDataGrid(groupedStats);
    }

    /// <summary>
    /// All eight groups are seeded up front, so the indexers below never miss a key. Percentages
    /// are shares of the categorized size plus wasted space, not of drive capacity. For example, 60
    /// GB images, 30 GB videos and 10 GB waste give a total of 100 GB, with images at 60%. Groups
    /// of size zero are dropped, so the result can be empty.
    /// </summary>
    private List<FileTypeGroupStats> GroupFileTypesByCategory(List<FileCategoryStats> fileCategoryStats)
    {
        // Pre-allocate dictionary capacity based on known group count
        var groupedData = new Dictionary<FileTypeGroupStats.GroupType, FileTypeGroupStats>(capacity: 8)
        {
            // Initialize all groups with appropriate details
            [FileTypeGroupStats.GroupType.Images] =
                new FileTypeGroupStats(FileTypeGroupStats.GroupType.Images,
                    Properties.Resources.FileTypeGroup_Images),
            [FileTypeGroupStats.GroupType.Videos] =
                new FileTypeGroupStats(FileTypeGroupStats.GroupType.Videos,
                    Properties.Resources.FileTypeGroup_Videos),
            [FileTypeGroupStats.GroupType.Audio] =
                new FileTypeGroupStats(FileTypeGroupStats.GroupType.Audio,
                    Properties.Resources.FileTypeGroup_Audio),
            [FileTypeGroupStats.GroupType.Documents] =
                new FileTypeGroupStats(FileTypeGroupStats.GroupType.Documents,
                    Properties.Resources.FileTypeGroup_Documents),
            [FileTypeGroupStats.GroupType.Apps] =
                new FileTypeGroupStats(FileTypeGroupStats.GroupType.Apps, Properties.Resources.FileTypeGroup_Apps),
            [FileTypeGroupStats.GroupType.System] =
                new FileTypeGroupStats(FileTypeGroupStats.GroupType.System,
                    Properties.Resources.FileTypeGroup_System),
            [FileTypeGroupStats.GroupType.UserData] =
                new FileTypeGroupStats(FileTypeGroupStats.GroupType.UserData,
                    Properties.Resources.FileTypeGroup_UserData),
            [FileTypeGroupStats.GroupType.WastedSpace] =
                new FileTypeGroupStats(FileTypeGroupStats.GroupType.WastedSpace,
                    Properties.Resources.FileTypeGroup_WastedSpace)
        };

        // Calculate totals by group
        long totalSize = 0;

        foreach (var stat in fileCategoryStats)
        {
            // Null entries are ignored entirely. Entries without a category still count, and they
            // are added to UserData.
            if (stat?.Category?.Category is { } category)
            {
                var group = MapCategoryToGroup(category);
                groupedData[group].SizeOnDisk += stat.SizeOnDisk;
                groupedData[group].FileCount += stat.Count;
                totalSize += stat.SizeOnDisk;
            }
            else if (stat != null) 
            {
                // Handle cases where the FileCategoryStats might not have a Category (shouldn't normally happen)
                groupedData[FileTypeGroupStats.GroupType.UserData].SizeOnDisk += stat.SizeOnDisk;
                groupedData[FileTypeGroupStats.GroupType.UserData].FileCount += stat.Count;
                totalSize += stat.SizeOnDisk;
            }
        }

        // Add wasted space category
        try
        {
            // Wasted space is assigned rather than added and has no file count. Any failure here
            // leaves the group at zero, and it is then filtered out.
            var wastedSpaceSize = CalculateWastedSpace();
            groupedData[FileTypeGroupStats.GroupType.WastedSpace].SizeOnDisk = wastedSpaceSize;
            groupedData[FileTypeGroupStats.GroupType.WastedSpace].FileCount = 0;
            totalSize += wastedSpaceSize;
        }
        catch (Exception)
        {
        }

        // Calculate percentages
        if (totalSize > 0)
        {
            // When the total is zero, percentages keep the values set by the FileTypeGroupStats
            // constructor.
            foreach (var group in groupedData.Values)
            {
                group.PercentageOfTotal = (group.SizeOnDisk * 100.0) / totalSize;
            }
        }

        // Sort by size (descending)
        return groupedData.Values
            .Where(g => g.SizeOnDisk > 0)
            .OrderByDescending(g => g.SizeOnDisk)
            .ToList();
    }


    /// <summary>
    /// Calculates the size of wasted/hideable space on the drive using CleanableItemClassifier
    /// </summary>
    /// <returns>Size in bytes of wasted space</returns>
    private long CalculateWastedSpace()
    {
        // The classifier scan runs on the calling thread each time the grouped stats are
        // recomputed.
        if (DataContext is not FileObject fileObject || string.IsNullOrEmpty(fileObject.FullName))
            return 0;

        var path = fileObject.FullName;

        // Only calculate for drive roots
        if (Path.GetPathRoot(path) != path)
            return 0;

        try
        {
            var classifier = new CleanableItemClassifier();
            var wasteItems = classifier.ScanForCleanableItems(path);
            return classifier.GetTotalSize(wasteItems);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Maps a specific file category to general group by usage
    /// </summary>
    /// <param name="category">File category</param>
    /// <returns>Corresponding file type group</returns>
    private FileTypeGroupStats.GroupType MapCategoryToGroup(FileCategory.CategoryType category)
    {
        return category switch
        {
            // Images
            FileCategory.CategoryType.Picture => FileTypeGroupStats.GroupType.Images,
            FileCategory.CategoryType.Photo => FileTypeGroupStats.GroupType.Images,
            FileCategory.CategoryType.PhotoRaw => FileTypeGroupStats.GroupType.Images,

            // Videos
            FileCategory.CategoryType.Video => FileTypeGroupStats.GroupType.Videos,

            // Audio
            FileCategory.CategoryType.Music => FileTypeGroupStats.GroupType.Audio,

            // Documents
            FileCategory.CategoryType.Document => FileTypeGroupStats.GroupType.Documents,

            // Apps/Executables
            FileCategory.CategoryType.Application => FileTypeGroupStats.GroupType.Apps,
            FileCategory.CategoryType.StoreApp => FileTypeGroupStats.GroupType.Apps,

            // System files
            FileCategory.CategoryType.System => FileTypeGroupStats.GroupType.System,

            // Everything else as User Data
            _ => FileTypeGroupStats.GroupType.UserData
        };
    }

    /// <summary>
    /// Star widths are relative, so the remaining segments always fill the whole bar between them.
    /// For example, with 60, 30, 9.95 and 0.05 percent, the last one is dropped and the rest share
    /// the width as 60:30:9.95. The data grid still lists every group.
    /// </summary>
    private void UpdateProgressBar(List<FileTypeGroupStats> groupedStats)
    {
        // Clear previous content
        ProgressBarContainer.Children.Clear();
        ProgressBarContainer.ColumnDefinitions.Clear();

        // Calculate visible items first - how many will actually be displayed
        var visibleItems = new List<FileTypeGroupStats>(groupedStats.Count);
        foreach (var group in groupedStats)
        {
            // Skip very small items - they would appear as tiny slivers but still take space
            if (group.PercentageOfTotal >= MinimumVisiblePercentage)
            {
                visibleItems.Add(group);
            }
        }

        // Skip if no items to show
        if (visibleItems.Count == 0)
        {
            return;
        }

        // Create column definitions and add rectangles only for visible items
        ProgressBarContainer.ColumnDefinitions.Clear();
        for (int i = 0; i < visibleItems.Count; i++)
        {
            var group = visibleItems[i];

            // Calculate true proportion (without overlaps)
            var column = new ColumnDefinition
            {
                Width = new GridLength(group.PercentageOfTotal, GridUnitType.Star)
            };

            ProgressBarContainer.ColumnDefinitions.Add(column);

            // Create the rectangle
            var rectangle = new Border
            {
                Background = GetGroupBrush(group.Group),
                ToolTip = CreateTooltipText(group),
                BorderBrush = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0, 0, 1, 0)
            };

            // Position the rectangle in its column
            Grid.SetColumn(rectangle, i);
            ProgressBarContainer.Children.Add(rectangle);
        }
    }

    private string CreateTooltipText(FileTypeGroupStats group)
    {
        // Convert size to a readable format
        var displaySize = _bytesConverter.Convert(
            group.SizeOnDisk,
            typeof(string),
            null,
            System.Globalization.CultureInfo.CurrentCulture);

        // Create tooltip with information about the group
        return $"{group.GroupName}: {displaySize} ({group.PercentageOfTotal:F1}%)";
    }

    /// <summary>
    /// Brushes are cached for the life of this control, so each group's resource is looked up only
    /// once. Gray is used when there is no Application, the key is missing, or the resource is not
    /// a Brush.
    /// </summary>
    private Brush GetGroupBrush(FileTypeGroupStats.GroupType groupType)
    {
        // Try to get from cache first
        if (_brushCache.TryGetValue(groupType, out var cachedBrush))
            return cachedBrush;

        // Get resource key for the group type
        var resourceKey = GroupColorConverter.GetResourceKey(groupType);

        // Fallback to default gray color
        Brush brush = System.Windows.Media.Brushes.Gray;

        // Try to get brush from resources
        var resourceBrush = Application.Current?.Resources[resourceKey] as Brush;
        if (resourceBrush != null)
        {
            brush = resourceBrush;
        }

        // Cache the result
        _brushCache[groupType] = brush;

        return brush;
    }

    private void UpdateDataGrid(List<FileTypeGroupStats> groupedStats)
    {
        FileTypeGroupGrid.ItemsSource = groupedStats;
    }

    private void ClearData()
    {
        ProgressBarContainer.Children.Clear();
        ProgressBarContainer.ColumnDefinitions.Clear();
        FileTypeGroupGrid.ItemsSource = null;

        // Invalidate cache
        _cachedGroupedStats = null;
        _cachedFileCategoryStatsCount = -1;
        _cachedFileObject = null;
    }

    /// <summary>
    /// Overrides the BaseControl method to properly update when data changes
    /// </summary>
    public override void UpdateDataContext()
    {
        // Direct update without throttling
        UpdateData();
    }

    /// <summary>
    /// A change to FileTypeStats also triggers a refresh. Background priority lets input and
    /// rendering run first. Visibility is checked again inside UpdateData when the queued call
    /// runs.
    /// </summary>
    protected override void OnFileObjectPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Call base implementation first
        base.OnFileObjectPropertyChanged(sender, e);

        // Only respond to changes in the FileCategoryStats or FileTypeStats property
        if (e.PropertyName == nameof(FileObject.FileCategoryStats) ||
            e.PropertyName == nameof(FileObject.FileTypeStats))
        {
            // The stats changed, so the cached groups no longer match.
            _cachedGroupedStats = null;
            // Check visibility
            if (!IsControlVisibleForUpdate())
                return;

            // Use BeginInvoke with background priority to avoid UI freezes
            Dispatcher.BeginInvoke(new Action(UpdateDataContext),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// The old bar and table stay visible until a new object without category stats arrives.
    /// </summary>
    protected override bool ShouldClearVisualDataOnDataContextChange(FileObject newFileObject)
    {
        return !newFileObject.HasFileCategoryStats;
    }

    protected override void ClearVisualData()
    {
        ClearData();
    }
}
