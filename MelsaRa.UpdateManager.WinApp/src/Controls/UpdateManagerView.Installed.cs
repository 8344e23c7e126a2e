/*
 * Lists a target's installed updates, lets the user filter and select them, removes or exports
 * them, and handles the package queue buttons. StartScan hands StartWorker a job that reads the
 * plain list, then the detailed list, then (on a live target only) the restart and Windows Update
 * state, and stores each part in one ScanResult. FinishScan picks the best part and folds it into
 * the rows through ApplyInstalledList. Rows are kept in _installedRows and indexed by package name
 * in _installedByName, and both must change together. CollectPackages resolves chosen paths into
 * package files in a worker and hands a CollectResult to FinishCollect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.UpdateManager.Library;
using MelsaRa.Shared.UpdateManager.Library.Export;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;

namespace MelsaRa.UpdateManager.WinApp.UI.Controls;

/// <summary>The Installed updates step — its scan, list, filter, selection bar, remove and export — and the Packages queue actions.</summary>
public partial class UpdateManagerView
{
    #region Installed updates step

    /// <summary>
    /// detailsOnly skips the plain pass and re-reads only the detailed list. A busy view or an
    /// unavailable target makes the call do nothing.
    /// </summary>
    private void StartScan(bool detailsOnly)
    {
        if (IsBusy || _target is not { IsAvailable: true } target) { return; }
        // Drops the previous load error so it does not stay on screen while the new scan runs.
        _loadErrors.Remove(UmTask.Installed);
        StartWorker(BusyKind.Scan, target, Properties.Resources.Installed_Scanning,
            context =>
            {
                // All four parts start null, and FinishScan decides what to show from which parts
                // got filled in.
                var result = new ScanResult(Rows: null, Details: null, Restart: null, WuStatus: null);
                var plainRows = new InstalledUpdateQuery { LoadDetails = false };
                if (!detailsOnly)
                {
                    // The plain pass without details gives the list first, so rows can appear
                    // before the slower detailed pass finishes.
                    var rows = _engine.GetInstalledUpdates(target.Target, plainRows, context.Cancel);
                    result = result with { Rows = rows };
                    // The result is published after every step, so a cancelled or failing scan
                    // still hands FinishScan whatever it finished.
                    context.Result = result;
                    if (!rows.Success || rows.Value is not { } list) { return; }
                    // The job runs off the UI thread, so the rows are updated through the
                    // dispatcher. The check drops the update if another worker has started or the
                    // target generation has changed since it was queued.
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (IsCurrentContext(context) && context.Generation == _targetGeneration) { ApplyInstalledList(list, target); }
                    });
                }
                if (!context.Cancel.IsCancellationRequested)
                {
                    // The detailed pass also runs after a failed plain pass and stops only on
                    // cancellation.
                    result = result with { Details = _engine.GetInstalledUpdates(target.Target, new InstalledUpdateQuery { LoadDetails = true, RefreshDetails = false }, context.Cancel) };
                    context.Result = result;
                }
                if (target.IsLive)
                {
                    if (!context.Cancel.IsCancellationRequested)
                    {
                        // When a value is null, FinishScan keeps the previous restart and Windows
                        // Update values through ??.
                        result = result with { Restart = _engine.GetLiveRestartState().Value, WuStatus = _engine.GetWindowsUpdateStatus().Value };
                        context.Result = result;
                    }
                }
            },
            context => FinishScan(context));
    }

    /// <summary>
    /// A successful detailed list wins over the plain list. With neither, a failed plain read
    /// becomes either a stale mark or a load error. A detailsOnly run whose details failed keeps
    /// the current rows and only flags the details as incomplete.
    /// </summary>
    private void FinishScan(WorkerContext context)
    {
        // Every row's activity marker is cleared first, even on the early returns below.
        foreach (var row in _installedRows) { row.IsActive = false; }
        // A worker that set no ScanResult, or ran without a target, leaves the rows as they are
        // and only marks them stale.
        if (context.Result is not ScanResult result || context.Target is not { } target)
        {
            _installedStale = true;
            return;
        }
        _liveRestart = result.Restart ?? _liveRestart;
        _wuStatus = result.WuStatus ?? _wuStatus;
        if (result.Details is { Success: true, Value: { } details })
        {
            ApplyInstalledList(details, target);
            _installedList = details;
            _detailsIncomplete = !details.DetailsComplete;
            _installedStale = false;
            return;
        }
        // Reached when the details pass was skipped by cancellation or failed, so the plain rows
        // are shown as they are.
        if (result.Rows is { Success: true, Value: { } list })
        {
            ApplyInstalledList(list, target);
            _installedList = list;
            _detailsIncomplete = !list.DetailsComplete;
            _installedStale = false;
            return;
        }
        // Rows is null only in a detailsOnly run, because a full scan sets it before any early
        // return.
        if (result.Rows is { } failed)
        {
            if (failed.Outcome == OperationOutcome.Cancelled)
            {
                // A scan that stops on the way is incomplete — never mistaken for installed updates.
                Internals.Log?.Info("Reading the installed updates was cancelled before the list was complete.");
                _installedStale = true;
                return;
            }
            // A real failure empties the list so that rows from an earlier read are not shown as
            // current, and then records the error shown for the Installed step.
            ClearInstalledRows();
            _loadErrors[UmTask.Installed] = ChromeRules.LoadError(UmTask.Installed, failed, target.Target.DisplayPath, target.InSentenceName);
            _installedStale = true;
        }
        else
        {
            // detailsOnly run whose details pass failed or was cancelled: the existing rows stay
            // and are only flagged as incomplete.
            _detailsIncomplete = true;
        }
    }

    /// <summary>Folds a full installed-updates list into the displayed rows, in place, by package name.</summary>
    private void ApplyInstalledList(InstalledUpdateList list, TargetItem target)
    {
        // Package names match ignoring case. If two updates share a name, the later one wins.
        var byName = new Dictionary<string, InstalledUpdate>(StringComparer.OrdinalIgnoreCase);
        foreach (var update in list.Updates) { byName[update.PackageName] = update; }
        // ToList takes a snapshot so that rows can be removed while iterating. A row is gone when
        // its ItemKey has no package in the new list.
        foreach (var gone in _installedRows.Where(row => !byName.ContainsKey(row.ItemKey)).ToList())
        {
            _installedRows.Remove(gone);
            _installedByName.Remove(gone.ItemKey);
        }
        // Each row is given this lookup into the new list, both when it is built and when it is
        // updated.
        InstalledUpdate? Lookup(string name) => byName.GetValueOrDefault(name);
        foreach (var update in byName.Values)
        {
            // An existing row is updated in place, so the same object stays in the collection
            // instead of being replaced.
            if (_installedByName.TryGetValue(update.PackageName, out var existing)) { existing.Apply(update, Lookup); continue; }
            var added = new InstalledUpdateRow(update, target.IsLive, Lookup);
            TrackRow(added);
            _installedRows.Add(added);
            _installedByName[update.PackageName] = added;
        }
        // The filter, OS refinement and chrome run only after the row set is complete, so they see
        // the new rows.
        _installedLoaded = true;
        ApplyInstalledFilter();
        RefineTargetOs(target, list.Os);
        UpdateChrome();
    }

    private void ClearInstalledRows()
    {
        _installedRows.Clear();
        _installedByName.Clear();
        _installedList = null;
        _installedLoaded = false;
        _detailsIncomplete = false;
        // The active row is dropped only when it is an installed row, so an active row from
        // another list survives.
        if (_activeRow is InstalledUpdateRow) { _activeRow = null; }
    }

    /// <summary>
    /// Superseded and partially installed packages are hidden unless the checkbox is ticked. The
    /// text is trimmed and matched against KB number, title or key, and empty text matches all. For
    /// example "  kb50 " is searched as "kb50".
    /// </summary>
    private bool MatchesInstalledFilter(InstalledUpdateRow row)
    {
        if (ShowSuperseded.IsChecked != true
            && row.PackageState is PackageState.Superseded or PackageState.PartiallyInstalled)
        {
            return false;
        }
        var text = _installedFilterText.Trim();
        return text.Length == 0
               || MatchesIgnoreCase(row.KbNumber, text)
               || MatchesIgnoreCase(row.Title, text)
               || MatchesIgnoreCase(row.ItemKey, text);
    }

    private void ApplyInstalledFilter()
    {
        // Hidden rows are flagged rather than removed, and Refresh makes the view apply the flags.
        foreach (var row in _installedRows) { row.IsHiddenByView = !MatchesInstalledFilter(row); }
        _installedView.Refresh();
    }

    private void InstalledFilter_ApplyFilter(object sender, RoutedEventArgs e)
    {
        var text = InstalledFilter.FilterText ?? string.Empty;
        // An ordinal comparison skips the work when the text is unchanged, and a change of case
        // counts as a change.
        if (string.Equals(text, _installedFilterText, StringComparison.Ordinal)) { return; }
        _installedFilterText = text;
        ClearTransientNotice();
        ApplyInstalledFilter();
        UpdateChrome();
    }

    private void ShowSuperseded_Changed(object sender, RoutedEventArgs e)
    {
        // _syncingControls is set while code sets controls, so those changes are not saved as user
        // choices.
        if (_syncingControls || _settings is null) { return; }
        _settings.ShowSupersededUpdates = ShowSuperseded.IsChecked == true;
        _settings.Save(true);
        ClearTransientNotice();
        ApplyInstalledFilter();
        UpdateChrome();
    }

    private void InstalledAll_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) { return; }
        // Only rows visible under the filter and toggleable count. If any of them is unchecked,
        // all get checked, otherwise all get unchecked. With three rows of which two are checked,
        // all three end up checked.
        var rows = _installedRows.Where(row => row.IsSelectable && row.CanToggle && MatchesInstalledFilter(row)).Cast<IOperationRow>().ToList();
        var nowChecked = rows.Any(row => !row.IsChecked);
        SetChecked(rows, nowChecked);
    }

    /// <summary>Reflects the installed rows' selection under the filter in the Installed selection bar.</summary>
    private void UpdateInstalledSelectionBar(bool busy, bool writable)
    {
        // This set leaves out CanToggle, unlike InstalledAll_Click, so rows that cannot be toggled
        // still count toward the bar's state.
        var rows = _installedRows.Where(row => row.IsSelectable && MatchesInstalledFilter(row)).Cast<IOperationRow>().ToList();
        // The flag is raised while IsChecked is set from code, and the finally lowers it even if
        // the assignment throws.
        _syncingControls = true;
        try { InstalledAll.IsChecked = AllState(rows); }
        finally { _syncingControls = false; }
        InstalledAll.IsEnabled = !busy && writable && rows.Count > 0;
        // The count includes checked rows that the filter currently hides.
        var selected = _installedRows.Count(row => row.IsChecked && row.IsSelectable);
        InstalledSelectedText.Text = selected > 0 ? CountText.Selected(selected) : string.Empty;
    }

    // ----- installed item buttons -----

    private void InstalledList_Click(object sender, RoutedEventArgs e)
    {
        // A single routed handler serves every button in the list and tells them apart by the
        // button's Name.
        if (e.OriginalSource is not Button { DataContext: InstalledUpdateRow row } button) { return; }
        e.Handled = true;
        switch (button.Name)
        {
            case "ExpandButton":
                row.IsExpanded = !row.IsExpanded;
                break;
            // Without a KbUrl no case matches and nothing opens, but the click is still marked
            // handled.
            case "OpenKbButton" when row.KbUrl is { } url:
                ShellLaunch.OpenUrl(url);
                break;
            case "CopyDetailsButton":
                _ = ClipboardEx.CopyTo(row.GetDetailsText(), false);
                break;
            // Removing a single row works only in the Select step: every other row is unchecked,
            // this row is checked, and the flow moves to Review.
            case "RemoveThisButton":
                if (IsBusy || CurrentStep != FlowStep.Select || !row.CanRemoveThis) { return; }
                ClearTransientNotice();
                SetChecked(_installedRows.Where(other => !ReferenceEquals(other, row)), false);
                row.IsChecked = true;
                GoToStep(FlowStep.Review);
                break;
        }
    }

    // ----- remove and export -----

    private void StartRemove()
    {
        // The rows to remove come from _reviewRows, which is the list the user confirmed, and not
        // from the installed list.
        var rows = _reviewRows.Where(row => row.IsChecked && row.IsSelectable).ToList();
        var names = rows.Select(row => row.ItemKey).ToList();
        StartRun(BusyKind.Remove, rows,
            context => _engine.RemoveUpdates(context.Target!.Target, names, new RemoveOptions { ContinueOnError = true }, context.Stop), null);
    }

    private void ExportInstalled()
    {
        // The last applied list is read once into a local, so the export lambda formats that
        // snapshot even if a rescan replaces _installedList.
        var list = _installedList;
        if (list is null || _target is not { } target) { return; }
        var ask = AskExportFile(Properties.Resources.Export_Title, Properties.Resources.Export_FileName_Format, TargetTexts.ExportShortName(target.Target));
        // The pattern accepts only a non-null tuple with a non-null path and unpacks the format.
        if (ask is not ({ } path, var exportFormat)) { return; }
        WriteExport(() => UpdateExporter.Format(list, exportFormat), path, exportFormat, Properties.Resources.Export_What_Installed);
    }

    private (string Path, ExportFormat Format)? AskExportFile(string title, string fileNameFormat, string shortName)
    {
        // The suggested name fills the format with the target's short name and today's date in
        // invariant yyyy-MM-dd form.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title,
            Filter = Properties.Resources.Export_Filter,
            FilterIndex = 1,
            FileName = string.Format(System.Globalization.CultureInfo.CurrentCulture, fileNameFormat, shortName,
                DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true || string.IsNullOrWhiteSpace(dialog.FileName)) { return null; }
        // FilterIndex is one-based: index 2 means JSON, and every other index means CSV.
        var format = dialog.FilterIndex == 2 ? ExportFormat.Json : ExportFormat.Csv;
        var path = dialog.FileName;
        var extension = System.IO.Path.GetExtension(path);
        // A name without .csv or .json gets the chosen extension added, so "report" becomes
        // "report.json" and "report.txt" becomes "report.txt.csv". The dialog's overwrite prompt
        // covered only the typed name, so the longer name is checked again.
        if (!extension.Equals(".csv", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            path += format == ExportFormat.Json ? ".json" : ".csv";
            if (System.IO.File.Exists(path))
            {
                var overwrite = MessageBoxEx.Show(
                    string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Export_Overwrite_Format, System.IO.Path.GetFileName(path)),
                    Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Warning, false);
                if (overwrite != MessageBoxResult.Yes) { return null; }
            }
        }
        return (path, format);
    }

    /// <summary>Builds an export and writes it to a file, then offers to reveal it.</summary>
    private void WriteExport(Func<string> format, string path, ExportFormat exportFormat, string what)
    {
        // failure stays null when formatting or writing throws, and a null result is reported the
        // same way as an unsuccessful one.
        EngineResult? failure = null;
        using (new WaitCursor())
        {
            try { failure = UpdateExporter.WriteToFile(format(), path, exportFormat); }
            catch (Exception ex)
            {
                Internals.Log?.Error(ex, "Exporting to '{0}' failed", path);
                RecordDiagnostic(ex.ToString());
            }
        }
        if (failure is not { Success: true })
        {
            var exportFailed = string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Export_Failed, path);
            // DetailText may return null, and then the plain message is shown.
            ShowError(ItemTexts.DetailText(exportFailed, failure?.ErrorCode) ?? exportFailed);
            return;
        }
        Internals.Log?.Info("Exported to '{0}' ({1}).", path, exportFormat);
        // The notice offers an action that opens the folder with the exported file selected.
        SetTransientNotice(Models.NoticeGlyph.Done, string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Notice_Exported_Format, what, path),
            Properties.Resources.Notice_OpenFolder, () => ShellLaunch.OpenFolderAndSelect(path));
    }
    #endregion

    #region Packages step — collecting and the queue actions

    // ----- the queue actions -----

    private void AddFilesButton_Click(object sender, RoutedEventArgs e)
    {
        // Queue actions are ignored while a worker runs.
        if (IsBusy) { return; }
        ClearTransientNotice();
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Properties.Resources.Packages_FileDialog_Title,
            Filter = Properties.Resources.Packages_FileFilter,
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true && dialog.FileNames.Length > 0) { CollectPackages(dialog.FileNames); }
    }

    private void AddFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) { return; }
        ClearTransientNotice();
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Properties.Resources.Packages_FolderDialog_Title,
            Multiselect = false
        };
        // A single chosen folder is passed as a one-item list.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true && !string.IsNullOrEmpty(dialog.FolderName)) { CollectPackages([dialog.FolderName]); }
    }

    private void ClearListButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) { return; }
        ClearTransientNotice();
        _queueRows.Clear();
        UpdateChrome();
    }

    private void PackageList_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not Button { Name: "RemoveFromQueueButton", DataContext: PackageFileRow row }) { return; }
        e.Handled = true;
        // The click is already marked handled, so while busy or outside the Select step it neither
        // bubbles nor removes the row.
        if (IsBusy || CurrentStep != FlowStep.Select) { return; }
        ClearTransientNotice();
        _queueRows.Remove(row);
        UpdateChrome();
    }

    /// <summary>Resolves the dropped or chosen paths to a flat list of real .msu / .cab files off the UI thread.</summary>
    private void CollectPackages(IReadOnlyList<string> paths)
    {
        // Blank entries are dropped, and no worker starts when nothing is left.
        var roots = paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        if (roots.Count == 0) { return; }
        StartWorker(BusyKind.Collect, null, Properties.Resources.Packages_Collecting,
            context =>
            {
                var files = UpdateManagerEngine.CollectPackageFiles(roots, true);
                // The set makes the per-file membership checks below ignore case.
                var existing = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
                var emptyFolders = 0;
                string? subfolderNote = null;
                foreach (var input in roots)
                {
                    var full = FullPathOrSelf(input);
                    if (Directory.Exists(full))
                    {
                        // A trailing separator is added so that "C:\Updates" does not match
                        // "C:\Updates2\a.msu". Only the first folder with no collected file under
                        // it is noted.
                        var prefix = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        if (subfolderNote is null && !files.Any(file => file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                        {
                            subfolderNote = full;
                        }
                    }
                    else if (File.Exists(full) && !existing.Contains(full)) { emptyFolders++; }
                }
                var collected = new List<(string FilePath, long SizeBytes)>(files.Count);
                // Each file is paired with its size as read by SizeOf.
                foreach (var file in files) { collected.Add((file, SizeOf(file))); }
                context.Result = new CollectResult(collected, emptyFolders, subfolderNote);
            },
            context => FinishCollect(context));
    }
    #endregion
}
