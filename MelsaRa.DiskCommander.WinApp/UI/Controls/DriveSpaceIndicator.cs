using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Converter;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    /// <summary>
    /// Shows the free space of the drive the current folder is on, as text and as a small fill bar
    /// colored by the fill level thresholds of the settings.
    /// </summary>
    internal sealed class DriveSpaceIndicator : StackPanel
    {
        /// <summary>The fill bar's width.</summary>
        private const double BarWidth = 60;

        /// <summary>How long a reading is kept before the drive is asked again.</summary>
        private static readonly TimeSpan AskAgainAfter = TimeSpan.FromSeconds(2);

        /// <summary>The free space text.</summary>
        private readonly TextBlock _text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };

        /// <summary>The used part of the fill bar.</summary>
        private readonly Border _fill = new Border
        {
            CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        /// <summary>The drive last asked.</summary>
        private FileObject _drive;

        /// <summary>When the drive has last been asked.</summary>
        private DateTime _askedAt;

        /// <summary>Numbers the requests, so only the latest reading is applied.</summary>
        private int _request;

        public DriveSpaceIndicator()
        {
            Orientation = Orientation.Horizontal;
            Visibility = Visibility.Collapsed;

            const double barHeight = 6;

            var bar = new Border
            {
                Width = BarWidth,
                Height = barHeight,
                CornerRadius = new CornerRadius(barHeight / 2),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Child = _fill
            };
            bar.SetResourceReference(Border.BackgroundProperty, "SizeShareTrackBrush");
            bar.SetResourceReference(Border.BorderBrushProperty, "SizeShareTrackBorderBrush");

            Children.Add(_text);
            Children.Add(bar);
        }

        /// <summary>The shown text — empty while the indicator is hidden.</summary>
        internal string Text => Visibility == Visibility.Visible ? _text.Text : string.Empty;

        /// <summary>The share of the drive in use, in percent.</summary>
        internal double UsedPercent { get; private set; }

        /// <summary>
        /// Shows the free space of the folder's drive, or hides the indicator when there is no drive to show.
        /// The same drive is asked again only once the last reading is old enough.
        /// </summary>
        internal void Show(FileObject folder)
        {
            FileObject drive = DriveOf(folder);

            if (drive == null)
            {
                // A reading still on its way is dropped.
                _request++;
                _drive = null;
                Visibility = Visibility.Collapsed;
                return;
            }

            // Repeat calls for the same drive within two seconds reuse the last reading, so quick
            // navigation doesn't query the drive each time.
            if (drive == _drive && DateTime.UtcNow - _askedAt < AskAgainAfter)
            {
                return;
            }

            _drive = drive;
            _askedAt = DateTime.UtcNow;

            // Each query takes a new number. A reading that comes back after a newer query, or
            // after hiding, is dropped.
            int request = ++_request;

            // The drive size properties are read off the UI thread. The continuation runs back on
            // the UI context, so it can touch the controls and _request.
            Task.Run(() => (total: drive.DriveTotalSize, free: drive.DriveAvailableFreeSpace))
                .ContinueWith(task =>
                {
                    // Faulted or cancelled reads leave the previous text showing.
                    if (request == _request && task.Status == TaskStatus.RanToCompletion)
                    {
                        Apply(task.Result.total, task.Result.free);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>The volume a folder is on; none for read-only and root folders.</summary>
        internal static FileObject DriveOf(FileObject folder)
        {
            // Read-only and root or sub-root folders show no drive. The walk up the parents stops
            // at the first volume, or gives null if none is found.
            if (folder == null || folder.IsReadOnly || folder.IsRootOrSubRoot)
            {
                return null;
            }

            FileObject drive = folder;

            while (drive != null && !drive.IsVolume)
            {
                drive = drive.Parent;
            }

            return drive;
        }

        private void Apply(long total, long free)
        {
            // Readings that are unknown or inconsistent hide the indicator rather than show a
            // broken bar.
            if (total <= 0 || free < 0 || free > total)
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            _text.Text = string.Format(MelsaRa.DiskCommander.WinApp.Properties.Resources.DriveSpaceFreeOf,
                MelsaRa.Shared.Lib.UI.Converter.Converter.ConvertBytes(free, 2, true),
                MelsaRa.Shared.Lib.UI.Converter.Converter.ConvertBytes(total, 2, true));

            // Screen readers read the same text.
            AutomationProperties.SetName(this, _text.Text);

            // The cast to double keeps the division from being done in whole numbers. For example,
            // 75 of 100 free gives 25%.
            UsedPercent = (double)(total - free) * 100 / total;

            const double padding = 1; // The track's border.
            // The bar's inner width is 58: 60 less the 1-pixel border on each side. At 25% that
            // gives 14.5.
            _fill.Width = (BarWidth - 2 * padding) * UsedPercent / 100;

            // Critical is checked before warning, so a level at or above both thresholds gets the
            // critical brush.
            _fill.SetResourceReference(Border.BackgroundProperty,
                UsedPercent >= SharedConfig.UserSettings.FillLevelForCriticalInPercent
                    ? "SmallProgressBarCriticalForegroundBrush"
                    : UsedPercent >= SharedConfig.UserSettings.FillLevelForWarningInPercent
                        ? "SmallProgressBarWarningForegroundBrush"
                        : "SmallProgressBarOKForegroundBrush");

            Visibility = Visibility.Visible;
        }
    }
}
