using System;
using System.Collections.Generic;
using System.Linq;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Main;

namespace MelsaRa.DiskCommander.WinApp.Logic.Results
{
    /// <summary>
    /// Every analysis and search reports through here. Progress says a page is running and a
    /// summary says it is done; each report is told only to the pages about the drives it names,
    /// so running work belongs to its area. Without a main window there is nothing to report to.
    /// </summary>
    internal static class ResultReporter
    {
        public static void Scanning(IEnumerable<string> drives)
        {
            Report(ResultKind.Analysis, drives, running: true);
        }

        public static void Finished(ResultKind kind, IEnumerable<string> drives, string summary)
        {
            // Empty and null drive names are dropped; with none left, every matched analysis is
            // finished.
            List<string> areas = drives?.Where(d => !string.IsNullOrEmpty(d)).ToList() ?? new List<string>();
            foreach (ResultPage page in Match(kind, drives))
            {
                if (kind == ResultKind.Analysis && areas.Count > 0 && !IsAbout(page, areas))
                {
                    continue;
                }
                if (page.IsKeptSnapshot)
                {
                    page.DescribeIfSilent(page.Location != null ? ScanReport.BuildFacts(page.Location) : string.Empty);
                    continue;
                }
                if (!page.IsRunning)
                {
                    continue;
                }
                if (kind == ResultKind.Analysis)
                {
                    // A page below the scanned area is not the one that ran: it describes itself
                    // rather than taking the run's summary.
                    string own = page.Location?.FullName;
                    // The run's area must contain the page's own folder, e.g. a page on C:\Data
                    // inside a run on C:\ takes the summary, while a page on C:\ under a run on
                    // C:\Data does not.
                    bool inside = own != null && areas.Any(area => IsSameOrInside(area, own));
                    page.Finish(!inside && page.Location is FileObject location
                        ? ScanReport.BuildFacts(location)
                        : summary);
                }
                else
                {
                    page.Finish(summary);
                }
            }
        }

        /// <summary>
        /// For the place a command was told to focus on but which holds no files to find.
        /// </summary>
        public static void FinishedOn(FileObject node, string summary)
        {
            ResultRegistry results = MainWindow.Instance?.Results;
            if (results == null)
            {
                return;
            }
            // Matches the node object itself, not its path, so only pages started on this exact
            // node finish.
            foreach (ResultPage page in results.Results.ToList().Where(r => r.Kind == ResultKind.Analysis && r.Location == node))
            {
                if (page.IsRunning && !page.IsKeptSnapshot)
                {
                    page.Finish(summary);
                }
            }
        }

        public static void Progress(ResultKind kind, IEnumerable<string> drives, double fraction)
        {
            foreach (ResultPage page in Match(kind, drives))
            {
                if (page.IsRunning)
                {
                    page.ReportProgress(fraction);
                }
            }
        }

        public static void Describe(ResultKind kind, IEnumerable<string> drives, string summary)
        {
            foreach (ResultPage page in Match(kind, drives))
            {
                page.Restate(summary);
            }
        }

        /// <summary>
        /// Begins the pages of this kind that the named drives are about, so two of the same kind
        /// running at once are not both told of every report.
        /// </summary>
        /// <param name="running">Whether to announce the run; count-only reports leave that to the command.</param>
        private static void Report(ResultKind kind, IEnumerable<string> drives, bool running)
        {
            List<string> areas = drives?.Where(d => !string.IsNullOrEmpty(d)).ToList() ?? new List<string>();
            foreach (ResultPage page in Match(kind, drives))
            {
                // Count-only reports never begin a page, and pages already running or kept as
                // snapshots are left alone.
                if (!running || page.IsRunning || page.IsKeptSnapshot)
                {
                    continue;
                }
                // An analysis begins only where it is about a drive being scanned.
                if (kind == ResultKind.Analysis && areas.Count > 0 && !IsAbout(page, areas))
                {
                    continue;
                }
                page.Begin();
            }
        }

        internal static bool IsAbout(ResultPage page, IEnumerable<string> drives)
        {
            return IsAbout(page.Location?.FullName, drives);
        }

        /// <summary>
        /// A drive holds every folder on it, so a path belongs to any run on the same path or a
        /// path above it.
        /// </summary>
        internal static bool IsAbout(string path, IEnumerable<string> drives)
        {
            // A page with no location or an empty path belongs to no drive.
            return path != null && path.Length > 0 && drives.Any(d => IsSameOrInside(path, d));
        }

        private static bool IsSameOrInside(string path, string run)
        {
            if (string.IsNullOrEmpty(run))
            {
                return false;
            }
            // Trailing separators are trimmed and a separator is required after the area, so
            // C:\Data\ matches C:\Data but C:\Database does not.
            string folder = path.TrimEnd('\\');
            string area = run.TrimEnd('\\');
            return folder.Equals(area, StringComparison.OrdinalIgnoreCase)
                || folder.StartsWith(area + "\\", StringComparison.OrdinalIgnoreCase);
        }

        private static List<ResultPage> Match(ResultKind kind, IEnumerable<string> drives)
        {
            // Without a main window no page is told anything.
            ResultRegistry results = MainWindow.Instance?.Results;
            if (results == null)
            {
                return new List<ResultPage>();
            }
            List<ResultPage> pages = results.Results.Where(r => r.Kind == kind).ToList();
            if (pages.Count == 0)
            {
                return pages;
            }
            List<string> areas = drives?.Where(d => !string.IsNullOrEmpty(d)).ToList() ?? new List<string>();
            // Without drives to name it, or with a single page, every page of the kind answers.
            if (areas.Count == 0 || pages.Count == 1)
            {
                return pages;
            }
            return pages.Where(r => IsAbout(r, areas)).ToList();
        }
    }
}
