using Logging = MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows.Controls;
using Microsoft.Win32;
using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.WinApp.Logic;
using MelsaRa.DiskCommander.WinApp.Logic.Marking;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskCommander.WinApp.Main;

///A main view content panel.
public partial class Content : UserControl, INotifyPropertyChanged
{
	#region Restore

	///Returns the chosen backup items to the folders they were taken from.
	internal void RestoreToOriginal()
	{
		// Items with no remembered original path are dropped without a word. If none remain,
		// nothing is asked.
		List<FileObject> items = BackupItemsToRestore()
			.Where(item => BackupRestore.OriginalPathOf(item) != null)
			.ToList();

		if (items.Count == 0)
			return;

		// Restores land in the parent folder of the path remembered for the item.
		string targetOf(FileObject item) =>
			Path.GetDirectoryName(BackupRestore.OriginalPathOf(item).TrimEnd('\\')) ?? BackupRestore.OriginalPathOf(item);

		// A path with no parent folder, such as a drive root, is used as its own target. A null
		// answer means the user cancelled and nothing is restored.
		RestoreConflict? conflict = AskRestoreConflict(items, targetOf);
		if (conflict == null)
			return;

		RunRestore(items, targetOf, (RestoreConflict)conflict);
	}

	///Copies the full paths of the chosen backup items to the clipboard, one per line.
	internal void CopyBackupPaths()
	{
		// Volumes are not opened up here, so a volume gives its own path. Items with an empty path
		// are left out.
		List<string> paths = BackupItemsToRestore(false)
			.Select(item => item.FullPath)
			.Where(path => path.Length > 0)
			.ToList();

		if (paths.Count > 0)
			ClipboardEx.CopyTo(string.Join(Environment.NewLine, paths), false);
	}

	///Asks which folder restored items go back to.
	///The folder chosen, or null when the dialog is cancelled.
	private string AskRestoreTarget()
	{
		OpenFolderDialog dialog = new OpenFolderDialog();
		dialog.Title = Properties.Resources.Restore_FolderDialog_Title;

		try
		{
			// ShowDialog returns a nullable bool, so only an explicit true counts as a choice.
			return dialog.ShowDialog(Window.GetWindow(this)) == true
				? dialog.FolderName
				: null;
		}
		catch (Exception exception)
		{
			// A failing shell dialog is logged and treated the same as a cancel.
			Logging.Internals.Log?.Error($"Restore: shell folder dialog failed: {exception.Message}");
			return null;
		}
	}

	///Asks what to do when a restore target already holds a file with one of the chosen items' names.
	///<paramref name="targetOf"/> names the folder each item will be restored into, which need not be the
	///same for every item.
	///The answer, or null once the user cancels.
	private RestoreConflict? AskRestoreConflict(IReadOnlyList<FileObject> items, Func<FileObject, string> targetOf)
	{
		int conflicting = items.Count(item =>
		{
			// The trailing backslash is trimmed so a folder yields its own name rather than an
			// empty one. A clash is counted against either a file or a folder of that name.
			string name = Path.GetFileName(item.FullPath.TrimEnd('\\'));
			string target = Path.Combine(targetOf(item), name);
			return File.Exists(target) || Directory.Exists(target);
		});
		// With no clashes the user is never asked, and KeepBoth is passed on only as a harmless
		// value.
		if (conflicting == 0)
			return RestoreConflict.KeepBoth; // Nothing to collide with, so there is nothing to ask.

		// "Keep both" is the safe default: the reverse would silently lose either what is being
		// restored or what is already sitting there.
		MessageBoxEx.MessageBoxButtonOverride buttons = new MessageBoxEx.MessageBoxButtonOverride
		{
			Button1     = Properties.Resources.Restore_Conflict_Replace,
			Button2     = Properties.Resources.Restore_Conflict_KeepBoth,
			Button3     = Properties.Resources.Restore_Conflict_Skip,
			Button4     = Properties.Resources.Restore_Conflict_Cancel,
			DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
			CancelButton  = MessageBoxEx.MessageBoxButtonOverride.Button.Button4,
		};

		// The count in the message is the number of clashing items, not the number of items
		// chosen.
		MessageBoxEx.MessageBoxButtonOverride.Button? result = MessageBoxEx.TranslateMessageBoxResult(MessageBoxEx.Show(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Restore_Conflict_Text, conflicting), Properties.Resources.Restore_Conflict_Title, buttons, MessageBoxImage.Question, false, false).Item1);
		return result switch
		{
			MessageBoxEx.MessageBoxButtonOverride.Button.Button1 => RestoreConflict.Replace,
			MessageBoxEx.MessageBoxButtonOverride.Button.Button2 => RestoreConflict.KeepBoth,
			MessageBoxEx.MessageBoxButtonOverride.Button.Button3 => RestoreConflict.Skip,
			_                                                    => null,
		};
	}

	///Restores the items one target folder at a time.
	///Grouped by comparison, as filesystem paths compare case-insensitively on Windows.
	private static void RunRestore(IEnumerable<FileObject> items, Func<FileObject, string> targetOf, RestoreConflict conflict)
	{
		// Wrapped rather than thrown through, which would take the message loop down with it.
		foreach (IGrouping<string, FileObject> group in items.GroupBy(targetOf, StringComparer.OrdinalIgnoreCase))
		{
			try
			{
				// One batch per target folder, so each folder's failure is reported on its own and
				// the remaining folders still run.
				FileObjectCollection batch = new FileObjectCollection();
				foreach (FileObject item in group)
					batch.Add(item);

				FileOperations.Restore(batch, group.Key, conflict);
			}
			catch (Exception exception)
			{
				Logging.Internals.Log?.Error($"Restore into '{group.Key}' failed", exception);

				// An InvalidOperationException that wraps another is shown with its own message as
				// is; any other failure is placed inside the Restore_CopyFailed text.
				string text = exception is InvalidOperationException && exception.InnerException != null
					? exception.Message
					: string.Format(CultureInfo.CurrentCulture, Properties.Resources.Restore_CopyFailed, exception.Message);

				MessageBoxEx.Show(text, Properties.Resources.Restore_Conflict_Title, MessageBoxButton.OK, MessageBoxImage.Error, false);
			}
		}
	}

	///The chosen items that come from a backup image, volumes opened up into their contents when asked.
	private List<FileObject> BackupItemsToRestore(bool expandVolumes = true)
	{
		// A search result's own selection, an analysis' selected rows, else the selected rows
		// or the folder in command.
		ResultDestination result = CommandDestination as ResultDestination;
		// A search result uses its own selection. An analysis uses its selected rows even when
		// none are selected. Otherwise the selected rows win, and the command folder is used only
		// when no rows are selected.
		IEnumerable<FileObject> marked = result?.Kind == ResultKind.Search
			? SearchControl.GetSelectedFileObjects()
			: result?.Kind == ResultKind.Analysis
				? SelectedDataGrid?.SelectedItemsClean ?? Enumerable.Empty<FileObject>()
				: SelectedDataGrid is { SelectedItemsClean.Count: > 0 } grid
					? grid.SelectedItemsClean
					: CommandFolder is { } folder
						? new[] { folder }
						: Enumerable.Empty<FileObject>();

		List<FileObject> items = new List<FileObject>();
		// Only items on a mounted image volume or a remembered ghost volume pass. Everything else
		// chosen is ignored.
		foreach (FileObject item in marked.Where(item =>
			         item.MountedImageVolume != null || RememberedDriveStore.GhostVolumeOf(item) != null))
		{
			// A volume is replaced by its children. A volume with no children adds nothing.
			if (expandVolumes && item.IsVolume)
				items.AddRange(item.Children ?? Enumerable.Empty<FileObject>());
			else
				items.Add(item);
		}

		return items;
	}

	#endregion


	#region Results cap

	///Listens for results the registry has run out of room for and says so.
	private void WatchResultEvictions(ResultRegistry registry)
	{
		registry.Evicted += (_, pages) =>
		{
			// Evicted may be raised off the UI thread. The hint bar is touched only on the
			// dispatcher, queued when called from another thread.
			if (Dispatcher.CheckAccess())
				ShowResultEvicted(pages, registry.Cap);
			else
				Dispatcher.BeginInvoke(() => ShowResultEvicted(pages, registry.Cap));
		};
	}

	internal void ShowResultEvicted(IReadOnlyList<ResultPage> pages, int cap)
	{
		// An empty eviction leaves the hint bar as it is.
		if (pages.Count == 0)
			return;

		ResultEvictedHintText.Text = ResultEvictedMessage(pages, cap);
		ResultEvictedHintBar.Visibility = Visibility.Visible;
	}

	internal static string ResultEvictedMessage(IReadOnlyList<ResultPage> pages, int cap)
	{
		// An analysis among what went is the one named.
		ResultPage oldest = pages.OrderBy(page => page.Kind == ResultKind.Analysis ? 0 : 1).First();
		// A page with no Where text of its own is told apart by its location path.
		string subject    = oldest.Where.Length == 0 && oldest.LocationPath.Length > 0
			? $"{oldest.Title} · {oldest.LocationPath}"
			: oldest.Title;

		return string.Format(CultureInfo.CurrentCulture, Properties.Resources.ResultCap_Evicted, subject, cap);
	}

	private void ResultEvictedHintDismiss_Click(object sender, RoutedEventArgs e)
		=> ResultEvictedHintBar.Visibility = Visibility.Collapsed;

	#endregion


	#region Runs pool

	internal IEnumerable<ResultRowHit> RowsOfResult(ResultPage page) => page.Kind switch
	{
		ResultKind.FilesInUse => OpenFileRows(page),
		ResultKind.Analysis   => AnalysedRows(page),
		ResultKind.Search     => SearchHitRows(page),
		ResultKind.Marked     => MarkedRows(page),
		_                     => LiveListRows(page),
	};

	private IEnumerable<ResultRowHit> OpenFileRows(ResultPage page)
	{
		OpenFilesResult group = OpenFilesResult.Of(page);
		if (group == null) yield break;

		foreach (OpenFileVM row in group.Rows)
			yield return new ResultRowHit(page, row.Name, row.FilePath, row.ProcessInfo, row.IconPath, row);
	}

	private IEnumerable<ResultRowHit> AnalysedRows(ResultPage page)
	{
		if (page.Location is not { } folder) yield break;

		// An explicit stack walks the tree depth first without recursion, so deep folder trees
		// cannot overflow the call stack.
		Stack<FileObject> pending = new Stack<FileObject>();
		pending.Push(folder);

		while (pending.Count > 0)
		{
			// A copy: the analysis may still be running.
			FileObjectCollection loaded = pending.Pop().LoadedChildren;
			// Folders whose children are not loaded yet are skipped rather than loaded.
			if (loaded == null) continue;

			foreach (FileObject child in loaded.ToArray())
			{
				if (child.IsFile)
					yield return new ResultRowHit(page, child.Name, child.FullPath, DuplicatesWizardVM.FormatBytesText(child.Size), child.IconPath, child);
				else
					pending.Push(child);
			}
		}
	}

	private IEnumerable<ResultRowHit> SearchHitRows(ResultPage page)
	{
		if (page.Host is not SearchControl hitsTab) yield break;

		foreach (SearchHitVM hit in hitsTab.ViewModel.Results)
			yield return new ResultRowHit(page, hit.Name, hit.FullPath, DuplicatesWizardVM.FormatBytesText(hit.Size), null, hit);
	}

	///The items in the marked set, as they stand right now.
	private IEnumerable<ResultRowHit> MarkedRows(ResultPage page)
	{
		// A snapshot, so changes to the marked set while the rows are being enumerated do not
		// disturb the loop.
		foreach (FileObject item in MarkedSet.Instance.Items.ToArray())
			yield return new ResultRowHit(page, item.Name, item.FullPath, DuplicatesWizardVM.FormatBytesText(item.Size), item.IconPath, item);
	}

	///Whatever is on the pane the rows were set into.
	private IEnumerable<ResultRowHit> LiveListRows(ResultPage page)
	{
		if (page.ShownIn is not FilePane pane) yield break;
		if (GetFilterablePage(pane) is not BaseFilesControl source) yield break;
		if (source.GetItemsSource is not { } items) yield break;

		// Rows that are not file objects are skipped.
		foreach (object item in items)
			if (item is FileObject file)
				yield return new ResultRowHit(page, file.Name, file.FullPath, DuplicatesWizardVM.FormatBytesText(file.Size), file.IconPath, file);
	}

	#endregion


	#region Runs

	///The runs popup, once it has been opened at least once.
	internal RunsPopup RunsPopupIfBuilt => _runsPopup;

	/// The runs going on, longest-running first, then the ones waiting, queued duplicate
	/// searches ahead of the rest.
	internal IReadOnlyList<ResultPage> RunsInOrder()
	{
		ResultRegistry registry = MainWindow.Instance?.Results;
		if (registry == null)
			return Array.Empty<ResultPage>();

		// A page with no RunStarted is ordered by the time it started.
		List<ResultPage> ordered = registry.Results
			.Where(page => page.IsRunning)
			.OrderBy(page => page.RunStarted ?? page.Started)
			.ToList();

		// Queued duplicate searches come first, in their line's order, then any other waiting
		// page. A page listed in both places is added only once.
		foreach (ResultPage page in QueuedDuplicateSearches.Concat(registry.Results.Where(page => page.IsWaiting)))
			if (page.IsWaiting && !page.IsRunning && !ordered.Contains(page) && registry.Results.Contains(page))
				ordered.Add(page);

		return ordered;
	}

	internal void ShowRuns(UIElement anchor)
	{
		// Built on first use only. The popup is handed delegates, so its list is recomputed from
		// the current state each time.
		_runsPopup ??= new RunsPopup(RunsInOrder, ShowResult, CancelResult, MoveQueued, CanMoveQueued);
		_runsPopup.Show(anchor);
	}

	#endregion


	#region Queued duplicate searches

	/// The waiting line a run sits in, or null for a run waiting for some other reason.
	private List<ResultPage> LineOf(ResultPage page)
	{
		if (_queuedDuplicateSearches.Contains(page)) return _queuedDuplicateSearches;
		return null;
	}

	/// Whether a waiting run can move by that many places within its line.
	internal bool CanMoveQueued(ResultPage page, int by)
	{
		List<ResultPage> line = LineOf(page);
		if (line == null) return false;

		// For example, in a line of 4 with the page at index 1, by = -1 gives 0 (allowed) and by =
		// 3 gives 4 (refused).
		int to = line.IndexOf(page) + by;
		return to >= 0 && to < line.Count;
	}

	/// Moves a waiting run within the line it is in. False once there is nowhere to
	/// move it to.
	internal bool MoveQueued(ResultPage page, int by)
	{
		if (!CanMoveQueued(page, by) || LineOf(page) is not { } line) return false;

		int was = line.IndexOf(page);
		// After the removal, was + by is still a valid insert index, because CanMoveQueued has
		// already kept it below the old count. For example, in a line of 3 with the page at 0, a
		// move by 2 removes it and inserts it at 2, the end.
		line.RemoveAt(was);
		line.Insert(was + by, page);

		return true;
	}

	#endregion


	#region Search

	/// Whether a query searches what the window found rather than the disk.
	internal bool SearchesAllResults => _searchResults;

	/// What a query narrows on.
	internal enum SearchTarget
	{
		/// The rows of the page in front, filtered in place.
		ResultRows,

		/// The window's own search over what it has found.
		ResultGroup,

		/// A search of the disk.
		Disk,
	}

	/// What a query narrows on right now: the window's findings when so chosen, the rows of a
	/// result page that can filter them, else the disk.
	internal SearchTarget CurrentSearchTarget => SearchesAllResults
		? SearchTarget.ResultGroup
		: CommandDestination is ResultDestination result && result.Kind != ResultKind.Search &&
		  GetFilterablePage() is { CanFilterRows: true }
			? SearchTarget.ResultRows
			: SearchTarget.Disk;

	/// The page a query narrows on, in the pane that takes commands.
	internal IRowFilterablePage GetFilterablePage() => GetFilterablePage(CommandPane.Id);

	/// <param name="pane">Which pane's own page the filter is for, regardless of what is in front.</param>
	internal IRowFilterablePage GetFilterablePage(FilePane pane)
	{
		if (pane == FilePane.Secondary)
			return IsSplitView ? _secondaryPane?.ShownFilterablePage : null;

		// A files-in-use page is filtered through the open-files control. Every other primary page
		// uses the main file list.
		return CurrentDestination is ResultDestination { Kind: ResultKind.FilesInUse }
			? OpenFilesControlIfBuilt
			: PrimaryFilesControl();
	}

	/// Narrows the page that has focus, or goes searching the disk when it has no rows this can
	/// filter.
	internal void ApplySearchTerm(string term)
	{
		switch (CurrentSearchTarget)
		{
			case SearchTarget.ResultRows:
				GetFilterablePage()?.ApplyRowFilter(term);
				MainWindow.Instance?.UpdateContent(UpdateContentFlags.StatusBar);
				break;

			case SearchTarget.ResultGroup:
				ShowResultsSearch(term);
				break;

			default:
				SearchDisk(term);
				break;
		}
	}

	/// Runs a query against the disk, and opens a result for it when there is text to look for.
	private void SearchDisk(string term)
	{
		FileObject scopedTo = null;

		if (term.Length > 0)
		{
			bool inSecondaryPane = IsSecondaryActive;

			// A search from the drive home has no folder of its own, so it reaches the whole
			// computer.
			FileObject folder = !inSecondaryPane
				&& CurrentDestination is HomeDestination
				&& FileObject.Computer != null
					? FileObject.Computer
					: CommandFolder;

			// A search from the other pane keeps that pane's folder as its scope.
			scopedTo = inSecondaryPane ? folder : null;

			// Results may be missing, in which case no page opens, but the query below still runs.
			ResultPage run = MainWindow.Instance?.Results.Start(ResultKind.Search, folder, new ResultParameters(term));
			if (run != null && OpensInSecondary(run.Destination))
				ShowResult(run, false);
			else if (run != null)
				Navigate(run.Destination);
		}

		// With an empty term, or a search outside the other pane, the default search scope folder
		// is used.
		SearchControl.SetScopeFolder(scopedTo ?? SearchScopeFolder);
		SearchControl.RunQuery(term);
	}

	/// Shows what the field will narrow on: the rows in front of a result tab, the group's
	/// own results, or a folder on the disk.
	internal void UpdateSearchScope()
	{
		if (DiskCommanderNavigation?.SearchField is not { } field) return;

		switch (CurrentSearchTarget)
		{
			case SearchTarget.ResultRows:
				// A page with no result title of its own is named by its folder.
				string title = CurrentResult?.Title ?? string.Empty;
				field.LabelText = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Search_Scope_In,
					title.Length > 0 ? title : FolderScopeName());

				// The field is not overwritten while the user is typing in it.
				if (!field.IsKeyboardFocusWithin)
					ShowInField(field, GetFilterablePage()?.RowFilter ?? string.Empty);

				break;

			case SearchTarget.ResultGroup:
				field.LabelText = Properties.Resources.Search_Scope_Group;
				break;

			default:
				// The drive home searches everywhere.
				string folder = !IsSecondaryActive && CurrentDestination is HomeDestination
					? string.Empty
					: FolderScopeName();

				field.LabelText = folder.Length == 0
					? Properties.Resources.Home_SearchEverywhere
					: string.Format(CultureInfo.CurrentCulture, Properties.Resources.Search_Scope_In, folder);
				break;
		}
	}

	///The folder a disk search would cover, named as the user knows it.
	private string FolderScopeName()
	{
		if (CommandFolder is not { } folder)
			return string.Empty;

		if (folder.IsMountedImageVolume && !string.IsNullOrEmpty(folder.VolumeLabel))
			return folder.VolumeLabel;

		// An item with no name of its own, such as a drive root, is shown by its full name.
		return string.IsNullOrEmpty(folder.Name) ? folder.FullName : folder.Name;
	}

	/// Refreshes the scope caption when that page is the one a query narrows on.
	internal void UpdateSearchScopeForPage(IRowFilterablePage page)
	{
		if (ReferenceEquals(GetFilterablePage(), page))
			UpdateSearchScope();
	}

	/// Empties the field when it stands for that page.
	internal void ClearSearchFieldForPage(IRowFilterablePage page)
	{
		if (!ReferenceEquals(GetFilterablePage(), page) || DiskCommanderNavigation?.SearchField is not { } field)
			return;

		ShowInField(field, string.Empty);
		UpdateSearchScope();
	}

	/// Puts text in the field only when it differs from what the field already holds.
	private static void ShowInField(FilterControl field, string term)
	{
		// Assigning only on a real difference avoids raising a change for text the field already
		// has.
		if (!string.Equals(field.FilterText, term, StringComparison.Ordinal))
			field.FilterText = term;
	}

	/// Turns the search between the disk and what the window found, emptying the field.
	internal void SelectResultsSearch(bool on)
	{
		// Selecting the current mode again leaves the field's text alone.
		if (_searchResults == on) return;

		_searchResults = on;

		if (DiskCommanderNavigation?.SearchField is { } field)
			ShowInField(field, string.Empty);

		UpdateSearchScope();
	}

	/// Searches what the window found, through its own search tab.
	private void ShowResultsSearch(string term)
	{
		ResultSearchControl.Show(term);
		Navigate(new GroupSearchDestination());
	}

	#endregion
}
