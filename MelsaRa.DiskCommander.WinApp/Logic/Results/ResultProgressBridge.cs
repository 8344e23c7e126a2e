using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;

namespace MelsaRa.DiskCommander.WinApp.Logic.Results
{
    /// <summary>
    /// Read-only bridge from <see cref="ApplicationStateManager"/> to the analyses that register
    /// themselves. It never writes back: the state manager owns the application state and this class
    /// must stay out of that. Progress is read from the objects the lib process already updates, so
    /// it never runs a second time over a disk that is being walked.
    /// </summary>
    internal sealed class ResultProgressBridge : IDisposable
    {
        private readonly ResultRegistry _registry;
        private readonly Dictionary<ResultPage, FileObject> _watchedLocations = new Dictionary<ResultPage, FileObject>();
        private bool _disposed;

        /// <param name="registry">The registry to mirror. Never null.</param>
        public ResultProgressBridge(ResultRegistry registry)
        {
            // Subscribed before the existing pages are replayed, so a page added between the two
            // is not lost.
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            ApplicationStateManager.Instance.StateChanged += OnStateChanged;
            _registry.Added += OnResultAdded;
            _registry.Removed += OnResultRemoved;
            foreach (ResultPage page in _registry.Results)
            {
                OnResultAdded(this, page);
            }
        }

        private void OnResultAdded(object sender, ResultPage page)
        {
            // Only analysis and security pages follow a node's progress; every other kind is
            // ignored here.
            switch (page.Kind)
            {
                case ResultKind.Analysis:
                case ResultKind.Security:
                    break;
                default:
                    return;
            }
            // Unsubscribing first keeps a page seen twice, once in the replay and once through
            // Added, from getting two handlers.
            page.PropertyChanged -= OnPageChanged;
            page.PropertyChanged += OnPageChanged;
            WatchLocation(page);
        }

        private void OnPageChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ResultPage.Location))
            {
                return;
            }
            var page = sender as ResultPage;
            if (page != null)
            {
                WatchLocation(page);
            }
        }

        /// <summary>
        /// Follows the page's current node, and stops listening to the node it left once no other
        /// page watches it.
        /// </summary>
        private void WatchLocation(ResultPage page)
        {
            FileObject location = page.Location;
            if (location == null)
            {
                return;
            }
            if (_watchedLocations.TryGetValue(page, out FileObject watched))
            {
                if (watched == location)
                {
                    return;
                }
                _watchedLocations.Remove(page);
                // The old node keeps its handler while another page still watches it, because one
                // handler serves every page on that node.
                if (!_watchedLocations.ContainsValue(watched))
                {
                    watched.PropertyChanged -= OnLocationChanged;
                }
            }
            _watchedLocations[page] = location;
            location.PropertyChanged += OnLocationChanged;
            // Reports at once so a page re-pointed mid-scan shows the node's current progress
            // without waiting for its next change.
            ReportProgressOf(page, location);
        }

        private void OnResultRemoved(object sender, ResultPage page)
        {
            page.PropertyChanged -= OnPageChanged;
            // Nothing to detach when the page was never watched or another page still watches the
            // same node.
            if (!_watchedLocations.Remove(page, out FileObject location) || _watchedLocations.ContainsValue(location))
            {
                return;
            }
            location.PropertyChanged -= OnLocationChanged;
        }

        private void OnLocationChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(FileObject.ScanProgressValue):
                case nameof(FileObject.LiveScanTotals):
                    break;
                default:
                    return;
            }
            if (!(sender is FileObject location))
            {
                return;
            }
            // Several pages may share one node, so each of them gets the report.
            foreach (KeyValuePair<ResultPage, FileObject> entry in _watchedLocations)
            {
                if (entry.Value == location)
                {
                    ReportProgressOf(entry.Key, location);
                }
            }
        }

        private static void ReportProgressOf(ResultPage page, FileObject location)
        {
            if (!page.IsRunning)
            {
                return;
            }
            // ScanProgressValue is 0..100 and ResultPage takes 0..1; a 0 is skipped so a page is
            // not set back to nothing, e.g. 45 reports 0.45.
            if (location.ScanProgressValue > 0)
            {
                page.ReportProgress(location.ScanProgressValue / 100.0);
            }
            if (location.LiveScanTotals is FileObject.ScanTotals totals)
            {
                page.ReportCounts(totals);
            }
        }

        /// <summary>
        /// Detaches from the state manager and from every watched node. Idempotent.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            ApplicationStateManager.Instance.StateChanged -= OnStateChanged;
            _registry.Added -= OnResultAdded;
            _registry.Removed -= OnResultRemoved;
            // Distinct because several pages may share a node, which was subscribed once per node
            // here.
            foreach (FileObject location in _watchedLocations.Values.Distinct())
            {
                location.PropertyChanged -= OnLocationChanged;
            }
            _watchedLocations.Clear();
        }

        /// <summary>
        /// Reads off the nodes whether anything is still walking them: the reading pages stop the
        /// moment the volume they read has no scan running or scheduled.
        /// </summary>
        private void StopReadingWhereDone()
        {
            foreach (ResultPage page in _registry.Results)
            {
                // A page without a location or volume also counts as done, since the comparison
                // with true fails on null.
                if (page.IsReading && page.Location?.GetVolume?.IsScanRunningOrScheduled != true)
                {
                    page.IsReading = false;
                }
            }
        }

        private void OnStateChanged(object sender, ApplicationStateInfo info)
        {
            if (info == null)
            {
                return;
            }
            // Runs on every state change before the state is looked at, so reading stops even when
            // the state maps to no kind.
            StopReadingWhereDone();
            // Idle is the resting state: it ends runs instead of reporting progress.
            if (info.State == ApplicationState.Idle)
            {
                FinishRunning(info);
                return;
            }
            ResultKind? kind = KindOf(info.State);
            if (kind == null)
            {
                return;
            }
            // Two areas can scan at once, so a progress is told to the pages about its drives.
            foreach (ResultPage page in Match(kind.Value, info))
            {
                // Kept snapshots are frozen results and never begin or take progress.
                if (page.IsKeptSnapshot)
                {
                    continue;
                }
                // An analysis never begins here; a scan begins only the pages about its drives, and
                // only while that scan is still the current state.
                if (!page.IsRunning && info.State != ApplicationState.Analyzing
                    && (info.State != ApplicationState.Scanning
                        || ((info.Drives.Count == 0 || ResultReporter.IsAbout(page, info.Drives)) && StillScanning(page))))
                {
                    page.Begin();
                }
                if (page.IsRunning && info.ProgressPercentage is double percent)
                {
                    // ProgressPercentage is 0..100; ResultPage.Fraction is 0..1.
                    page.ReportProgress(percent / 100.0);
                }
            }
        }

        /// <summary>
        /// Whether the current state is still a scan about this page.
        /// </summary>
        private static bool StillScanning(ResultPage page)
        {
            ApplicationStateInfo now = ApplicationStateManager.Instance.CurrentState;
            return now.State == ApplicationState.Scanning
                   && (now.Drives.Count == 0 || ResultReporter.IsAbout(page, now.Drives));
        }

        private static ResultKind? KindOf(ApplicationState state)
        {
            switch (state)
            {
                case ApplicationState.Scanning:
                    return ResultKind.Analysis;
                case ApplicationState.Analyzing:
                    return ResultKind.Analysis;
                case ApplicationState.SearchingDuplicates:
                    // Duplicate searches report through their own command, so the state gives no
                    // kind here.
                    return null;
                case ApplicationState.Searching:
                    return ResultKind.Search;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Pages of this kind that <paramref name="info"/> names when it names any of them,
        /// otherwise every page of the kind.
        /// </summary>
        private List<ResultPage> Match(ResultKind kind, ApplicationStateInfo info)
        {
            List<ResultPage> pages = _registry.Results.Where(r => r.Kind == kind).ToList();
            // With one page or no drives named there is nothing to choose between, so every page
            // of the kind is told.
            if (pages.Count <= 1 || info.Drives.Count == 0)
            {
                return pages;
            }
            List<ResultPage> matched = pages.Where(r => ResultReporter.IsAbout(r, info.Drives)).ToList();
            // When no page is about the named drives, every page of the kind is told rather than
            // none.
            return matched.Count > 0 ? matched : pages;
        }

        private void FinishRunning(ApplicationStateInfo info)
        {
            string summary = BuildSummary(info);
            // A copy, because Finish and DescribeIfSilent may cause pages to be added or closed.
            foreach (ResultPage page in _registry.Results.ToList())
            {
                // These kinds finish through their own reports and are left alone when the
                // application rests.
                switch (page.Kind)
                {
                    case ResultKind.Search:
                    case ResultKind.FilesInUse:
                    case ResultKind.Comparison:
                    case ResultKind.Security:
                        continue;
                }
                if (page.IsKeptSnapshot)
                {
                    page.DescribeIfSilent(page.Location != null ? ScanReport.BuildFacts(page.Location) : string.Empty);
                    continue;
                }
                if (page.IsRunning)
                {
                    // A page whose place is still scanned keeps running.
                    if (!IsStillScanned(page))
                    {
                        page.Finish(summary);
                    }
                    continue;
                }
                // A page that already finished takes the summary when it has none of its own.
                if (page.State == ResultState.Finished)
                {
                    page.DescribeIfSilent(summary);
                }
            }
        }

        /// <summary>
        /// A page whose place has a scan running or scheduled is still walking it, unless the
        /// application has gone back to rest.
        /// </summary>
        private static bool IsStillScanned(ResultPage page)
        {
            if (ApplicationStateManager.Instance.CurrentState.State == ApplicationState.Idle)
            {
                return false;
            }
            return page.Location?.IsScanRunningOrScheduled == true;
        }

        private static string BuildSummary(ApplicationStateInfo info)
        {
            try
            {
                // A failure to build the summary is logged and gives an empty summary, so
                // finishing pages never throws.
                return ScanReport.BuildDetails(info, FileObject.GetScanTotals(info.Drives), false);
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("Could not build a result summary", ex);
                return string.Empty;
            }
        }
    }
}
