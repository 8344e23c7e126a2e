using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.WinApp.Dialogs;
using MelsaRa.DiskCommander.WinApp.Licensing;
using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;
using MelsaRa.DiskCommander.WinApp.Logic.Results;
using MelsaRa.DiskCommander.WinApp.Logic.Scan;
using MelsaRa.DiskCommander.WinApp.Properties;
using MelsaRa.DiskCommander.WinApp.UI.Controls;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.DiskCommander.WinApp.UI.MainControls;
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.DiskCommander.WinApp.Main;

/// <summary>
///     Interaction logic for Content.xaml
/// </summary>
partial class Content
{
    /// <summary>
    ///     Places a duplicate search really reads: the roots of its scope, or the
    ///     searched place itself when it has no scope. Matched by containment
    ///     rather than identity.
    /// </summary>
    static IReadOnlyList<FileObject> PlacesReadByDuplicateSearch()
    {
        DuplicatesWizardVM? wizard = DuplicatesWindow.InstanceIfBuilt?.ControlIfBuilt?.ViewModel;
        FileObject? searchPlace    = wizard?.SearchPlace;
        if ( searchPlace == null )
            return Array.Empty<FileObject>();

        DuplicateSearchScope? scope = DuplicateSearchScope.Of( searchPlace );
        // A scope with no places still yields an empty list, not the searched place. Only a
        // missing scope falls back to the place itself.
        return scope?.Places.Select( place => place.Root ).ToList()
            ??                           [searchPlace];
    }

    static bool IsSameOrBelow( FileObject node, FileObject root )
    {
        // Containment is tested by walking parents and comparing references, so an equal path on
        // another node does not match.
        for ( FileObject? current = node; current != null; current = current.Parent )
            if ( ReferenceEquals( current, root ) )
                return true;

        return false;
    }

    /// <summary>
    ///     The page to wait its turn behind the duplicate search reading the very tree
    ///     it points at. There is a single search at a time, so any root it reads
    ///     waits, whatever its kind.
    /// </summary>
    bool WaitForDuplicateSearch( ResultPage page )
    {
        var location = page.Location;
        if ( location == null )
            return false;

        // Overlap counts both ways. A page above a searched root waits as well as one inside it;
        // for example, C:\ waits for a search of C:\Data.
        if ( !PlacesReadByDuplicateSearch().Any( place => IsSameOrBelow( location, place ) ||
                                                  IsSameOrBelow( place,    location ) ) )
            return false;

        // A running page only reports that it overlaps. It is never queued, and a page is never
        // queued twice.
        if ( !page.IsRunning && !this._queuedDuplicateSearches.Contains( page ) )
        {
            this._queuedDuplicateSearches.Add( page );
            page.IsWaiting = true;
        }

        return true;
    }

    /// <summary>
    ///     Leaves the queue: the page stops announcing its place in it and may run.
    ///     False when the page was not queued at all.
    /// </summary>
    internal bool StopWaiting( ResultPage page )
    {
        if ( page == null )
            return false;

        if ( !this._queuedDuplicateSearches.Remove( page ) )
            return false;

        page.IsWaiting = false;
        return true;
    }

    /// <summary>
    ///     Refreshes the status bar and the command bar when the duplicate search
    ///     changes, and lets the queued pages run that no longer have to wait.
    /// </summary>
    internal void OnDuplicateSearchStateChanged()
    {
        this.UpdateDuplicateSearchStatus();
        this.DiskCommanderNavigation?.RefreshCommandBar();
        this.RunQueuedDuplicateSearch();
    }

    /// <summary>
    ///     Shows in the status bar how many places the duplicate search covers.
    /// </summary>
    internal void UpdateDuplicateSearchStatus()
    {
        var wizard = DuplicatesWindow.InstanceIfBuilt?.ControlIfBuilt?.ViewModel;
        this.StatusBarControl?.ShowDuplicateSearch( wizard?.SearchedPlaceCount ?? 0 );
    }

    /// <summary>
    ///     The page at the head of the queue runs as soon as a search is no longer
    ///     reading what it will write. While the head still has to wait, the
    ///     pages behind it wait as well.
    /// </summary>
    internal void RunQueuedDuplicateSearch()
    {
        if ( this._queuedDuplicateSearches.Count == 0 )
            return;

        // This runs at background priority, so the state change that triggered it is finished
        // before the queue is checked again.
        this.Dispatcher.BeginInvoke( DispatcherPriority.Background, () =>
                                                                    {
                                                                        while ( this._queuedDuplicateSearches.Count > 0 )
                                                                        {
                                                                            var page = this._queuedDuplicateSearches[0];
                                                                            var p    = page.Location;
                                                                            // A head with no location never waits. Otherwise the
                                                                            // head and everything behind it stay queued while
                                                                            // its tree overlaps a place being read.
                                                                            if ( p != null && PlacesReadByDuplicateSearch().Any( place => IsSameOrBelow( p, place ) || IsSameOrBelow( place, p ) ) )
                                                                                break;

                                                                            // The page leaves the queue even when it is no
                                                                            // longer listed or already running. A closed page
                                                                            // therefore drops out instead of blocking the pages
                                                                            // behind it.
                                                                            this._queuedDuplicateSearches.RemoveAt( 0 );
                                                                            page.IsWaiting = false;
                                                                            if ( MainWindow.Instance?.Results.Results.Contains( page ) != true || page.IsRunning )
                                                                                continue;

                                                                            this.RunResult( page );
                                                                        }
                                                                    } );
    }

    public void ApplyEdition()
    {
        if ( Edition.IsValnoLio )
        {
            this.ApplyValnoLioEdition();
            return;
        }
        // The locks are set both ways, so calling this again after a change of edition also
        // unlocks the tabs.
        var isFree = !Edition.HasPremiumFeatures;
        this.Tab_UsedSpaceStats.IsLocked   = isFree;
        this.Tab_Snapshots.IsLocked        = isFree;
        this.Tab_FileChangeLog.IsLocked    = isFree;
        this.Tab_OpenFiles.IsLocked        = isFree;
        if ( isFree is false ) return;
        // In the free edition a locked tab that is already selected is swapped for the file list.
        if ( this.TabControl_Content.SelectedItem is not SideNavigationTabItem { IsLocked: true } )
            return;

        this.Tab_FileList.IsSelected = true;
    }

    // ValnoLio shows only the file lists, without the side navigation's rail.
    void ApplyValnoLioEdition()
    {
        this.TabControl_Content.IsRailVisible = false;
        foreach (var item in this.TabControl_Content.Items)
            if (item is SideNavigationTabItem tab && !this.IsValnoLioPage(tab))
                tab.Visibility = Visibility.Collapsed;

        this.Tab_FileList.IsSelected = true;
    }

    bool IsValnoLioPage(SideNavigationTabItem? tab) =>
        tab != null && ( ReferenceEquals(tab, this.Tab_FileList) || ReferenceEquals(tab, this.Tab_FilteredFileList) || ReferenceEquals(tab, this.Tab_MarkedFileList) );

    // A gated tab must never become the current one while its feature is
    // locked: the previous tab is restored as soon as the lock is seen and
    // the event is marked handled. ValnoLio shows only the file lists, so
    // every other page is gated the same way.
    bool HandleGatedTabSelection(SelectionChangedEventArgs e)
    {
        // Setting IsSelected below raises this same event again. The flag stops that nested
        // selection from being gated a second time.
        if ( this._revertingGatedSelection )
            return false;

        var selected = this.TabControl_Content.SelectedItem;
        if ( selected is not SideNavigationTabItem tab )
            return false;

        var gated = tab.IsLocked || ( Edition.IsValnoLio && !IsValnoLioPage( tab ) );
        if ( !gated )
            return false;

        // The first unlocked tab that was left is restored. With none, the file list is used,
        // which is never locked.
        var previous = e.RemovedItems.OfType<SideNavigationTabItem>().FirstOrDefault( t => !t.IsLocked ) ?? this.Tab_FileList;

        this._revertingGatedSelection = true;
        try
        {
            previous.IsSelected = true;
        }
        finally
        {
            this._revertingGatedSelection = false;
        }

        e.Handled = true;

        // ValnoLio only hides pages, so there is no upgrade offer there. Only a tab locked by the
        // edition records the upsell and offers the upgrade.
        var showUpgradeDialog = tab.IsLocked && !Edition.IsValnoLio;
        if ( showUpgradeDialog )
        {
            if ( this.PremiumFeatureOf( tab ) is { } untouched )
                UpsellTracker.Record( untouched );
        }

        // Focus and the dialog are deferred until the selection change has finished, so they act
        // on the restored tab.
        this.Dispatcher.BeginInvoke( () =>
                                     {
                                         previous.Focus();
                                         if ( showUpgradeDialog )
                                             FeatureGate.OfferUpgrade( this.PremiumFeatureOf( tab ) );
                                     } );
        return true;
    }

    PremiumFeature? PremiumFeatureOf( SideNavigationTabItem tab )
    {
        if ( ReferenceEquals( tab, this.Tab_UsedSpaceStats ) )
            return PremiumFeature.UsedSpaceStatistics;

        if ( ReferenceEquals( tab, this.Tab_Snapshots ) )
            return PremiumFeature.Snapshots;

        if ( ReferenceEquals( tab, this.Tab_FileChangeLog ) )
            return PremiumFeature.FileChangeLog;

        if ( ReferenceEquals( tab, this.Tab_OpenFiles ) )
            return PremiumFeature.OpenFiles;

        return null;
    }

    public void ShowElevationHintFor( FileObject scanTarget )
    {
        if ( !ElevationOffer.ShouldShowScanHint( scanTarget ) )
            return;

        this._elevationHintTarget = scanTarget;
        this.StatusBarControl.ShowElevationHint( true );
    }

    public void HideElevationHint()
    {
        this._elevationHintTarget = null;
        this.StatusBarControl.ShowElevationHint( false );
    }

    public void RestartForFastAnalysis()
            => ElevationOffer.RestartAsAdministrator( this.StatusBarControl.IsElevationHintVisible ? this._elevationHintTarget : null, this.SearchText );

    public void DismissElevationHint()
    {
        ElevationOffer.DismissScanHint();
        this.HideElevationHint();
        this._homeControl?.RefreshElevationHint();
    }

    public void ApplyElevationHintSetting()
    {
        if ( !SharedConfig.UserSettings.OfferFastScanOnScan )
            this.HideElevationHint();

        this._homeControl?.RefreshElevationHint();
    }

    internal HomeControl HomePage       => this._homeControl ??= new HomeControl();

  #region Init_HomePage

    void Init_HomePage()
    {
        if ( this._homePageInitialized )
            return;
        this._homePageInitialized = true;
        //ValnoLio opens on its file lists
        if ( Edition.IsValnoLio )
            return;

        // Visibility is applied before the selection, so a hidden Home tab is never selected at
        // start.
        this.ApplyHomePageVisibility();

        // After a restart for elevation, the tab the restart brought up is kept instead of jumping
        // to Home.
        if ( this.Tab_Home.Visibility == Visibility.Visible && !App.IsRestartAfterElevation )
            this.Tab_Home.IsSelected = true;

        this.ApplyHomePageOverlay();
    }

    void ApplyHomePageOverlay()
    {
        //the page content is created only while the Home tab is the current one
        if ( ReferenceEquals( this.TabControl_Content.SelectedItem, this.Tab_Home ) && this.Tab_Home.Content == null )
            this.Tab_Home.Content = this.HomePage;
    }

    /// <summary>
    ///     Shows or hides the Home tab according to the user setting; a hidden
    ///     Home tab hands the selection to the file list.
    /// </summary>
    public void ApplyHomePageVisibility()
    {
        if ( Edition.IsValnoLio )
            return;

        var showHomePage = SharedConfig.UserSettings.DoNotShowHomePage is false;
        this._homeControl?.SyncSkipAtStartup();

        //the Home page must not keep its tab open: no tab, no page content
        if ( !showHomePage && this.Tab_Home.IsSelected )
            this.Tab_FileList.IsSelected = true;

        this.Tab_Home.Visibility = showHomePage ? Visibility.Visible : Visibility.Collapsed;
    }

  #endregion Init_HomePage

  #region compare snapshots

    /// <summary>
    ///     The other saved analyses of the drive of the given one, newest first.
    /// </summary>
    internal List<(ResultPage Result, string Text)> CompareCandidates( ResultPage page )
    {
        var     here = page.Location;
        var registry = MainWindow.Instance?.Results;
        if ( registry == null || here == null )
            return new List<(ResultPage, string)>();

        // Only saved analyses of the same drive are offered, and the page itself is left out.
        // Pages without a time sort last through DateTime.MinValue.
        return registry.Results.Where( other => other != page && other.Kind == ResultKind.Analysis && other.IsSaved
                                                                 && other.Location is { } location
                                                                 && SameDrive( here, location ) )
                       .OrderByDescending( other => other.Location?.AnalysisCreated ?? other.Finished?.LocalDateTime ?? DateTime.MinValue )
                       .Select( other => (other, LabelOf( other )) ).ToList();
    }

    static bool SameDrive( FileObject a, FileObject b )
    {
        // The volume is told by the serial number of its root, else by its
        // label and name.
        var one = a.GetVolume?.AbstractRootVolume;
        var two = b.GetVolume?.AbstractRootVolume;
        if ( one == null || two == null )
            return false;

        // Serial numbers are trusted only when both are non-empty. Otherwise label and name must
        // both match, ignoring case.
        if ( one.SerialNo.Length > 0 && two.SerialNo.Length > 0 )
            return string.Equals( one.SerialNo, two.SerialNo, StringComparison.OrdinalIgnoreCase );

        return string.Equals( one.VolumeLabel, two.VolumeLabel, StringComparison.OrdinalIgnoreCase ) && string.Equals( one.Name, two.Name, StringComparison.OrdinalIgnoreCase );
    }

    /// <summary>
    ///     The label of an analysis in the compare list: the kept name of a
    ///     snapshot, else its place and the time it finished.
    /// </summary>
    static string LabelOf( ResultPage page )
    {
        var snapshot = page.Location;
        // A kept snapshot is labelled by its kept name. Other pages use their name, or their path
        // when there is no location, plus the finish time if known.
        if ( snapshot != null && snapshot.IsVirtualAndRootVolume )
            return ResultLeafNode.KeptName( snapshot );

        return page.Finished is { } finished
                ? ( page.Location?.Name ?? page.LocationPath ) + " · " + SnapshotsVM.FormatWhen( finished.LocalDateTime )
                : page.Location?.Name ?? page.LocationPath;
    }

    internal void CompareKept( ResultPage one, ResultPage other )
    {
        // both the compared snapshots and the compare page are Snapshots
        if ( FeatureGate.BlockedInFreeEdition( PremiumFeature.Snapshots ) )
            return;

        if ( one.Location is not { } a || other.Location is not { } b )
            return;

        var registry = MainWindow.Instance?.Results;
        if ( registry == null )
            return;

        // older drawn first: differences, added and removed read over time
        var oneFirst = ( one.Finished ?? DateTimeOffset.MaxValue ) <= ( other.Finished ?? DateTimeOffset.MaxValue );
        var (older, olderSnap, newer, newerSnap) = oneFirst ? ( one, a, other, b ) : ( other, b, one, a );

        var page = registry.Start( ResultKind.Comparison, newerSnap, new ResultParameters( ComparisonKey( older, newer ) ) );
        this.SnapshotsControl.Show( page, olderSnap, newerSnap, one );
        this.ShowResult( page );
    }

    // the key names the newer drive without its leading [n] counter and
    // both compared analyses
    static string ComparisonKey( ResultPage older, ResultPage newer )
    {
        // A leading counter such as "[2] " is stripped, so "[2] C:" gives "C:".
        var label = Regex.Replace( newer.Location?.Name ?? string.Empty, @"^\[\d+\]\s*", string.Empty );
        return $"{label} · {ResultTimeText( older )} → {ResultTimeText( newer )}";
    }

    /// <summary>
    ///     Opening a kept snapshot without its reading starts it: the tree is
    ///     filled from its database.
    /// </summary>
    static void ReadSnapshotOf( Destination destination )
    {
        if ( destination is LocationDestination && UnreadSnapshotOf( destination ) is { } snapshot )
            LoadKeptSnapshot( snapshot );
    }

    /// <summary>
    ///     The volume of a destination when it is a kept snapshot not read yet;
    ///     null otherwise.
    /// </summary>
    internal static FileObject? UnreadSnapshotOf( Destination destination )
    {
        // Only a volume whose parent holds loaded snapshots and that is neither analyzed nor being
        // scanned counts as an unread kept snapshot.
        if ( ( ( destination as ResultDestination )?.Target ?? ( destination as LocationDestination )?.Target )?.GetVolume is not { } volume || volume.Parent is not
                    { IsLoadedSnapshots: true } || volume.IsFolderAnalyzed || volume.IsScanRunningOrScheduled )
            return null;

        return volume;
    }

    /// <summary>
    ///     Reads the kept snapshot from its own database file.
    /// </summary>
    internal static void LoadKeptSnapshot( FileObject snapshot )
    {
        // An analyzed or scanning snapshot is left alone, so opening it twice never starts a
        // second reading.
        if ( snapshot.IsFolderAnalyzed || snapshot.IsScanRunningOrScheduled || MainWindow.Instance is not { } main )
            return;

        var databasePath = snapshot.AbstractRootVolume?.DatabasePath;

        // Every kept snapshot read stays in memory, so open readings are capped:
        // the coldest ones are unloaded first.
        if ( main.DiskCommanderContent.UnloadColdestKept( 1 ) && databasePath != null )
            snapshot = FileObject.AllDrives.FirstOrDefault( drive => drive.IsVirtualAndRootVolume
                               && string.Equals( drive.AbstractRootVolume?.DatabasePath, databasePath, StringComparison.OrdinalIgnoreCase ) )
                               ?? snapshot;

        main.StartScan( snapshot, false, false, false );
        // The pages are marked as reading only when the scan was really started or scheduled, so a
        // refused start leaves them as they were.
        if ( !snapshot.IsScanRunningOrScheduled )
            return;

        //the pages of the snapshot show that its tree is being read in
        foreach (var page in main.Results.Results)
            if ( page.IsKeptSnapshot && ReferenceEquals( page.Location?.GetVolume, snapshot ) )
                page.IsReading = true;
    }

    /// <summary>
    ///     Sends the coldest read kept snapshots - the ones not shown for the
    ///     longest time - out of memory until at most the given number stay
    ///     read. The page shown at the moment is never unloaded.
    /// </summary>
    internal bool UnloadColdestKept( int keep )
    {
        var registry = MainWindow.Instance?.Results;
        if ( registry == null )
            return false;

        // Only one page per volume counts here, the most recently shown of its pages, so several
        // pages over one kept snapshot take a single slot. The list then runs coldest first, and
        // the loop unloads from its head.
        var coldest = registry.Results.Where( CanUnload ).GroupBy( page => page.Location!.GetVolume! ).Select( pages => pages.OrderByDescending( page => page.LastShown ).First() )
                              .OrderBy( page => page.LastShown ).ToList();

        var count   = coldest.Count;
        var any     = false;
        foreach (var page in coldest)
        {
            // The count falls only when something is really unloaded. A skipped current page still
            // counts, so with keep 1, three cold volumes and the middle one current, exactly one
            // is unloaded.
            if ( count <= keep )
                break;

            // The shown page is skipped rather than ending the loop, so older-shown pages behind
            // it can still go.
            if ( ReferenceEquals( page, this.CurrentResult ) )
                continue;

            this.UnloadKeptSnapshot( page );
            count--;
            any = true;
        }

        return any;
    }

    internal static bool CanUnload( ResultPage? page ) =>
        page is { IsKeptSnapshot: true, IsRunning: false } &&
        page.Location?.GetVolume is { } v && v.IsFolderAnalyzed && !v.IsScanRunningOrScheduled;

    /// <summary>
    ///     Unloads a kept snapshot read meanwhile: its tree is gone, and the
    ///     page takes the stored reading again. Its database leaves the memory
    ///     database as well - opening the page again reads it in once more.
    /// </summary>
    internal void UnloadKeptSnapshot( ResultPage? page )
    {
        // Unloading needs an unloadable page, a volume, a database path and the main window.
        // Without any of them nothing changes.
        if ( !CanUnload( page ) || page!.Location?.GetVolume is not { } volume || volume.AbstractRootVolume?.DatabasePath is not { } path || MainWindow.Instance is not { } main )
            return;

        // The summary, the finish time and whether the page is current are taken before the volume
        // is removed, since the page is rebuilt from them after the reload.
        var summarized = page.Summary;
        // A missing finish time falls back to now, so the restored page always carries a time.
        var finished   = page.Finished ?? DateTimeOffset.Now;
        var current    = this.CurrentResult == page;

        main.RemoveFile( volume );

        if ( volume.AbstractRootVolume is { } memory )
            VirtualFiles.ReleaseMemoryDatabase( memory );

        // The database file is registered again before the virtual drives are reloaded. This is
        // what brings the snapshot back as an unread drive.
        SharedConfig.AddNewAnalysisFile( path );
        main.LoadVirtualDrives();
        this.RefreshPaneSnapshots();

        //after the reload: the drive is the fresh main copy again
        var drive = FileObject.AllDrives.FirstOrDefault( drive => drive.IsVirtualAndRootVolume
                       && string.Equals( drive.AbstractRootVolume?.DatabasePath, path, StringComparison.OrdinalIgnoreCase ) );

        //the page of the reloaded drive takes back the summary and the time
        //of the reading
        if ( drive != null && main.Results.FindAbout( ResultKind.Analysis, drive ) is { } back )
        {
            back.RestoreAsKept( summarized, finished );
            if ( current )
                this.ShowResult( back );
        }
    }

  #endregion compare snapshots
}
