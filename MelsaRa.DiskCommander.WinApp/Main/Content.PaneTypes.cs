using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Net.Mail;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.DiskCommander.LibUI;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Statistics;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.UI;
using MelsaRa.DiskCommander.WinApp.UI.Charts;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskCommander.WinApp.Main;

public partial class Content : UserControl, INotifyPropertyChanged
{
    private void ObserveResult(ResultPage page)
    {
        // Removing before adding keeps one subscription per page when this is called again for the
        // same page. Removing a handler that is not attached does nothing.
        page.PropertyChanged -= ResultStateChanged;
        page.PropertyChanged += ResultStateChanged;
    }

    /// <summary>
    /// The finish time wins over the location's analysis time. "g" gives the short date and short
    /// time in the user's culture. When neither value exists, the text is empty.
    /// </summary>
    internal static string ResultTimeText(ResultPage page) => (page.Finished?.LocalDateTime ?? page.Location?.AnalysisCreated)?.ToString("g", CultureInfo.CurrentCulture) ?? String.Empty;

    // SearchTarget stands, documented, in Content.RestoreAndSearch.cs.
#if false
    internal enum SearchTarget
    {
        Disk,
        ResultRows,
        ResultGroup
    }
#endif

    public enum SelectedFolderSourceType
    {
        None,
        TreeView,
        DataGrid,
        TreeMap
    }

    /// <summary>
    /// Template parts have no Parent, so this falls back to TemplatedParent. Elements of any other
    /// kind return null.
    /// </summary>
    internal static DependencyObject? LogicalParentOf(DependencyObject node) => node is FrameworkElement element ? element.Parent ?? element.TemplatedParent : node is FrameworkContentElement content ? content.Parent ?? content.TemplatedParent : null;

    /// <summary>
    /// VisualTreeHelper.GetParent throws for anything that is not a Visual or Visual3D, so other
    /// nodes return null here.
    /// </summary>
    internal static DependencyObject? VisualParentOf(DependencyObject node) => node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : null;
}

/// <summary>
/// The one content window a caller works against: the pane it acts on.
/// <para>
/// There is always a primary pane. The secondary pane exists only while
/// the view is split, and while it exists its state lives in
/// <see cref="Content.SecondaryPane"/>. This type keeps one name for
/// both, so every handler that descends from a control reads
/// <c>pane.ShownResult</c>, <c>pane.Folder</c>, <c>pane.ShowFolderInResult(x)</c>:
/// it no longer decides which window it is, because the command passage
/// decided already.
/// </para>
/// </summary>
internal sealed class ContentPane
{
    private readonly Content _shell;
    internal ContentPane(Content shell, FilePane id) { _shell = shell; Id = id; }

    internal FilePane Id { get; }
    internal bool IsPrimary => Id == FilePane.Primary;
    internal bool IsVisible => IsPrimary || _shell.IsSplitView;
    /// <summary>
    /// Reference equality relies on PaneOf handing out one instance per pane.
    /// </summary>
    internal bool IsActive => ReferenceEquals(_shell.CommandPane, this);
    internal ContentPane Other => _shell.PaneOf(IsPrimary ? FilePane.Secondary : FilePane.Primary);

    /// <summary>
    /// With no secondary pane this yields a NoDestination, never null, so callers like ToString can
    /// read its type.
    /// </summary>
    internal Destination Destination => IsPrimary ? _shell.CurrentDestination : _shell.SecondaryPane?.Destination ?? new NoDestination();
    internal FileObject? Folder => IsPrimary ? _shell.SelectedFolder : _shell.SecondaryPane?.Folder;

    /// <summary>This pane's own view mode. The two panes step independently.</summary>
    internal ViewMode ViewMode => _shell.ViewModeOf(Id);

    /// <summary>This pane's own folder history, back, forward and up.</summary>
    internal FolderNavigation? History => IsPrimary ? _shell.FolderNavigation : _shell.SecondaryPane?.History;

    /// <summary>
    /// The result this pane is showing, or the one it would show on demand.
    /// <para>
    /// The primary reports through <c>CurrentResultOf</c>, the same rule the
    /// command passage uses, so a tree node beats the view's own
    /// destination. The secondary holds its result on its own object: it has
    /// no view for a node to belong to.
    /// </para>
    /// </summary>
    internal ResultPage? ShownResult => IsPrimary ? Content.CurrentResultOf(MainWindow.Instance?.Results?.Results, Destination, Id) : _shell.SecondaryPane?.ShownResult;

    /// <summary>The pass this pane marked, wherever it is computed.</summary>
    internal ResultPage? MarkedResult => MainWindow.Instance?.Results?.Results.FirstOrDefault(page => page.ShownIn == Id);

    /// <summary>
    /// The pane whose element this is, from control templates included.
    /// <para>
    /// The visual tree stops at walls that are part of a template, so the
    /// walk also crosses those.
    /// </para>
    /// </summary>
    internal static ContentPane? Of(DependencyObject element)
    {
        // Without a main window there is no shell to map onto, so no pane is returned.
        var shell = MainWindow.Instance?.DiskCommanderContent;
        if (shell is null)
        {
            return null;
        }
        // Anything not under a SecondaryFilePane counts as primary, including detached elements.
        for (var node = element; node is not null; node = ParentOf(node))
        {
            if (node is SecondaryFilePane)
            {
                return shell.PaneOf(FilePane.Secondary);
            }
        }
        return shell.PaneOf(FilePane.Primary);
    }

    /// <summary>
    /// Text elements such as a Run are not Visuals, and VisualTreeHelper would throw on them. A
    /// Visual with no visual parent continues through its logical parent instead.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject node) =>
        node is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node)
            : LogicalTreeHelper.GetParent(node);

    /// <summary>
    /// The folder that is shown as a flat result and freed to space.
    /// </summary>
    internal FileObject? FreeUpSpacePlace => IsPrimary ? _shell.FreeUpSpacePlace : _shell.FreeUpSpacePlaceIn(this);

    internal void ShowFolderInResult(FileObject folder)
    {
        // The primary routes through SelectFolder as if the tree view chose it, so its selection
        // and history move with it.
        if (IsPrimary) { _shell.SelectFolder(folder, Content.SelectedFolderSourceType.TreeView); return; }
        _shell.ShowFolderInSecondaryResult(folder);
    }

    internal void ShowLens(AnalysisLens lens) => _shell.ShowLens(lens, this);

    internal void ShowLargestFiles(bool onlyUnchanged)
    {
        var files = LargestFiles;
        // Clears an earlier age bucket so it does not keep filtering the list shown now.
        files.ChangedBucket = null;
        files.OnlyUnchanged = onlyUnchanged;
        ShowLens(AnalysisLens.LargestFiles);
    }

    /// <summary>
    /// OnlyUnchanged is left as it was. Only the bucket changes.
    /// </summary>
    internal void ShowLargestFiles(FileAgeBucket changed) { LargestFiles.ChangedBucket = changed; ShowLens(AnalysisLens.LargestFiles); }

    internal void StartPass(ResultKind kind) => _shell.StartPass(kind, this);

    internal LargestFilesControl LargestFiles => IsPrimary ? _shell.LargestFilesControl : _shell.SecondaryLargestFiles;
    internal LargestFilesControl? LargestFilesIfBuilt => IsPrimary ? _shell.LargestFilesControlIfBuilt : _shell.SecondaryLargestFilesIfBuilt;

    /// <summary>
    /// One descriptor is shared by every pane. It watches Content.SelectedFolderProperty on
    /// whichever shell is passed in.
    /// </summary>
    private static readonly System.ComponentModel.DependencyPropertyDescriptor SelectedFolderDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Content.SelectedFolderProperty, typeof(Content));

    internal event EventHandler FolderChanged
    {
        // The primary folder is a dependency property, so its changes come from the property
        // system. The secondary raises its own event. A handler must be removed through the same
        // pane it was added on.
        add { if (IsPrimary) SelectedFolderDescriptor.AddValueChanged(_shell, value); else _shell.SecondaryFolderChanged += value; }
        remove { if (IsPrimary) SelectedFolderDescriptor.RemoveValueChanged(_shell, value); else _shell.SecondaryFolderChanged -= value; }
    }

    /// <summary>
    /// "== true" turns a missing secondary pane into false.
    /// </summary>
    internal bool CanGoBack => IsPrimary ? _shell.CanNavigateBack : _shell.SecondaryPane?.CanNavigateBack == true;
    internal bool CanGoForward => IsPrimary ? _shell.CanNavigateForward : _shell.SecondaryPane?.CanNavigateForward == true;
    /// <summary>
    /// These do nothing while no secondary pane exists.
    /// </summary>
    internal void GoBack() { if (IsPrimary) _shell.NavigateBack(); else _shell.SecondaryPane?.NavigateBack(); }
    internal void GoForward() { if (IsPrimary) _shell.NavigateForward(); else _shell.SecondaryPane?.NavigateForward(); }
    internal void GoUp() { if (IsPrimary) _shell.NavigateUp(); else _shell.SecondaryPane?.NavigateUp(); }
    internal void Refresh() { if (IsPrimary) MainWindow.Instance?.RefreshCurrentLocation(); else _shell.SecondaryPane?.Refresh(); }

    public override string ToString() => $"{Id} pane on {Folder?.FullPath ?? "-"} ({Destination.GetType().Name})";
}

public static class TreeViewEx
{
    public static TreeViewItem? ContainerFromItemRecursive(this ItemContainerGenerator root, object item)
    {
        // A null item has no container, so the search stops at once.
        if (item == null)
        {
            return null;
        }

        // ContainerFromItem looks only at this generator's own level. It returns null for
        // containers not yet generated, such as under collapsed or virtualized nodes, so items
        // there are not found.
        var treeViewItem = root.ContainerFromItem(item) as TreeViewItem;
        if (treeViewItem != null)
        {
            return treeViewItem;
        }

        // The search is depth-first and returns the first match. Children that have no realized
        // TreeViewItem are skipped.
        foreach (var child in root.Items)
        {
            treeViewItem = root.ContainerFromItem(child) as TreeViewItem;
            var result = treeViewItem?.ItemContainerGenerator.ContainerFromItemRecursive(item);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }
}
