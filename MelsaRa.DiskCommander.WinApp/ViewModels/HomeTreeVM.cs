/*
 * Builds the navigation tree and keeps it in step with two sources: the folder lists from
 * HomeFolders and the observable collection of result pages. Folder changes run RebuildFolders,
 * which replaces the Favorites and Recent leaves only when their kinds or paths differ. Changes to
 * the page collection, to any page's IsSaved, or to saved groups run Rebuild. Rebuild groups pages
 * into rows, reuses row nodes that share a page, and splits the rows between Results and Saved
 * Results. ShowSection adds or removes a whole section depending on whether it has content,
 * keeping the sections in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.Shared.Lib.UI.MVVM;
using WFolderSpecial = MelsaRa.DiskCommander.WinApp.Logic.Navigation.HomeFolders.SpecialFolder;
namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// The navigation tree: [Favorites, Recent, This PC, Results, Saved Results].
/// Favorites holds the pinned special folders and the user's own folder shortcuts.
/// </summary>
public sealed class HomeTreeVM : ObservableObject
{
	/// <summary>
	/// The page collection every row is built from; its change events drive Rebuild.
	/// </summary>
	private readonly ReadOnlyObservableCollection<ResultPage> ResultsSource;
	/// <summary>
	/// Optional page filter; when null, every page in ResultsSource is shown.
	/// </summary>
	private readonly Func<ResultPage, bool> Shows;
	/// <summary>
	/// When true, the root rows can hold only the Results section, and no row is ever treated as
	/// saved.
	/// </summary>
	private readonly bool ResultsOnly;
	/// <summary>
	/// Remembered so that leaves recreated by RebuildFolders can be marked again.
	/// </summary>
	private string _selectedFolderPath;

	public FavoritesHeadingNode Favorites { get; } = new();

	public HomeRecentHeadingNode RecentHeading { get; } = new();

	public HomeRootNode Home { get; } = new();

	public ResultsHeadingNode Results { get; } = new();

	public SavedResultsHeadingNode SavedResults { get; } = new();

	public HomeTreeVM(ReadOnlyObservableCollection<ResultPage> results, Func<ResultPage, bool> shows = null, bool resultsOnly = false)
	{
		ResultsSource = results;
		Shows = shows;
		ResultsOnly = resultsOnly;

		// In results-only mode the root rows start empty, and ShowSection adds Results directly to
		// them rather than under Home.
		HomeRows = resultsOnly ? new ObservableCollection<HomeTreeNode>() : new ObservableCollection<HomeTreeNode> { Home };

		((System.Collections.Specialized.INotifyCollectionChanged)ResultsSource).CollectionChanged += (_, e) =>
		{
			// OldItems or NewItems is null for some change kinds; WatchSaved treats null as no
			// pages.
			WatchSaved(e.OldItems, false);
			WatchSaved(e.NewItems, true);
			Rebuild();
		};

		WatchSaved(ResultsSource, true);
		SavedResultStore.GroupsChanged += (_, _) => Rebuild();

		// Rebuild runs before RebuildFolders, so result sections may be inserted first.
		// ShowSection computes positions from the sections present, so Favorites and Recent still
		// land ahead of them.
		Rebuild();

		HomeFolders.Changed += (_, _) => RebuildFolders();
		RebuildFolders();
	}

	/// <summary>
	/// Every folder leaf under Favorites and Recent; <see cref="SelectFolder"/> marks the ones
	/// matching the current location.
	/// </summary>
	public IEnumerable<HomeFolderNode> Folders => Favorites.Children.OfType<HomeFolderNode>().Concat(RecentHeading.Children.OfType<HomeFolderNode>());

	public void SelectFolder(string path)
	{
		// Stored even when no leaf matches, so RebuildFolders can apply it again; a null path
		// clears every mark.
		_selectedFolderPath = path;

		foreach (var folder in Folders)
			folder.IsSelected = path is not null && HomeFolders.SamePath(folder.Path, path);
	}

	private void RebuildFolders()
	{
		RecentHeading.Refresh();

		var favorites = new List<HomeFolderNode>();
		// Favorites lists the pinned special folders first, then the pinned paths, each in the
		// order HomeFolders gives them.
		favorites.AddRange(HomeFolders.PinnedSpecial.Select((WFolderSpecial special) => new HomeFolderNode(special.Path, special.Name, HomeFolderKind.Special)));
		favorites.AddRange(HomeFolders.Pinned.Select((string path) => new HomeFolderNode(path, HomeFolders.NameOf(path), HomeFolderKind.Pinned)));

		var recent = HomeFolders.Recent.Select((string path) => new HomeFolderNode(path, HomeFolders.NameOf(path), HomeFolderKind.Recent)).ToList();

		// The non-short-circuit | makes both sections update even when Favorites already changed.
		var renamed = Replace(Favorites, favorites) | Replace(RecentHeading, recent);
		ShowSection(Favorites, favorites.Count > 0);
		ShowSection(RecentHeading, recent.Count > 0);

		//	New leaves start unselected; mark the current location again.
		if (renamed)
			SelectFolder(_selectedFolderPath);
	}

	private static bool Replace(HomeTreeNode section, List<HomeFolderNode> wanted)
	{
		// Only folder leaves are compared, position by position, on kind and path; a change in
		// display name alone keeps the existing nodes and their selection.
		var current = section.Children.OfType<HomeFolderNode>().ToList();
		if (current.Count == wanted.Count
			&& current.Zip(wanted).All(pair => pair.First.Kind == pair.Second.Kind && pair.First.Path == pair.Second.Path))
			return false;

		// Any difference rebuilds the whole section from fresh nodes, which start unselected.
		section.Children.Clear();
		foreach (var folder in wanted)
			section.Children.Add(folder);

		return true;
	}

	private IEnumerable<HomeTreeNode> Sections => new HomeTreeNode[] { Favorites, RecentHeading, Results, SavedResults };

	// A section that holds nothing is hidden. Results appear once something is open; Saved
	// Results once a page is saved.
	private void ShowSection(HomeTreeNode section, bool show)
	{
		// Here only Results is ever added to the root rows; other sections can only be removed.
		if (ResultsOnly)
		{
			bool contained = HomeRows.Contains(section);
			if (show && !contained && section == Results)
				HomeRows.Add(section);
			else if (!show && contained)
				HomeRows.Remove(section);
			return;
		}

		int at = Home.Children.IndexOf(section);
		if (!show)
		{
			if (at >= 0)
				Home.Children.RemoveAt(at);
			return;
		}

		// Each section keeps its place in the order of Sections.
		int expected = Sections.TakeWhile(other => other != section).Count(Home.Children.Contains);

		// The target index is the number of sections before this one in Sections that are
		// currently shown. Example: with Favorites hidden and Recent shown, showing Results places
		// it at index 1, right after Recent.
		if (at < 0)
			Home.Children.Insert(expected, section);
		else if (at != expected)
			Home.Children.Move(at, expected);
	}

	/// <summary>The top (<see cref="ResultsOnly"/>) or whole tree's root rows.</summary>
	public ObservableCollection<HomeTreeNode> HomeRows { get; }

	/// <summary>
	/// Every result row: under Results, in the saved groups and ungrouped under Saved Results.
	/// </summary>
	public IEnumerable<ResultLeafNode> Rows => Results.Children.OfType<ResultLeafNode>()
		.Concat(GroupNodes.SelectMany(group => group.Children.OfType<ResultLeafNode>()))
		.Concat(SavedResults.Children.OfType<ResultLeafNode>());

	private static bool IsSavedRow(IEnumerable<ResultPage> pages) => pages.Any(page => page.IsSaved);

	private void WatchSaved(System.Collections.IEnumerable pages, bool watch)
	{
		foreach (var page in pages?.OfType<ResultPage>() ?? Enumerable.Empty<ResultPage>())
		{
			// Removing first keeps at most one handler per page, even if a page is watched twice.
			page.PropertyChanged -= Page_SavedChanged;
			if (watch)
				page.PropertyChanged += Page_SavedChanged;
		}
	}

	private void Page_SavedChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(ResultPage.IsSaved))
			Rebuild();
	}

	/// <summary>
	/// The row counts for the pages this tree shows: a row counts as Running while any of its
	/// pages is still running.
	/// </summary>
	internal (int Results, int Running) CountRows()
	{
		return CountRows(Shows is null ? ResultsSource : ResultsSource.Where(Shows));
	}

	internal static (int Results, int Running) CountRows(IEnumerable<ResultPage> results)
	{
		var rows = Entries(results);
		// Example: rows [[A], [B, C]] with only C running give (2, 1).
		return (rows.Count, rows.Count(entry => entry.Any(page => page.IsRunning)));
	}

	private void Rebuild()
	{
		var pages = Shows is null ? ResultsSource : ResultsSource.Where(Shows);
		var entries = Entries(pages);

		// A row with any saved page belongs under Saved Results; the results-only tree has no
		// Saved Results.
		var existing = Rows.ToList();
		// Each existing node can be claimed by one entry only. The first unclaimed node holding
		// any of the entry's pages is reused and given the entry's pages. Example: with nodes for
		// [A] and [B], entry [A, B] reuses the [A] node, and the [B] node is detached below.
		var rows = new List<ResultLeafNode>();
		foreach (var entry in entries)
		{
			//	An existing row is reused when it holds one of the entry's pages.
			var node = existing.Where(node => !rows.Contains(node))
				.FirstOrDefault(node => node.Pages.Any(entry.Contains));

			if (node is null)
				node = new ResultLeafNode(entry);
			else
				node.SetPages(entry);

			rows.Add(node);
		}

		foreach (var node in existing.Where(node => !rows.Contains(node)))
		{
			// Unclaimed nodes are detached and removed from every place a row can sit: Results,
			// ungrouped Saved Results and each group.
			node.Detach();
			Results.Children.Remove(node);
			SavedResults.Children.Remove(node);
			foreach (var group in GroupNodes)
				group.Children.Remove(node);
		}

		// A row is saved when any of its pages is saved; results-only trees treat every row as
		// unsaved.
		var saved = ResultsOnly ? new List<ResultLeafNode>() : rows.Where(row => IsSavedRow(row.Pages)).ToList();
		var unsaved = rows.Where(row => !saved.Contains(row)).ToList();

		foreach (var node in saved)
			Results.Children.Remove(node);
		foreach (var node in unsaved)
			SavedResults.Children.Remove(node);

		Place(Results.Children, unsaved);

		PlaceSaved(saved);

		ShowSection(Results, unsaved.Count > 0);
		ShowSection(SavedResults, saved.Count > 0);
	}

	/// <summary>The Saved Results group nodes, one per retained group name.</summary>
	public IEnumerable<ResultGroupNode> GroupNodes => SavedResults.Children.OfType<ResultGroupNode>();

	/// <summary>
	/// The row's group is the first non-empty group name among its pages, or empty when none has
	/// one.
	/// </summary>
	private static string GroupOf(ResultLeafNode row) => row.Pages.Select(SavedResultStore.GroupOf).FirstOrDefault(group => group.Length > 0) ?? string.Empty;

	private void PlaceSaved(List<ResultLeafNode> saved)
	{
		// Group names compare ignoring case in the current culture, so "Logs" and "logs" share one
		// group node.
		var byGroup = new Dictionary<string, List<ResultLeafNode>>(StringComparer.CurrentCultureIgnoreCase);
		var ungrouped = new List<ResultLeafNode>();
		foreach (var row in saved)
		{
			var group = GroupOf(row);
			if (group.Length == 0)
				ungrouped.Add(row);
			else if (byGroup.TryGetValue(group, out var rows))
				rows.Add(row);
			else
				byGroup[group] = new List<ResultLeafNode> { row };
		}

		var section = new List<HomeTreeNode>();
		// Groups are sorted by name ignoring case and come before the ungrouped rows; an existing
		// group node with the same name is reused.
		foreach (var name in byGroup.Keys.OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase))
		{
			var node = GroupNodes.FirstOrDefault(existing => string.Equals(existing.GroupName, name, StringComparison.CurrentCultureIgnoreCase)) ?? new ResultGroupNode(name);

			foreach (var stale in node.Children.OfType<ResultLeafNode>().Where(row => !byGroup[name].Contains(row)).ToList())
				node.Children.Remove(stale);

			// A row moving into this group is first removed from the ungrouped rows and from every
			// other group, so it appears once.
			foreach (var row in byGroup[name])
			{
				SavedResults.Children.Remove(row);
				foreach (var other in GroupNodes.Where(other => other != node))
					other.Children.Remove(row);
			}

			Place(node.Children, byGroup[name]);
			section.Add(node);
		}

		foreach (var row in ungrouped)
			foreach (var group in GroupNodes)
				group.Children.Remove(row);

		section.AddRange(ungrouped);

		// Anything not in the new section list, including groups left without rows, is removed
		// before reordering.
		foreach (var node in SavedResults.Children.Where(node => !section.Contains(node)).ToList())
			SavedResults.Children.Remove(node);

		for (int at = 0; at < section.Count; at++)
		{
			int from = SavedResults.Children.IndexOf(section[at]);
			if (from < 0)
				SavedResults.Children.Insert(at, section[at]);
			else if (from != at)
				SavedResults.Children.Move(from, at);
		}

		// Counts saved rows, grouped or not, rather than group nodes.
		SavedResults.SetCount(saved.Count);
	}

	private static void Place(ObservableCollection<HomeTreeNode> children, List<ResultLeafNode> rows)
	{
		// Brings each row to its index in turn by inserting or moving; children not in rows end up
		// after them. Example: children [X, Y] and rows [Y, Z] become [Y, Z, X].
		for (int at = 0; at < rows.Count; at++)
		{
			int from = children.IndexOf(rows[at]);
			if (from < 0)
				children.Insert(at, rows[at]);
			else if (from != at)
				children.Move(from, at);
		}
	}

	/// <summary>The result rows, each a list of the pages it holds.</summary>
	internal static List<List<ResultPage>> Entries(IEnumerable<ResultPage> results) => MelsaRa.DiskCommander.WinApp.Logic.Results.ResultRegistry.Rows(results);
}
