/*
 * Shows one backup folder as a card. The title is taken from DisplayName, using the last path
 * segment when it contains separators. The card shows either a checkbox or a radio indicator,
 * depending on UseRadioStyle. Below that is a stats line built from file count, size and
 * cloud-only figures, plus scanning and no-files states. Each property-change callback calls an
 * update method directly; every update method returns early while its named elements are null, and
 * the constructor calls all of them after InitializeComponent. Clicking the card toggles
 * IsSelected, and the change raises a bubbling SelectionChanged; the remove button raises a
 * bubbling RemoveClicked instead.
 */
using MelsaRa.Shared.Lib.DiskControls.Properties;
using MelsaRa.Shared.Lib.UI.Converter;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.DiskControls.FileBackup
{
    public partial class FolderSourceCard : UserControl
    {
        #region Dependency properties

        /// <summary>
        /// Each change to DisplayName works out the shown title again through UpdateTitle.
        /// </summary>
        public static readonly DependencyProperty DisplayNameProperty =
            DependencyProperty.Register(nameof(DisplayName), typeof(string), typeof(FolderSourceCard),
                new PropertyMetadata(string.Empty, OnDisplayNameChanged));

        public string DisplayName
        {
            get => (string)GetValue(DisplayNameProperty);
            set => SetValue(DisplayNameProperty, value);
        }

        /// <summary>
        /// It has no change callback, and nothing in this code-behind reads it.
        /// </summary>
        public static readonly DependencyProperty FolderPathProperty =
            DependencyProperty.Register(nameof(FolderPath), typeof(string), typeof(FolderSourceCard), new PropertyMetadata(string.Empty));

        public string FolderPath
        {
            get => (string)GetValue(FolderPathProperty);
            set => SetValue(FolderPathProperty, value);
        }

        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register(nameof(IconSource), typeof(ImageSource), typeof(FolderSourceCard));

        public ImageSource IconSource
        {
            get => (ImageSource)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
        }

        /// <summary>
        /// Nullable, with a default of false; its callback raises SelectionChanged for every value
        /// change, whether it comes from a click or from a binding.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool?), typeof(FolderSourceCard),
                new PropertyMetadata(false, OnIsSelectedChanged));

        public bool? IsSelected
        {
            get => (bool?)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        /// <summary>
        /// FolderSize, IsScanRunning, CloudFileCount and CloudFileSize share OnStatsStateChanged;
        /// FileCount has its own callback, which does the same thing.
        /// </summary>
        public static readonly DependencyProperty FolderSizeProperty =
            DependencyProperty.Register(nameof(FolderSize), typeof(long?), typeof(FolderSourceCard),
                new PropertyMetadata(null, OnStatsStateChanged));

        public long? FolderSize
        {
            get => (long?)GetValue(FolderSizeProperty);
            set => SetValue(FolderSizeProperty, value);
        }

        public static readonly DependencyProperty FileCountProperty =
            DependencyProperty.Register(nameof(FileCount), typeof(long?), typeof(FolderSourceCard),
                new PropertyMetadata(null, OnFileCountChanged));

        public long? FileCount
        {
            get => (long?)GetValue(FileCountProperty);
            set => SetValue(FileCountProperty, value);
        }

        /// <summary>
        /// It has no change callback; nothing in this code-behind reads it.
        /// </summary>
        public static readonly DependencyProperty CanRemoveProperty =
            DependencyProperty.Register(nameof(CanRemove), typeof(bool), typeof(FolderSourceCard), new PropertyMetadata(false));

        public bool CanRemove
        {
            get => (bool)GetValue(CanRemoveProperty);
            set => SetValue(CanRemoveProperty, value);
        }

        /// <summary>
        /// Switching this swaps which selector visual is shown; the IsSelected value itself is
        /// unchanged.
        /// </summary>
        public static readonly DependencyProperty UseRadioStyleProperty =
            DependencyProperty.Register(nameof(UseRadioStyle), typeof(bool), typeof(FolderSourceCard),
                new PropertyMetadata(false, OnUseRadioStyleChanged));

        public bool UseRadioStyle
        {
            get => (bool)GetValue(UseRadioStyleProperty);
            set => SetValue(UseRadioStyleProperty, value);
        }

        public static readonly DependencyProperty IsScanRunningProperty =
            DependencyProperty.Register(nameof(IsScanRunning), typeof(bool), typeof(FolderSourceCard),
                new PropertyMetadata(false, OnStatsStateChanged));

        public bool IsScanRunning
        {
            get => (bool)GetValue(IsScanRunningProperty);
            set => SetValue(IsScanRunningProperty, value);
        }

        public static readonly DependencyProperty CloudFileCountProperty =
            DependencyProperty.Register(nameof(CloudFileCount), typeof(long?), typeof(FolderSourceCard),
                new PropertyMetadata(null, OnStatsStateChanged));

        public long? CloudFileCount
        {
            get => (long?)GetValue(CloudFileCountProperty);
            set => SetValue(CloudFileCountProperty, value);
        }

        public static readonly DependencyProperty CloudFileSizeProperty =
            DependencyProperty.Register(nameof(CloudFileSize), typeof(long?), typeof(FolderSourceCard),
                new PropertyMetadata(null, OnStatsStateChanged));

        public long? CloudFileSize
        {
            get => (long?)GetValue(CloudFileSizeProperty);
            set => SetValue(CloudFileSizeProperty, value);
        }

        #endregion

        #region Routed events

        /// <summary>
        /// Bubbling lets a parent handle this event for every card through one handler, without
        /// wiring each card separately.
        /// </summary>
        public static readonly RoutedEvent SelectionChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(SelectionChanged), RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(FolderSourceCard));

        public event RoutedEventHandler SelectionChanged
        {
            add => AddHandler(SelectionChangedEvent, value);
            remove => RemoveHandler(SelectionChangedEvent, value);
        }

        public static readonly RoutedEvent RemoveClickedEvent =
            EventManager.RegisterRoutedEvent(nameof(RemoveClicked), RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(FolderSourceCard));

        public event RoutedEventHandler RemoveClicked
        {
            add => AddHandler(RemoveClickedEvent, value);
            remove => RemoveHandler(RemoveClickedEvent, value);
        }

        #endregion

        public FolderSourceCard()
        {
            InitializeComponent();
            // Default property values do not fire change callbacks, so the first title, stats line
            // and selector style are drawn here.
            UpdateTitle();
            UpdateStatsLine();
            ApplySelectorStyle();
        }

        private static void OnDisplayNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FolderSourceCard)?.UpdateTitle();
        }

        private void UpdateTitle()
        {
            if (TitleText == null)
            {
                return;
            }

            // A null DisplayName is treated as empty, so the title is set to an empty string
            // rather than left unset.
            var rawValue = DisplayName ?? string.Empty;
            var title = rawValue;

            // Only strings containing a separator are shortened: "/home/docs/" is trimmed to
            // "/home/docs" and shown as "docs", while "Documents" is shown unchanged.
            if (rawValue.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0)
            {
                var fileName = Path.GetFileName(rawValue.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar));

                // When trimming leaves no file name, for example "/" trimmed to "", the full raw
                // value is kept as the title.
                if (!string.IsNullOrEmpty(fileName))
                {
                    title = fileName;
                }
            }

            TitleText.Text = title;
        }

        private static void OnUseRadioStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FolderSourceCard)?.ApplySelectorStyle();
        }

        private void ApplySelectorStyle()
        {
            // Returns early until both selector elements exist; the constructor call covers the
            // first render.
            if (SelectCheckBox == null || RadioIndicator == null) return;
            var radio = UseRadioStyle;
            SelectCheckBox.Visibility = radio ? Visibility.Collapsed : Visibility.Visible;
            RadioIndicator.Visibility = radio ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CardBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A null (indeterminate) IsSelected counts as false, so clicking an indeterminate card
            // makes it selected.
            IsSelected = !IsSelected.GetValueOrDefault();
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // Marking the Click as handled stops it bubbling past the card; the parent sees the
            // card's RemoveClicked event instead.
            e.Handled = true;
            RaiseEvent(new RoutedEventArgs(RemoveClickedEvent, this));
        }

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FolderSourceCard card)
            {
                card.RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, card));
            }
        }

        private static void OnFileCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FolderSourceCard)?.UpdateStatsLine();
        }

        private static void OnStatsStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FolderSourceCard)?.UpdateStatsLine();
        }

        private void UpdateStatsLine()
        {
            // All six elements must exist; until then the method does nothing, and the constructor
            // draws the stats line after InitializeComponent.
            if (ScanProgress == null || StatsPanel == null || StatsText == null || CloudLine == null || CloudText == null || NoFilesText == null) return;

            var scanning = IsScanRunning;
            // A null FileCount means not yet known and a count of zero means known to be empty;
            // only the second case shows the no-files placeholder.
            var hasValue = FileCount.HasValue;
            var hasFiles = hasValue && FileCount.GetValueOrDefault() > 0;
            var count = FileCount.GetValueOrDefault();
            var bytes = FolderSize.GetValueOrDefault();

            // Scan progress
            ScanProgress.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;

            // Stats panel
            StatsPanel.Visibility = hasFiles ? Visibility.Visible : Visibility.Collapsed;

            // No files placeholder
            NoFilesText.Visibility = (!scanning && hasValue && !hasFiles) ? Visibility.Visible : Visibility.Collapsed;

            // The stats and cloud texts are only rewritten when there are files; otherwise the
            // stats panel is just collapsed.
            if (hasFiles)
            {
                StatsText.Text = FormatStats(bytes, count);
                // The cloud line shows only for a positive cloud count; a null CloudFileSize is
                // formatted as 0 bytes.
                var cloudCount = CloudFileCount.GetValueOrDefault();
                var hasCloud = cloudCount > 0;
                if (hasCloud)
                {
                    CloudText.Text = FormatStats(CloudFileSize.GetValueOrDefault(), cloudCount);
                }
                CloudLine.Visibility = hasCloud ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds "size • count" in the current culture, followed by the localized files label when
        /// includeLabel is true.
        /// </summary>
        private static string FormatStats(long bytes, long count, bool includeLabel = true)
        {
            var size = Converter.ConvertBytes(bytes, 2, false) ?? string.Empty;
            var countText = Converter.PrettyNumberConverter(count);
            var text = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                "{0} • {1}",
                size,
                countText);
            return includeLabel ? text + " " + Properties.Resources.BackupSource_Files : text;
        }
    }
}
