using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// A fixed-width capacity bar for destination volumes.
/// </summary>
///
/// <remarks>
/// Segment widths are percentages of the bar's width on one shared scale, so different rows stay
/// visually comparable at a glance: a volume that is half full fills half the bar on every row.
/// </remarks>
public partial class DestinationFillBar : UserControl
{
    public DestinationFillBar()
    {
        InitializeComponent();
    }

    public double TotalPercentage
    {
        get => (double)GetValue(TotalPercentageProperty);
        set => SetValue(TotalPercentageProperty, value);
    }

    public double BackupsPercentage
    {
        get => (double)GetValue(BackupsPercentageProperty);
        set => SetValue(BackupsPercentageProperty, value);
    }

    public double EstimatedBackupSizePercentage
    {
        get => (double)GetValue(EstimatedBackupSizePercentageProperty);
        set => SetValue(EstimatedBackupSizePercentageProperty, value);
    }

    public bool ShowFreeSpace
    {
        get => (bool)GetValue(ShowFreeSpaceProperty);
        set => SetValue(ShowFreeSpaceProperty, value);
    }

    public static readonly DependencyProperty TotalPercentageProperty =
        DependencyProperty.Register(nameof(TotalPercentage), typeof(double), typeof(DestinationFillBar),
            new PropertyMetadata(0.0, OnPercentageChanged));

    public static readonly DependencyProperty BackupsPercentageProperty =
        DependencyProperty.Register(nameof(BackupsPercentage), typeof(double), typeof(DestinationFillBar),
            new PropertyMetadata(0.0, OnPercentageChanged));

    public static readonly DependencyProperty EstimatedBackupSizePercentageProperty =
        DependencyProperty.Register(nameof(EstimatedBackupSizePercentage), typeof(double), typeof(DestinationFillBar),
            new PropertyMetadata(0.0, OnPercentageChanged));

    public static readonly DependencyProperty ShowFreeSpaceProperty =
        DependencyProperty.Register(nameof(ShowFreeSpace), typeof(bool), typeof(DestinationFillBar),
            new PropertyMetadata(false, OnPercentageChanged));

    private static void OnPercentageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((DestinationFillBar)d).UpdateBars();

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        => UpdateBars();

    private void UpdateBars()
    {
        // Property callbacks can run during XAML loading, before the named parts are assigned.
        if (BarRoot is null)
        {
            return;
        }

        var width = BarRoot.ActualWidth;
        // Before the first layout the width is 0. OnSizeChanged redraws once a real size arrives.
        if (width <= 0)
        {
            return;
        }

        var totalPercentage = Clamp(TotalPercentage);
        var backupsPercentage = Clamp(BackupsPercentage);
        // The backups segment is part of used space, so it can never be drawn longer than the used
        // segment.
        if (backupsPercentage > totalPercentage)
        {
            backupsPercentage = totalPercentage;
        }

        // The estimate is not clamped above, only kept non-negative.
        var estimatedPercentage = EstimatedBackupSizePercentage;
        if (estimatedPercentage < 0)
        {
            estimatedPercentage = 0;
        }

        // totalPercentage is already clamped to 0..100, so this guard only covers floating-point
        // edge cases.
        var freePercentage = 100 - totalPercentage;
        if (freePercentage < 0)
        {
            freePercentage = 0;
        }

        // Bars share one scale anchored at the volume's full capacity (100% of bar width) —
        // `scaleMax` keeps everything inside the bar if used space plus the estimate walks
        // past 100.
        var scaleMax = System.Math.Max(100.0, totalPercentage + estimatedPercentage);

        // The track is always drawn as exactly 100%. When scaleMax exceeds 100, it shrinks to
        // leave room for the overflow.
        PART_Track.Width = WidthOf(100);
        PART_Used.Width = WidthOf(totalPercentage);
        PART_Backups.Width = WidthOf(backupsPercentage);

        // Only the part of the estimate that fits in the free space is drawn where free space
        // begins; anything beyond that is drawn separately past the volume's capacity edge.
        var fitsInFreeSpace = System.Math.Min(estimatedPercentage, freePercentage);
        // Worked example: used 80 and estimate 30 gives free 20, fits 20, overflow 10, scaleMax
        // 110. On a 220 px bar, used is 160 px, the estimate is 40 px, and the red overflow is 20
        // px starting at 200 px.
        var overflow = System.Math.Max(0, estimatedPercentage - freePercentage);
        // Free space is drawn after the estimate, so the two never overlap. It is hidden entirely
        // unless ShowFreeSpace is set.
        PART_Free.Width = WidthOf(ShowFreeSpace ? System.Math.Max(0, freePercentage - fitsInFreeSpace) : 0);

        PART_Free.Margin = new Thickness(WidthOf(totalPercentage + fitsInFreeSpace), 0, 0, 0);
        PART_Estimated.Width = WidthOf(fitsInFreeSpace);
        PART_Estimated.Margin = new Thickness(WidthOf(totalPercentage), 0, 0, 0);

        PART_Missing.Width = WidthOf(overflow);
        // The overflow always starts at the capacity edge, which is 100% on the current scale.
        PART_Missing.Margin = new Thickness(WidthOf(100), 0, 0, 0);

        double WidthOf(double percentOfCapacity)
            => width * percentOfCapacity / scaleMax;
    }

    /// <summary>
    /// Values are kept within 0 to 100. NaN passes through unchanged, because both comparisons are
    /// false for it.
    /// </summary>
    private static double Clamp(double value)
    {
        if (value < 0)
        {
            return 0;
        }

        if (value > 100)
        {
            return 100;
        }

        return value;
    }
}
