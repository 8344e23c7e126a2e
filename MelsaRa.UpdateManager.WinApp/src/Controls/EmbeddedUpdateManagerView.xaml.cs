/*
 * Holds the small result types and helpers that the update manager view passes between its
 * history, scan and file-collection steps, along with the sort order for installed update rows.
 * The comparer puts the newest installs first and breaks ties by title and then by key, so the
 * order is stable.
 */
using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using System.Collections;
using System.Diagnostics.Tracing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls;

public partial class UpdateManagerView : IUpdateManagerCallbacks
{
    /// <summary>
    /// The Histories and Other properties are init-only and sit outside the positional parameters,
    /// so callers set them separately after construction.
    /// </summary>
    sealed record HistoryResult(
        EngineResult<HistoryView> View,
        IReadOnlyList<string> Messages)
    {
        public IReadOnlyList<HistoryTargetSummary> Histories { get; init; }
        public HistoryTargetSummary Other { get; init; }
    }

    /// <summary>
    /// This reads _plan, so a plan must be assigned before it is called.
    /// </summary>
    private bool IsMatchingHistoryEntry(BatchSummary batch) {
        return batch.BatchId == _plan.BatchId;
    }

    sealed record ScanResult(
        EngineResult<InstalledUpdateList> Rows,
        EngineResult<InstalledUpdateList> Details,
        LiveRestartState Restart,
        WuStatus WuStatus)
    {
    }

    sealed class InstalledRowComparer :
        IComparer,
        IComparer<InstalledUpdateRow>
    {
        public static InstalledRowComparer Instance { get; } = new();

        /// <summary>
        /// The `as` casts turn any object that is not a row into null, which makes it sort last.
        /// </summary>
        public int Compare(object? x, object? y) {
            return Compare(
                x as InstalledUpdateRow,
                y as InstalledUpdateRow
            );
        }

        public int Compare(
            InstalledUpdateRow? x,
            InstalledUpdateRow? y
        ) {
            if (ReferenceEquals(x, y)) {
                return 0;
            }

            // A null row sorts after any non-null row.
            if (x is null || y is null) {
                return x is null ? 1 : -1;
            }

            // The arguments are swapped so that later times come first; if x was installed at
            // 14:00 and y at 13:00, the result is negative and x goes first. Nullable.Compare
            // ranks null below any value, so undated rows follow dated ones.
            var result = Nullable.Compare(
                y.InstallTimeLocal,
                x.InstallTimeLocal
            );

            if (result != 0) {
                return result;
            }

            var titleResult =
                string.Compare(
                    x.Title,
                    y.Title,
                    StringComparison.CurrentCultureIgnoreCase
                );

            if (titleResult != 0) {
                return titleResult;
            }

            // The ordinal key comparison is the last tie-break, for rows with equal times and
            // titles.
            return string.Compare(
                x.ItemKey,
                y.ItemKey,
                StringComparison.OrdinalIgnoreCase
            );
        }
    }

    sealed record CollectResult(
        IReadOnlyList<(string Path, long Size)> Files,
        int Ignored,
        string EmptyFolder);

    /// <summary>
    /// A null value yields false, and an empty part matches any non-null value.
    /// </summary>
    internal static bool MatchesIgnoreCase(
        string? value,
        string part
    ) {
        return value?.Contains(
            part,
            StringComparison.CurrentCultureIgnoreCase
        ) ?? false;
    }
}
