using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.Logic.Results
{
    /// <summary>
    /// The cap counts each command's rows rather than tabs: the Pass rows of one run are one result,
    /// so closing them together must not let a single run flush the rest out.
    /// </summary>
    public sealed class ResultRegistry : ObservableObject
    {
        public const int DefaultCap = 8;

        private readonly ObservableCollection<ResultPage> _results = new ObservableCollection<ResultPage>();

        public ResultRegistry(int cap = DefaultCap)
        {
            // A cap below one falls back to the default rather than evicting every row as soon as
            // it is added; 0 or -5 both give 8.
            Cap = cap < 1 ? DefaultCap : cap;
            Results = new ReadOnlyObservableCollection<ResultPage>(_results);
        }

        public int Cap { get; }

        public ReadOnlyObservableCollection<ResultPage> Results { get; }

        public bool HasResults => _results.Count > 0;

        public int RunningCount => _results.Count(r => r.IsRunning);

        /// <summary>
        /// A node refreshed on its own must not stay off every result hanging below it: the scan
        /// replaced the nodes, so each page is re-pointed at the loaded node synchronously. Pages
        /// that have left the tree entirely keep the node they were found with.
        /// </summary>
        internal void RebindBelow(FileObject root)
        {
            // Iterates a copy because Rebind raises property changes whose handlers may touch the
            // collection.
            foreach (ResultPage page in _results.ToList())
            {
                FileObject held = page.Location;
                // The root itself and pages outside its subtree are left alone; only nodes
                // strictly below the refreshed root are re-pointed.
                if (held == null || held == root || !held.IsChildOf(root))
                {
                    continue;
                }

                FileObject found = root.FindLoaded(held.FullPath);
                // A page is re-pointed only when the loaded tree holds a different object at the
                // same path; a miss keeps the old node.
                if (found != null && found != held)
                {
                    page.Rebind(found);
                }
            }
        }

        public event EventHandler<ResultPage> Added;

        public event EventHandler<ResultPage> Removed;

        public event EventHandler<IReadOnlyList<ResultPage>> Evicted;

        /// <summary>
        /// Pass pages of one result travel as one row; every other page is a row of its own.
        /// The Marked row goes last.
        /// </summary>
        internal static List<List<ResultPage>> Rows(IEnumerable<ResultPage> results)
        {
            var rows = new List<List<ResultPage>>();
            // Only the last Marked page seen is kept as the trailing row, so there is at most one
            // Marked row.
            ResultPage marked = null;
            foreach (ResultPage page in results)
            {
                if (page.Kind == ResultKind.Marked)
                {
                    marked = page;
                    continue;
                }

                // A Pass page joins the first earlier Pass row of the same result; any page that
                // is not a Pass always starts a row of its own.
                List<ResultPage> row = FreeUpSpace.IsPass(page.Kind)
                    ? rows.FirstOrDefault(row => FreeUpSpace.IsPass(row[0].Kind) && FreeUpSpace.SameResult(row[0], page))
                    : null;
                if (row == null)
                {
                    rows.Add(new List<ResultPage> { page });
                }
                else
                {
                    row.Add(page);
                }
            }
            if (marked != null)
            {
                rows.Add(new List<ResultPage> { marked });
            }
            return rows;
        }

        public ResultPage Find(ResultKind kind, FileObject location, ResultParameters parameters)
        {
            // A null location is searched by empty path, which SamePlace never matches by path,
            // only by object identity.
            return Find(kind, location, location?.FullPath ?? string.Empty, parameters);
        }

        /// <summary>
        /// Returns null when no such result exists. Folder bars ask this for every folder
        /// they draw, so it must not create what it does not find.
        /// </summary>
        internal ResultPage FindAbout(ResultKind kind, FileObject location)
        {
            string path = location?.FullPath ?? string.Empty;
            // Takes the most recently added match, so a newer result about the same place wins
            // over an older stale one.
            return _results.LastOrDefault(r => r.Kind == kind && SamePlace(r, location, path));
        }

        /// <summary>
        /// The result about this folder. Other pages go in order of distance: a folder may sit
        /// under more than one result, and this is how each bar finds the one that explains it.
        /// </summary>
        internal ResultPage FindAround(ResultKind kind, FileObject folder, ResultPage preferred = null)
        {
            // The preferred page counts only while it is still registered, of the right kind, and
            // about this folder or one above it.
            if (preferred != null && preferred.Kind == kind && _results.Contains(preferred) && Covers(preferred, folder))
            {
                return preferred;
            }
            // Walks from the folder up to its root, so the nearest result above wins over any
            // further up.
            for (FileObject place = folder; place != null; place = place.Parent)
            {
                ResultPage found = FindAbout(kind, place);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal static bool Covers(ResultPage page, FileObject folder)
        {
            for (FileObject place = folder; place != null; place = place.Parent)
            {
                if (SamePlace(page, place, place.FullPath))
                {
                    return true;
                }
            }
            return false;
        }

        internal ResultPage Find(ResultKind kind, FileObject location, string path, ResultParameters parameters)
        {
            // Unlike FindAbout this also requires equal parameters, so the same place searched two
            // ways gives two pages.
            return _results.FirstOrDefault(r => r.Kind == kind && r.Parameters == parameters && SamePlace(r, location, path));
        }

        /// <summary>
        /// The object's own rows for a virtual place: an image or a backup has not derived the path
        /// when its nodes are built, which leaves whole branches unreachable by path.
        /// </summary>
        private static string FileOf(FileObject place)
        {
            // Only virtual, disk image and backup nodes have a file of their own; every ordinary
            // node yields null.
            if (place == null || (!place.IsVirtual && !place.IsDiskImage && !place.IsDiskBackup))
            {
                return null;
            }
            return place.AbstractRootVolume?.DatabasePath;
        }

        private static bool SamePlace(ResultPage page, FileObject location, string path)
        {
            // The same object always matches, even a null location against a page with no
            // location.
            if (page.Location == location)
            {
                return true;
            }

            string pageFile = FileOf(page.Location);
            string placeFile = FileOf(location);
            // When either side lives in a file, paths alone are not enough: two images can hold
            // the same path.
            if (pageFile != null || placeFile != null)
            {
                // A virtual place matches only another place in the same file at the same path.
                return pageFile != null && placeFile != null
                    && string.Equals(pageFile, placeFile, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(page.LocationPath, path, StringComparison.OrdinalIgnoreCase);
            }
            // Two empty paths never match, so pages without a place are not merged into one.
            return path.Length > 0 && page.LocationPath.Length > 0
                && string.Equals(page.LocationPath, path, StringComparison.OrdinalIgnoreCase);
        }

        public ResultPage Start(ResultKind kind, FileObject location, ResultParameters parameters)
        {
            return Start(kind, location, location?.FullPath ?? string.Empty, parameters);
        }

        /// <summary>
        /// Keyed by the path the object stands for — not the object alone, because the same folder is
        /// several different objects: Folders, Files and Summary each hold their own copy, so an
        /// object key re-scans on every switch between them.
        /// </summary>
        internal ResultPage Start(ResultKind kind, FileObject location, string path, ResultParameters parameters)
        {
            ResultPage existing = Find(kind, location, path, parameters);
            if (existing != null)
            {
                // Re-pointing at the caller's object lets a Folders, Files or Summary copy reuse
                // the page found through another copy.
                existing.Rebind(location);
                existing.Touch();
                return existing;
            }

            // Only analyses go stale: every other kind names exactly the search or command that
            // made it.
            if (kind == ResultKind.Analysis)
            {
                foreach (ResultPage earlier in _results.Where(r => r.Kind == kind && SamePlace(r, location, path)))
                {
                    earlier.MarkStale();
                }
            }

            // The new page is added before eviction so it is counted against the cap, and MayEvict
            // spares it by identity.
            var page = new ResultPage(kind, location, path, parameters);
            _results.Add(page);
            RaisePropertyChanged(nameof(HasResults));
            Added?.Invoke(this, page);
            // Raised after Added so listeners see the new page before any row it pushes out is
            // closed.
            Evict(page);
            return page;
        }

        public void Close(ResultPage page)
        {
            // Closing a page that is null or already gone does nothing, so evicting and a user
            // close may overlap.
            if (page == null || !_results.Remove(page))
            {
                return;
            }
            // Cancelled only after removal, so listeners of Removed see a page no longer in
            // Results.
            page.Cancel();
            RaisePropertyChanged(nameof(HasResults));
            Removed?.Invoke(this, page);
        }

        /// <summary>
        /// Over the cap, the least recently shown evictable row goes (a run's Pass pages go as one);
        /// rows holding a saved page do not count.
        /// </summary>
        private void Evict(ResultPage started)
        {
            // Rows holding any saved page are dropped before counting, so saved work never fills
            // the cap.
            var open = Rows(_results).Where(row => !row.Any(page => page.IsSaved)).ToList();
            while (open.Count > Cap)
            {
                // A row is ranked by its most recently shown page, so one recent Pass page keeps
                // its whole run.
                var row = open
                    .Where(row => row.All(page => MayEvict(page, started)))
                    .OrderBy(row => row.Max(page => page.LastShown))
                    .FirstOrDefault();
                // When every row over the cap is running, shown or otherwise kept, the list stays
                // over the cap rather than closing them.
                if (row == null)
                {
                    return;
                }
                // Removed from the working list as well, otherwise the loop would count the closed
                // row again.
                open.Remove(row);
                foreach (ResultPage page in row)
                {
                    Close(page);
                }
                Evicted?.Invoke(this, row);
            }
        }

        /// <summary>
        /// The page just started, saved, running and shown pages and the Marked page are kept.
        /// </summary>
        private static bool MayEvict(ResultPage page, ResultPage started)
        {
            // Saved is checked here too though such rows were filtered out, so the rule holds for
            // any caller.
            return page != started && !page.IsSaved && !page.IsRunning && !page.IsShown
                && page.Kind != ResultKind.Marked;
        }
    }
}
