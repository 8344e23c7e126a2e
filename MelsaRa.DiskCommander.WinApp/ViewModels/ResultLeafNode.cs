using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;

using MelsaRa.DiskCommander.WinApp.Logic;
namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>
/// One result overview: the tile the sidebar shows for a location — everything opened under it, together. A tile
/// holds one or more of that location's result tabs. It shows the status of its running, waiting or chosen result,
/// and pins the tile itself to current whenever any of its results is the one on screen.
/// </summary>
public sealed class ResultLeafNode : HomeTreeNode
{
    private readonly List<ResultPage> _pages = [];

    public ResultLeafNode(ResultPage page)
        : this(new[] { page }) { }

    public ResultLeafNode(IEnumerable<ResultPage> pages)
        => SetPages(pages);

    /// <summary>The result to show for this location: the one on screen if it is open, else the one running, else the analysis', else the first.</summary>
    public ResultPage Page => _pages.FirstOrDefault(page => page.IsCurrent)
                                 ?? _pages.FirstOrDefault(page => page.IsRunning)
                                 ?? _pages.FirstOrDefault(page => page.Kind == ResultKind.Analysis)
                                 ?? _pages[0];

    /// <summary>Every result of the location.</summary>
    public IReadOnlyList<ResultPage> Pages => _pages;

    public void SetPages(IEnumerable<ResultPage> pages)
    {
        var next = pages.ToList();
        // Pages dropped from the new set are unhooked before removal; copying to a list first lets
        // _pages change while it is walked.
        foreach (var page in _pages.Where(page => !next.Contains(page)).ToList())
        {
            page.PropertyChanged -= Page_PropertyChanged;
            _pages.Remove(page);
        }

        // Pages already held keep their single subscription, so a page passed twice across calls
        // is never hooked twice and keeps its place in the order.
        foreach (var page in next.Where(page => !_pages.Contains(page)))
        {
            page.PropertyChanged += Page_PropertyChanged;
            _pages.Add(page);
        }

        // The tile's selection follows its pages on every reset, so a tile rebuilt while one of
        // its results is on screen comes up selected without waiting for an IsCurrent change.
        IsSelected = _pages.Any(page => page.IsCurrent);
        RaisePropertyChanged(nameof(Name));
        RaisePropertyChanged(nameof(Icon));
        RaisePropertyChanged(nameof(Badge));
        RaisePropertyChanged(nameof(BadgeIsAccent));
    }

    public override bool IsResult => Page.Kind != ResultKind.Marked;

    public override string Name
    {
        get
        {
            var location = Page.Location;
            // A tile for a kept rescan of a root volume, with no parameters of its own, names the saved drive.
            if (location is not null && location.IsVirtualAndRootVolume && RememberedDriveStore.GhostVolumeOf(location) is null && Page.Parameters.Key.Length == 0)
                return KeptName(location);
            // A script tile leads with its task: "Deep cleanup · C:" names the run it kept, rather than the bare drive.
            if (Page.Kind == ResultKind.Script && Page.Where.Length > 0 && Page.Location?.Name is { Length: > 0 })
                return $"{Page.Where} · {Page.Location!.Name}";
            if (Page.Where.Length > 0)
                return Page.Where;
            return Page.LocationPath.Length > 0 ? Page.LocationPath : Page.Title;
        }
    }

    public override object Icon => VerbArtwork(Page.Kind);

    public override string Badge
    {
        get
        {
            // A running result outranks a waiting one, which outranks the shown one, so the badge
            // reports activity from any tab, not just the visible one.
            var page = _pages.FirstOrDefault(page => page.IsRunning) ?? _pages.FirstOrDefault(page => page.IsWaiting) ?? Page;
            if (page.Kind == ResultKind.Marked)
                return page.StatusText;
            // "Saved" shows only once the page is idle; while it runs, waits or reads, its live
            // status wins.
            return page.IsSaved && !page.IsRunning && !page.IsWaiting && !page.IsReading
                ? Properties.Resources.Save_Saved
                : page.StatusText;
        }
    }

    /// <summary>
    /// What a kept rescan's own row reads as: the snapshot's name without its leading volume id, followed by the
    /// moment it was kept when that is known.
    /// </summary>
    internal static string KeptName(FileObject snapshot)
    {
        // A null name yields an empty string rather than failing; for example "[3] Data" reads as
        // "Data".
        var volume = VolumeIdPrefix.Replace(snapshot.Name ?? string.Empty, string.Empty).Trim();
        return snapshot.AnalysisCreated is { } when ? $"{volume} · {SnapshotsVM.FormatWhen(when)}" : volume;
    }

    public override bool BadgeIsAccent => _pages.Any(page => page.StatusIsAccent);

    /// <summary>Lets go of all open result tabs, for when the tile is removed.</summary>
    public void Detach()
    {
        // Handlers are removed but the list is kept, so Page and Name still read after detaching.
        foreach (var page in _pages)
            page.PropertyChanged -= Page_PropertyChanged;
    }

    /// <summary>
    /// Each page change raises only the tile properties it can affect, so bound views refresh
    /// without recomputing everything.
    /// </summary>
    private void Page_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ResultPage.IsCurrent):
                IsSelected = _pages.Any(page => page.IsCurrent);
                break;
            case nameof(ResultPage.IsRunning):
                RaisePropertyChanged(nameof(Badge));
                RaisePropertyChanged(nameof(BadgeIsAccent));
                break;
            case nameof(ResultPage.Location):
                RaisePropertyChanged(nameof(Name));
                RaisePropertyChanged(nameof(Icon));
                break;
            case nameof(ResultPage.Terms):
                RaisePropertyChanged(nameof(Name));
                break;
            case nameof(ResultPage.StatusText) or nameof(ResultPage.IsSaved):
                RaisePropertyChanged(nameof(Badge));
                break;
            case nameof(ResultPage.StatusIsAccent):
                RaisePropertyChanged(nameof(BadgeIsAccent));
                break;
        }
    }

    // The leading "[n]" volume id a kept snapshot's name starts with.
    private static readonly Regex VolumeIdPrefix = new(@"^\[\d+\]\s*");
}
