using System;
using System.Collections.Generic;
using System.Threading;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;

namespace MelsaRa.DiskCommander.WinApp.Logic.Results
{
    /// <summary>
    /// One matching row of a result: the kept row itself, its name, its path and the detail
    /// shown with it.
    /// </summary>
    public sealed class ResultRowHit
    {
        public ResultRowHit(ResultPage result, string name, string path, string detail, System.Windows.Media.ImageSource icon = null, object row = null)
        {
            Result = result;
            Name = name ?? string.Empty;
            Path = path ?? string.Empty;
            Detail = detail ?? string.Empty;
            Icon = icon;
            Row = row;
        }

        public ResultPage Result { get; }

        public string Name { get; }

        public string Path { get; }

        public string Detail { get; }

        /// <summary>
        /// The kept row's own file icon, the same one the result grid shows beside its name. Null
        /// when the row has no icon to keep, which keeps the tile's blank placeholder.
        /// </summary>
        public System.Windows.Media.ImageSource Icon { get; }

        /// <summary>
        /// The kept row itself, so a hit can find its own grid.
        /// </summary>
        public object Row { get; }

        /// <summary>
        /// The name of the result the hit belongs to: where it was found, else its path, else its title.
        /// </summary>
        public string ResultName
        {
            get
            {
                if (Result.Where.Length > 0)
                {
                    return Result.Where;
                }
                return Result.LocationPath.Length > 0 ? Result.LocationPath : Result.Title;
            }
        }

        /// <summary>
        /// The row's name, used for sorting.
        /// </summary>
        public string NameForSorting
        {
            get { return Name; }
        }
    }

    /// <summary>
    /// A search over the rows of every kept result, by name and path.
    /// </summary>
    public static class ResultRowSearch
    {
        /// <summary>
        /// The most matches collected; the truncated flag says there were more.
        /// </summary>
        public const int DisplayLimit = 20000;

        public static List<ResultRowHit> Collect(IEnumerable<ResultPage> results, Func<ResultPage, IEnumerable<ResultRowHit>> rowsOf, string term, out bool truncated, out int examined, CancellationToken cancellation = default)
        {
            var hits = new List<ResultRowHit>();
            truncated = false;
            examined = 0;
            // A blank term returns no hits and examines nothing, rather than matching every row.
            if (string.IsNullOrWhiteSpace(term))
            {
                return hits;
            }
            string needle = term.Trim();
            foreach (ResultPage result in results)
            {
                foreach (ResultRowHit hit in rowsOf(result))
                {
                    // Checked per row so a long result stops at once; hits so far are returned,
                    // and truncated stays false.
                    if (cancellation.IsCancellationRequested)
                    {
                        return hits;
                    }
                    examined++;
                    if (Matches(hit, needle))
                    {
                        hits.Add(hit);
                        // At 20000 hits the search stops and sets truncated, even if no further
                        // row would have matched.
                        if (hits.Count >= DisplayLimit)
                        {
                            truncated = true;
                            return hits;
                        }
                    }
                }
            }
            return hits;
        }

        private static bool Matches(ResultRowHit hit, string needle)
        {
            // Matching is by substring in the current culture, ignoring case, on name or path but
            // not detail.
            return hit.Name.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
                || hit.Path.Contains(needle, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
