/*
 * Defines the row types of a navigation tree showing Home, its favorite and recent folders, and
 * result entries. HomeTreeNode holds what every row shares: children, expansion and selection
 * state with change notification, plus name, icon, badge, tip and flag properties that subclasses
 * override to mark headings, pinned folders or result groups. Icons are pack URIs into the
 * application artwork, except on folder rows, which ask HomeFolders, fall back to a default folder
 * icon and cache the result. Count badges are raised by hand, by SetCount on the saved-results
 * heading and on every Children change in a result group.
 */
using System.Collections.ObjectModel;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Helpers;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskCommander.WinApp.ViewModels;

/// <summary>A row of the Home &amp; results folder tree.</summary>
public abstract class HomeTreeNode : ObservableObject
{
    private bool IsSelectedValue;

    public abstract string Name { get; }

    public abstract object? Icon { get; }

    public virtual string Badge => string.Empty;

    public virtual bool BadgeIsAccent => false;

    public virtual bool IsResult => false;

    public virtual bool IsResultGroup => false;

    public virtual bool IsPinned => false;

    public virtual bool CanPinFromRow => false;

    /// <summary>Whether this row is a heading (Favorites, recent, Saved).</summary>
    public virtual bool IsHeading => false;

    /// <summary>
    /// Defaults to IsHeading. ResultsHeadingNode overrides only this, so it can look like a heading
    /// while IsHeading stays false.
    /// </summary>
    public virtual bool LooksLikeHeading => IsHeading;

    public virtual string Tip => Name;

    public ObservableCollection<HomeTreeNode> Children { get; } = new ObservableCollection<HomeTreeNode>();

    public bool IsExpanded
    {
        get => IsExpandedValue;
        set
        {
            // Equal values return early, so no redundant PropertyChanged is raised.
            if (IsExpandedValue == value)
            {
                return;
            }
            IsExpandedValue = value;
            RaisePropertyChanged(nameof(IsExpanded));
        }
    }

    public bool IsSelected
    {
        get => IsSelectedValue;
        set
        {
            if (IsSelectedValue == value)
            {
                return;
            }
            IsSelectedValue = value;
            RaisePropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// Rows start expanded.
    /// </summary>
    private bool IsExpandedValue = true;

    protected static string Artwork(string name) => "pack://application:,,,/Resources/artwork/navigation/" + name + ".png";

    /// <summary>
    /// Any ResultKind not listed falls back to the "files" artwork.
    /// </summary>
    protected static string VerbArtwork(ResultKind kind) => Artwork(kind switch
    {
        ResultKind.Search => "magnifier",
        ResultKind.Analysis => "analysis",
        ResultKind.FilesInUse => "system",
        ResultKind.Marked => "markeditems",
        ResultKind.Comparison => "snapshots",
        ResultKind.Security => "security",
        _ => "files"
    });

    protected HomeTreeNode()
    {
    }
}

public sealed class HomeRootNode : HomeTreeNode
{
    public override string Name => Resources.Pane_Home;

    public override object? Icon => Artwork("home");
}

/// <summary>A row under Home, a pinned Favorite or a recent folder, special folder, or drive.</summary>
public sealed class HomeFolderNode : HomeTreeNode
{
    public HomeFolderNode(string path, string name, HomeFolderKind kind)
    {
        Path = path;
        FolderName = name;
        Kind = kind;
    }

    /// <summary>The folder's full path, or a HomeFolders group path when this row is a group of items rather than one.</summary>
    public string Path { get; }

    /// <summary>How the row came to be, its menu and whether it can be unpinned.</summary>
    public HomeFolderKind Kind { get; }

    private string FolderName { get; }

    private object? _icon;

    public override string Name => FolderName;

    /// <summary>
    /// A group path is not a real folder, so the group's name serves as its tip.
    /// </summary>
    public override string Tip => HomeFolders.IsGroup(Path) ? FolderName : Path;

    /// <summary>
    /// Special folders count as pinned along with Pinned ones, and only Recent rows offer pinning
    /// from the row.
    /// </summary>
    public override bool IsPinned => Kind is HomeFolderKind.Pinned or HomeFolderKind.Special;

    public override bool CanPinFromRow => Kind == HomeFolderKind.Recent;

    /// <summary>
    /// Computed on the first read and cached in _icon after that.
    /// </summary>
    public override object? Icon => _icon ??= HomeFolders.IconOf(Path) ?? IconHelper.GetDefaultFolderIcon();
}

/// <summary>The heading over the pinned Favorites.</summary>
public sealed class FavoritesHeadingNode : HomeTreeNode
{
    public override string Name => Resources.Pane_Home_Favorites;

    public override object? Icon => null;

    public override bool IsHeading => true;

    public override string Tip => Resources.Pane_Home_Favorites_Tip;
}

/// <summary>The heading over the recently opened folders. Its Tip states the configured limit.</summary>
public sealed class HomeRecentHeadingNode : HomeTreeNode
{
    public override string Name => Resources.Pane_Home_Recent;

    public override object? Icon => null;

    public override bool IsHeading => true;

    /// <summary>
    /// The limit is read from the settings each time Tip is read, so the row shows a new value only
    /// after Refresh raises the change.
    /// </summary>
    public override string Tip => string.Format(Resources.Pane_Home_Recent_Tip, SharedConfig.UserSettings.MaxHomeFolders);

    /// <summary>Raises the Tip by hand so it keeps pace with the user settings.</summary>
    public void Refresh() => RaisePropertyChanged(nameof(Tip));
}

public sealed class ResultsHeadingNode : HomeTreeNode
{
    public override string Name => Resources.Pane_Results;

    public override object? Icon => null;

    public override bool LooksLikeHeading => true;

    public override string Tip => Resources.Search_Scope_Group;
}

/// <summary>The heading over the saved results, with a count.</summary>
public sealed class SavedResultsHeadingNode : HomeTreeNode
{
    private int _count;

    public override string Name => Resources.Pane_Results_Saved;

    public override object? Icon => null;

    public override bool IsHeading => true;

    public override string Tip => Resources.Pane_Results_Saved_Tip;

    public override string Badge => _count.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Raises Badge only when the count really changes.
    /// </summary>
    internal void SetCount(int count)
    {
        if (_count != count)
        {
            _count = count;
            RaisePropertyChanged(nameof(Badge));
        }
    }
}

public sealed class ResultGroupNode : HomeTreeNode
{
    public ResultGroupNode(string name)
    {
        GroupName = name;
        // The handler keeps Badge in step with Children.Count for every add, remove or reset.
        Children.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(Badge));
    }

    public string GroupName { get; }

    public override string Name => GroupName;

    public override object? Icon => Artwork("files");

    public override string Badge => Children.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);

    public override bool IsResultGroup => true;
}
