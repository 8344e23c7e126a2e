/*
 * Shows restore versions as clickable time points, grouped into periods relative to today: today,
 * yesterday, a weekday, last week or earlier. The host loads data through either SetPoints
 * overload. Both build a newest-first point list, group it with BuildPeriods, then select the
 * newest period and its first point without raising PointSelected. Clicks go through
 * SelectPeriodInternal and SelectPointInternal, which keep the selected period and point fields,
 * the IsSelected flags on the bound items and the "as of" caption in step. ShowCardChrome and
 * IsCompact only rearrange named XAML elements.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.DiskControls.Properties;

namespace MelsaRa.Shared.Lib.DiskControls.RestoreFiles
{
    public partial class RestoreTimelineControl : UserControl
    {
        /// <summary>
        /// Carries the point's ResolveStamp and fires only when a selection is made with raise
        /// true, which covers clicks and SelectPointByTag when asked; loading data never fires it.
        /// </summary>
        public event Action<DateTime>? PointSelected;
        /// <summary>
        /// Raised with the selected TimePoint, carrying whatever Tag the host
        /// attached, so the host can resolve its own version object without
        /// going through DateTime stamps.
        /// </summary>
        public event Action<TimePoint>? PointObjectSelected;

        /// <summary>Resolve stamp used for the Latest point (its content timestamp is kept as display).</summary>
        public DateTime LatestResolveStamp { get; set; } = DateTime.MaxValue;

        /// <summary>
        /// Its Points are what PointsHost shows, and SelectPointInternal only updates IsSelected
        /// flags inside this period, so the period must be selected before the point.
        /// </summary>
        private PeriodGroup? _selectedPeriod;
        private TimePoint? _selectedPoint;
        /// <summary>
        /// Newest period first; BuildPeriods replaces it whole, and UpdatePeriodRow reads its
        /// count.
        /// </summary>
        private List<PeriodGroup> _periods = new();

        public RestoreTimelineControl()
        {
            InitializeComponent();
        }

        public bool ShowCardChrome
        {
            get => (bool)GetValue(ShowCardChromeProperty);
            set => SetValue(ShowCardChromeProperty, value);
        }

        public static readonly DependencyProperty ShowCardChromeProperty =
            DependencyProperty.Register(nameof(ShowCardChrome), typeof(bool), typeof(RestoreTimelineControl),
                new PropertyMetadata(true, OnShowCardChromeChanged));

        /// <summary>
        /// ClearValue drops the local values so RootCard falls back to its styled or default look;
        /// false strips background, border and padding entirely.
        /// </summary>
        private static void OnShowCardChromeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RestoreTimelineControl c) return;
            if ((bool)e.NewValue)
            {
                c.RootCard.ClearValue(Control.BackgroundProperty);
                c.RootCard.ClearValue(Border.BorderThicknessProperty);
                c.RootCard.ClearValue(Control.PaddingProperty);
            }
            else
            {
                c.RootCard.Background = null;
                c.RootCard.BorderThickness = new Thickness(0);
                c.RootCard.Padding = new Thickness(0);
            }
        }

        /// <summary>
        /// Compact: the caption is stacked BESIDE the timepoints instead of above
        /// them. When there is only one period the period row and its divider are
        /// hidden entirely.
        /// </summary>
        public bool IsCompact
        {
            get => (bool)GetValue(IsCompactProperty);
            set => SetValue(IsCompactProperty, value);
        }

        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(RestoreTimelineControl),
                new PropertyMetadata(false, OnIsCompactChanged));

        private static void OnIsCompactChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RestoreTimelineControl c) c.UpdateCompactLayout();
        }

        private void UpdateCompactLayout()
        {
            if (IsCompact)
            {
                // Caption becomes a left column spanning all rows, vertically centred
                // on the point list.
                Grid.SetRow(CaptionPanel, 1);
                // Spans rows 1 to 3 so the caption sits in the left column beside the period row,
                // divider and point list.
                Grid.SetRowSpan(CaptionPanel, 3);
                Grid.SetColumnSpan(CaptionPanel, 1);
                CaptionPanel.VerticalAlignment = VerticalAlignment.Center;
                CaptionPanel.Margin = new Thickness(0, 0, 14, 8);
                AsOfText.Visibility = Visibility.Collapsed;
            }
            else
            {
                Grid.SetRow(CaptionPanel, 0);
                Grid.SetRowSpan(CaptionPanel, 1);
                Grid.SetColumnSpan(CaptionPanel, 2);
                CaptionPanel.VerticalAlignment = VerticalAlignment.Top;
                CaptionPanel.Margin = new Thickness(0);
                AsOfText.Visibility = Visibility.Visible;
            }
            // Compact mode changes whether the single-period case applies, so the period row is
            // recomputed on every switch.
            UpdatePeriodRow();
        }

        private void UpdatePeriodRow()
        {
            // True only in compact mode with exactly one period, so _periods[0] is never read on
            // an empty list.
            var single = IsCompact && _periods.Count == 1;
            PeriodsHost.Visibility = single ? Visibility.Collapsed : Visibility.Visible;
            PeriodDivider.Visibility = single ? Visibility.Collapsed : Visibility.Visible;
            // Compact single-period: the period name becomes the caption
            // instead of a separate header row.
            TitleText.Text = single ? _periods[0].Label : Properties.Resources.RestoreTimeline_Title;
        }

        /// <summary>
        /// Removes duplicate stamps, sorts them ascending, then emits the newest as the current
        /// point, the others newest to oldest, and finally a separate Oldest point. Example: stamps
        /// 10:00, 9:00, 9:00 give distinct [9:00, 10:00] and the points Latest (display 10:00,
        /// resolve LatestResolveStamp), 9:00, and Oldest (resolve one tick before 9:00).
        /// </summary>
        public void SetPoints(IReadOnlyList<DateTime> stamps, DateTime latestContentTime, DateTime firstBackupTime)
        {
            var distinct = (stamps ?? new List<DateTime>()).Distinct().OrderBy(d => d).ToList();
            var all = new List<TimePoint>();

            if (distinct.Count == 0)
            {
                // With no stamps a single current point is shown; a MinValue content time counts
                // as unknown and displays the current time.
                var disp = latestContentTime == DateTime.MinValue ? DateTime.Now : latestContentTime;
                all.Add(new TimePoint { ResolveStamp = LatestResolveStamp, DisplayTime = disp, IsCurrent = true, Label = PointLabel(disp) });
            }
            else
            {
                var n = distinct.Count;
                var latest = distinct[n - 1];
                all.Add(new TimePoint { ResolveStamp = LatestResolveStamp, DisplayTime = latest, IsCurrent = true, Label = PointLabel(latest) });
                for (int i = n - 2; i >= 0; i--)
                    all.Add(new TimePoint { ResolveStamp = distinct[i], DisplayTime = distinct[i], Label = PointLabel(distinct[i]) });
                // True Oldest: the earliest version is often only a second older, indistinguishable from its
                // successor at minute format -> label it by date only, keeping the real version time as display.
                var ft = firstBackupTime;
                // The first backup time is used only if it is later than 2000-01-01 and strictly
                // earlier than the earliest stamp. Otherwise the Oldest point shows the earliest
                // stamp and the resource label, and OldestWithoutTime makes the caption use the
                // oldest wording.
                bool timeDistinct = ft > new DateTime(2000, 1, 1) && ft < distinct[0];
                all.Add(new TimePoint
                {
                    ResolveStamp = distinct[0].AddTicks(-1),
                    DisplayTime = timeDistinct ? ft : distinct[0],
                    IsOldest = true, OldestWithoutTime = !timeDistinct,
                    Label = timeDistinct ? PointLabel(ft) : Properties.Resources.RestoreTimeline_Oldest
                });
            }
            BuildPeriods(all);
            var period = _periods.FirstOrDefault();
            SelectPeriodInternal(period);
            // raise false keeps PointSelected quiet on load, but SelectPointInternal still fires
            // PointObjectSelected for a non-null point.
            SelectPointInternal(period?.Points.FirstOrDefault(), raise: false);
        }

        /// <summary>
        /// A selectable point over an arbitrary version set: each point carries a
        /// host-defined Tag which is handed back verbatim via PointObjectSelected.
        /// Unlike the DateTime overload this does not collapse points by stamp, so
        /// points with equal stamps stay separate.
        /// </summary>
        public void SetPoints(IReadOnlyList<TimePoint> points)
        {
            // Sorted newest first; empty labels are filled in on the caller's own TimePoint
            // objects, so those objects are changed.
            var all = (points ?? new List<TimePoint>()).OrderByDescending(p => p.DisplayTime).ToList();
            foreach (var p in all)
            {
                if (string.IsNullOrEmpty(p.Label))
                {
                    p.Label = PointLabel(p.DisplayTime);
                }
            }
            BuildPeriods(all);
            var period = _periods.FirstOrDefault();
            SelectPeriodInternal(period);
            // Prefers the first available point in the newest period and falls back to its first
            // point when none is available.
            var initial = period?.Points.FirstOrDefault(p => p.IsAvailable) ?? period?.Points.FirstOrDefault();
            SelectPointInternal(initial, raise: false);
        }

        /// <summary>
        /// Groups points by Bucket key in input order, so points inside a group keep the caller's
        /// order. Max records the latest DisplayTime per group, and sorting by it gives today first
        /// and earlier last.
        /// </summary>
        private void BuildPeriods(List<TimePoint> all)
        {
            var buckets = new Dictionary<string, PeriodGroup>();
            var order = new List<PeriodGroup>();
            foreach (var tp in all)
            {
                var (key, label) = Bucket(tp);
                if (!buckets.TryGetValue(key, out var g))
                {
                    g = new PeriodGroup { Key = key, Label = label };
                    buckets[key] = g;
                    order.Add(g);
                }
                g.Points.Add(tp);
                if (tp.DisplayTime > g.Max) g.Max = tp.DisplayTime;
            }
            _periods = order.OrderByDescending(g => g.Max).ToList();
            PeriodsHost.ItemsSource = _periods;
            UpdatePeriodRow();
        }

        /// <summary>Currently selected point (null until data is loaded or none selected).</summary>
        public TimePoint? SelectedPoint => _selectedPoint;

        /// <summary>
        /// Programmatically selects the point whose Tag matches (selects its period
        /// too). Optionally raises PointSelected as well.
        /// Returns true when a point with that tag was found.
        /// </summary>
        public bool SelectPointByTag(object? tag, bool raise = false)
        {
            // A null tag never matches; periods are searched newest first and the first matching
            // point wins.
            if (tag == null) return false;
            foreach (var period in _periods)
            {
                var tp = period.Points.FirstOrDefault(p => Equals(p.Tag, tag));
                if (tp == null) continue;
                SelectPeriodInternal(period);
                SelectPointInternal(tp, raise);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The key does not depend on culture, while the label is localized. Relative to
        /// DateTime.Now at call time: with today on the 20th, the 19th is Yesterday, the 14th to
        /// 18th get weekday names, the 7th to 13th LastWeek and the 6th or before Earlier.
        /// </summary>
        private static (string key, string label) Bucket(TimePoint tp)
        {
            var ci = CultureInfo.CurrentUICulture;
            var d = tp.DisplayTime.Date;
            var today = DateTime.Now.Date;
            if (d == today) return ("Today", Properties.Resources.RestoreTimeline_Today);
            if (d == today.AddDays(-1)) return ("Yesterday", Properties.Resources.RestoreTimeline_Yesterday);
            if (d > today.AddDays(-7)) return (d.DayOfWeek.ToString(), ci.DateTimeFormat.GetDayName(d.DayOfWeek));
            if (d > today.AddDays(-14)) return ("LastWeek", Properties.Resources.RestoreTimeline_LastWeek);
            return ("Earlier", Properties.Resources.RestoreTimeline_Earlier);
        }

        /// <summary>
        /// Dates within the last six days show the time only; older dates in the current year get
        /// day and month plus time, and older years get the full short date.
        /// </summary>
        private static string PointLabel(DateTime s)
        {
            var ci = CultureInfo.CurrentCulture;
            var d = s.Date;
            var today = DateTime.Now.Date;
            string time = s.ToString("t", ci);
            if (d > today.AddDays(-7)) return time;
            string day = d.Year == today.Year ? DayMonth(ci, s) : s.ToString("d", ci);
            return day + " " + time;
        }

        // Day and month pattern derived from ShortDatePattern with the year parts stripped.
        private static string DayMonth(CultureInfo c, DateTime s)
        {
            // Removes year specifiers from the short date pattern and trims leftover separators.
            // Example: "dd.MM.yyyy" becomes "dd.MM" and then "dd.MM." because the separator is a
            // dot; "M/d/yyyy" becomes "M/d".
            string p = c.DateTimeFormat.ShortDatePattern.Replace("yyyy", "").Replace("yyy", "").Replace("yy", "").Replace("y", "");
            p = p.Trim().TrimEnd('/', '-', '.', ' ').TrimStart('/', '-', '.', ' ');
            // A custom pattern of one character would be read by ToString as a standard format
            // specifier, so short results fall back to the full short date.
            if (p.Length < 2) return s.ToString("d", c);
            // With a "." date separator, append "." only when the remainder doesn't already end in one.
            if (c.DateTimeFormat.DateSeparator == "." && !p.EndsWith(".")) p += ".";
            return s.ToString(p, c);
        }

        private void SelectPeriodInternal(PeriodGroup? g)
        {
            _selectedPeriod = g;
            // IsSelected raises PropertyChanged, so the bound period buttons restyle without being
            // rebuilt.
            foreach (var p in _periods) p.IsSelected = ReferenceEquals(p, g);
            PointsHost.ItemsSource = g?.Points;
        }

        private void SelectPointInternal(TimePoint? tp, bool raise)
        {
            _selectedPoint = tp;
            if (_selectedPeriod != null)
            {
                // Points outside the current period are not touched, which is why callers select
                // the matching period first.
                foreach (var p in _selectedPeriod.Points) p.IsSelected = ReferenceEquals(p, tp);
            }
            // Runs before the null return so a cleared selection resets the caption to the oldest
            // wording.
            UpdateAsOf();
            if (tp == null) return;
            PointObjectSelected?.Invoke(tp);
            if (raise) PointSelected?.Invoke(tp.ResolveStamp);
        }

        /// <summary>Shows the time of the version currently selected.</summary>
        private void UpdateAsOf()
        {
            if (AsOfText is null) return;
            var ci = CultureInfo.CurrentCulture;
            string asOf;
            if (_selectedPoint is null || _selectedPoint.OldestWithoutTime)
                asOf = Properties.Resources.RestoreTimeline_AsOf_Oldest;
            else
            {
                var dt = _selectedPoint.DisplayTime;
                // Versions from seven or more days ago get a weekday name in the UI culture as a
                // prefix; recent ones show only the general date and time.
                asOf = dt.Date <= DateTime.Now.Date.AddDays(-7)
                    ? dt.ToString("dddd", CultureInfo.CurrentUICulture) + ", " + dt.ToString("g", ci)
                    : dt.ToString("g", ci);
            }
            AsOfText.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RestoreTimeline_AsOf, asOf);
        }

        private void Period_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.DataContext is PeriodGroup g)
            {
                SelectPeriodInternal(g);
                // Picks the period's first point, which is its newest because both SetPoints paths
                // feed points newest first.
                SelectPointInternal(g.Points.FirstOrDefault(), raise: true);
            }
        }

        private void Point_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.DataContext is TimePoint tp) SelectPointInternal(tp, raise: true);
        }

        /// <summary>
        /// Only IsSelected announces changes; the other properties should be set before the point
        /// is bound.
        /// </summary>
        public sealed class TimePoint : INotifyPropertyChanged
        {
            /// <summary>
            /// ResolveStamp is what PointSelected reports, while DisplayTime drives grouping,
            /// sorting and labels; the two differ for the Latest and Oldest points.
            /// </summary>
            public DateTime ResolveStamp { get; set; }
            public DateTime DisplayTime { get; set; }
            public string Label { get; set; } = string.Empty;
            public bool IsCurrent { get; set; }
            public bool IsOldest { get; set; }
            public bool OldestWithoutTime { get; set; }
            /// <summary>Host-defined payload handed back via PointObjectSelected.</summary>
            public object? Tag { get; set; }
            /// <summary>
            /// Within this control's code it only affects which point SetPoints(TimePoint) selects
            /// first.
            /// </summary>
            public bool IsAvailable { get; set; } = true;
            /// <summary>Availability note (tooltip) when IsAvailable is false.</summary>
            public string? UnavailableHint { get; set; }

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set { if (_isSelected != value) { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
            }
            public event PropertyChangedEventHandler? PropertyChanged;
        }

        public sealed class PeriodGroup : INotifyPropertyChanged
        {
            public string Key { get; set; } = string.Empty;
            public string Label { get; set; } = string.Empty;
            public List<TimePoint> Points { get; } = new();
            /// <summary>
            /// Starts at MinValue so the first added point always raises it.
            /// </summary>
            public DateTime Max { get; set; } = DateTime.MinValue;

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set { if (_isSelected != value) { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
            }
            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
