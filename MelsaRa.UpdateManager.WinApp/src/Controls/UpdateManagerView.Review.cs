/*
 * Builds and tears down the Review step. BuildInstallReviewRows fills _reviewRows with the same
 * row objects held in _queueRows, numbers the staged files in planner order and lists the rest
 * after them. ApplyFlowHeader and UpdateReviewSelectionBar refresh the header, cautions and
 * selection bar, but only while the step is Review. LeaveReview resets the run state and order
 * numbers on those shared rows and clears the review-only fields, so nothing from Review leaks
 * back into the queue view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls
{
    public partial class UpdateManagerView
    {
        // Review rows in install order, fed from the same queue rows
        // so the checkbox state is shared both ways.
        private void BuildInstallReviewRows()
        {
            // Only selectable rows that carry Info are ordered and numbered; every other queue row
            // is appended later without a number.
            var fileRows = _queueRows.Where(row => row.IsSelectable && row.Info != null).ToList();
            // Maps planner output back to rows, ignoring case. If two rows share a path the last
            // one wins, and the other is picked up by the AddRange below.
            var byPath = new Dictionary<string, PackageFileRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in fileRows)
            {
                byPath[row.Info.FilePath] = row;
            }
            // Review rows are already the staged files, so ordering is the
            // engine planner's - the counter reflects the real install order.
            var orderedInfos = InstallOrderPlanner.Order(fileRows.Select(row => row.Info).ToList());
            var orderedRows = new List<PackageFileRow>();
            foreach (var info in orderedInfos)
            {
                // The Contains check keeps a row from being added twice when the planner returns
                // the same path more than once.
                if (byPath.TryGetValue(info.FilePath, out var orderedRow) && !orderedRows.Contains(orderedRow))
                {
                    orderedRows.Add(orderedRow);
                }
            }
            // Rows the planner did not return keep their queue order at the end, so every file row
            // still gets a number.
            orderedRows.AddRange(fileRows.Where(row => !orderedRows.Contains(row)));
            // The hint is raised when the planner reorders anything or a row is flagged as moved.
            // For example, queue A,B with planner order B,A gives [B,A], which does not match
            // [A,B].
            _installOrderHint = !orderedRows.SequenceEqual(fileRows) || orderedRows.Any(row => row.IsOrderMoved);

            var counter = 0;
            foreach (var row in orderedRows)
            {
                // Numbering starts at 1 for the first row in install order.
                row.OrderNumber = ++counter;
                _reviewRows.Add(row);
            }

            // Non-selectable rows and rows without Info follow the numbered ones, with their order
            // number cleared.
            foreach (var row in _queueRows.Where(row => !orderedRows.Contains(row)))
            {
                row.OrderNumber = null;
                _reviewRows.Add(row);
            }

            // On a read-only target every ordered row is unchecked. _bulkSelection is reset in
            // finally even if a setter throws.
            if (_target != null && _target.IsReadOnly)
            {
                _bulkSelection = true;
                try
                {
                    foreach (var row in orderedRows)
                    {
                        row.IsChecked = false;
                    }
                }
                finally
                {
                    _bulkSelection = false;
                }
            }
        }

        private void LeaveReview()
        {
            // Rows are shared with the queue, so their operation state and order number must be
            // reset before the list is dropped.
            foreach (var row in _reviewRows)
            {
                if (row is OperationRowBase operationRow)
                {
                    operationRow.ResetOperation();
                }
                if (row is PackageFileRow fileRow)
                {
                    fileRow.OrderNumber = null;
                }
            }

            // A finished History plan is no longer current, so it must not
            // seed a navigation back into Review.
            if (_task == UmTask.History)
            {
                _plan = null;
            }
            _reviewRows.Clear();
            _flowTarget = null;
            _cautions = Array.Empty<CautionItem>();
            CautionList.ItemsSource = null;
            ResetLicenseConsent();
        }

        private void ApplyFlowHeader(FlowStep step, ChromeInput input)
        {
            // The target line is refreshed on every step, falling back from _flowTarget to _target
            // and then to an empty string.
            FlowTargetText.Text = (_flowTarget ?? _target)?.FlowLine ?? string.Empty;
            if (step != FlowStep.Review)
            {
                return;
            }

            var (title, text) = ChromeRules.ResolveReviewHeader(input);
            FlowTitle.Text = title;
            FlowText.Text = text;
            var cautions = ChromeRules.ResolveCautions(input);
            // ItemsSource is reassigned only when the caution sequence changes, so an unchanged
            // list is not rebuilt on every refresh.
            if (!cautions.SequenceEqual(_cautions))
            {
                _cautions = cautions;
                CautionList.ItemsSource = cautions;
            }
        }

        private void UpdateReviewSelectionBar(FlowStep step, bool busy, bool writable)
        {
            if (step != FlowStep.Review)
            {
                return;
            }
            var rows = _reviewRows.Where(row => row.IsSelectable).ToList();
            // The flag is held while the tri-state value is written and is dropped in finally.
            _syncingControls = true;
            try
            {
                ReviewAll.IsChecked = AllState(rows);
            }
            finally
            {
                _syncingControls = false;
            }
            // The header box is enabled only when not busy and at least one selectable row can
            // toggle.
            ReviewAll.IsEnabled = !busy && rows.Count > 0 && rows.Any(row => row.CanToggle);
            ReviewSelectedText.Text = CountText.Selected(rows.Count(row => row.IsChecked));

            var isWindowsUpdate = _task == UmTask.WindowsUpdate;
            WuDownloadSizeText.Visibility = isWindowsUpdate ? Visibility.Visible : Visibility.Collapsed;
            if (isWindowsUpdate)
            {
                // Sums only checked Windows Update rows, with negative sizes counted as 0. For
                // example, sizes 100 and -1 give 100.
                var bytes = rows.OfType<AvailableUpdateRow>()
                    .Where(row => row.IsChecked)
                    .Sum(row => Math.Max(row.SizeBytes, 0L));
                WuDownloadSizeText.Text = string.Format(CultureInfo.CurrentCulture,
                    Properties.Resources.Wu_DownloadSize_Format,
                    Converter.ConvertBytes(bytes, 2, false) ?? string.Empty);
            }
        }
    }
}
