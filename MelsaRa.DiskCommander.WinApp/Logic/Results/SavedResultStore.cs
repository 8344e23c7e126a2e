using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.Logic.Navigation;

namespace MelsaRa.DiskCommander.WinApp.Logic.Results;

/// <summary>
/// The kept-results ledger: the descriptor of every remembered result, and the act of adding,
/// looking up, forgetting, grouping, archiving and restoring them. Descriptors live in the user settings
/// (<see cref="SavedResults"/>), which are saved after every change.
/// Identity is the tuple of kind, location path and parameters; a kept analysis snapshot is also
/// found by the path of its database.
/// </summary>
static class SavedResultStore
{
    public const int ArchiveSize = 10;

    /// <summary>Adds or refreshes the descriptor for <paramref name="page"/>: an older descriptor of the same
    /// result is replaced, its group carried over, and the new one becomes the newest entry.</summary>
    public static void Remember( ResultPage page, string? snapshotPath = null )
    {
        // The settings list is created on first use, so Remember never fails on a fresh profile;
        // the same holds for Take and Unarchive.
        var results = MelsaRa.DiskCommander.LibEngine.Configuration.SharedConfig.UserSettings.SavedResults ??= new SavedResults();
        var descriptor = new MelsaRa.DiskCommander.LibEngine.DataStructures.SavedResult
        {
            Kind = page.Kind.ToString(),
            LocationPath = page.LocationPath,
            Parameters = page.Parameters.Key,
            Summary = page.Summary,
            FinishedUtc = ( page.Finished ?? ( DateTimeOffset.Now ) ).UtcDateTime,
            SnapshotPath = snapshotPath ?? string.Empty
        };
        // The group is read before the old descriptor is removed below; swapping these two steps
        // would always leave the new descriptor ungrouped.
        descriptor.Group = results.FirstOrDefault( s => Describes( s, descriptor ) )?.Group ?? string.Empty;

        // RemoveAll rather than Remove clears every duplicate of the same result, so at most one
        // descriptor per kind, location and parameters survives, and Add puts it last, making it
        // the newest.
        results.RemoveAll( s => Describes( s, descriptor ) );
        results.Add( descriptor );
        SharedConfig.UserSettings.Save( false );
    }

    /// <summary>The file behind a kept result while it exists; otherwise <see langword="null"/>.</summary>
    public static string? FileOf( ResultPage page )
    {
        // A kept snapshot is found through the database of its own drive, while any other saved
        // page goes through the ledger's recorded snapshot path; the match is the same kind,
        // location and parameters test as Describes, with the location compared without regard to
        // case.
        var path = page.IsKeptSnapshot ? page.Location?.AbstractRootVolume?.DatabasePath
                 : page.IsSaved ? SharedConfig.UserSettings.SavedResults?.FirstOrDefault( s =>
                     string.Equals( s.Kind, page.Kind.ToString(), StringComparison.Ordinal ) &&
                     string.Equals( s.LocationPath, page.LocationPath, StringComparison.OrdinalIgnoreCase ) &&
                     string.Equals( s.Parameters, page.Parameters.Key, StringComparison.Ordinal ) )?.SnapshotPath
                 : null;
        // An empty or stale path answers null, so callers only ever get a file that exists at this
        // moment.
        return !string.IsNullOrEmpty( path ) && File.Exists( path ) ? path : null;
    }

    /// <summary>Removes the descriptor for <paramref name="page"/> and answers the snapshot path it
    /// recorded, if it had one.</summary>
    public static string? Forget( ResultPage page )
    {
        var results = SharedConfig.UserSettings.SavedResults;
        if (results is not { Count: > 0 })
        {
            return null;
        }

        // The snapshot path is read before the removal below, because once the descriptor is gone
        // it can no longer be found.
        var snapshotPath = results.FirstOrDefault( s =>
            string.Equals( s.Kind, page.Kind.ToString(), StringComparison.Ordinal ) &&
            string.Equals( s.LocationPath, page.LocationPath, StringComparison.OrdinalIgnoreCase ) &&
            string.Equals( s.Parameters, page.Parameters.Key, StringComparison.Ordinal ) )?.SnapshotPath;

        // Settings are saved only when something was actually removed, so forgetting an unkept
        // page writes nothing.
        if ( results.RemoveAll( s =>
            string.Equals( s.Kind, page.Kind.ToString(), StringComparison.Ordinal ) &&
            string.Equals( s.LocationPath, page.LocationPath, StringComparison.OrdinalIgnoreCase ) &&
            string.Equals( s.Parameters, page.Parameters.Key, StringComparison.Ordinal ) ) > 0 )
        {
            SharedConfig.UserSettings.Save( false );
        }

        // An empty recorded path comes back as null, so callers need only a null check.
        return !string.IsNullOrEmpty( snapshotPath ) ? snapshotPath : null;
    }

    /// <summary>Puts the kept results back as pages: snapshots whose drive is present as kept analyses,
    /// all others as saved pages. A snapshot descriptor whose database no longer exists is dropped from the list.</summary>
    public static void RestoreInto( ResultRegistry registry )
    {
        var results = SharedConfig.UserSettings.SavedResults;
        if ( results is not { Count: > 0 } )
        {
            return;
        }

        // Duplicate and cleanup results are no longer kept.
        if ( results.RemoveAll( descriptor => descriptor.Kind is "Duplicates" or "Cleanup" ) > 0 )
        {
            SharedConfig.UserSettings.Save( false );
        }

        // Descriptors with a vanished database are collected here and removed after the loop,
        // since removing from results while iterating it would throw.
        var missing = new List<MelsaRa.DiskCommander.LibEngine.DataStructures.SavedResult>();
        foreach ( var descriptor in results )
        {
            // A kind name that no longer parses is skipped but kept in the list, so it is neither
            // restored nor dropped.
            if ( !Enum.TryParse( descriptor.Kind, out ResultKind kind ) )
            {
                continue;
            }

            var drive = descriptor.LocationPath.Length > 0 ? FileObject.Computer?.Find( descriptor.LocationPath ) : null;
            // A snapshot is restored only when its virtual drive is currently loaded; the analysis
            // page is then bound to that drive and not to the original location.
            var snapshotDrive = kind == ResultKind.Analysis && descriptor.SnapshotPath.Length > 0
                ? SnapshotDriveOf( descriptor.SnapshotPath ) : null;
            if ( snapshotDrive is not null )
            {
                // The lookup keeps a second restore, or a page already open for the same drive,
                // from producing a duplicate page.
                if ( registry.FindAbout( ResultKind.Analysis, snapshotDrive ) is null )
                {
                    var page = registry.Start( ResultKind.Analysis, snapshotDrive, ResultParameters.None );
                    page.IsSaved = true;
                    page.RestoreAsKept( descriptor.Summary, new DateTimeOffset( descriptor.FinishedUtc, TimeSpan.Zero ) );
                }
            }
            else if ( kind == ResultKind.Analysis && descriptor.SnapshotPath.Length > 0 )
            {
                if ( !File.Exists( descriptor.SnapshotPath ) )
                {
                    missing.Add( descriptor );
                }
            }
            else
            {
                // An empty parameter key maps to ResultParameters.None, the same value a page
                // without parameters carries.
                var parameters = descriptor.Parameters.Length > 0 ? new ResultParameters( descriptor.Parameters ) : ResultParameters.None;
                // As above, a page already open for the same result is left untouched instead of
                // being started a second time.
                if ( registry.Find( kind, drive, descriptor.LocationPath, parameters ) is null )
                {
                    var page = registry.Start( kind, drive, descriptor.LocationPath, parameters );
                    page.IsSaved = true;
                    page.RestoreAsSaved( descriptor.Summary, new DateTimeOffset( descriptor.FinishedUtc, TimeSpan.Zero ) );
                }
            }
        }

        if ( missing.Count > 0 )
        {
            // Removal goes by reference through the collected list, so a different descriptor with
            // equal fields is never taken along.
            results.RemoveAll( missing.Contains );
            SharedConfig.UserSettings.Save( false );
        }
    }

    /// <summary>The descriptor behind a kept snapshot file, if any.</summary>
    public static MelsaRa.DiskCommander.LibEngine.DataStructures.SavedResult? DescriptorOf( string? snapshotPath )
        => !string.IsNullOrEmpty( snapshotPath )
            ? SharedConfig.UserSettings.SavedResults?.FirstOrDefault(
                s => string.Equals( s.SnapshotPath, snapshotPath, StringComparison.OrdinalIgnoreCase ) ) : null;

    /// <summary>The virtual root drive whose database is <paramref name="path"/>, if any.</summary>
    public static FileObject? SnapshotDriveOf( string path )
        => FileObject.AllDrives.FirstOrDefault( drive => drive.IsVirtualAndRootVolume &&
            string.Equals( drive.AbstractRootVolume?.DatabasePath, path, StringComparison.OrdinalIgnoreCase ) );

    /// <summary>The folder that stores kept result databases.</summary>
    public static string KeptFolder => Path.Combine( SharedConfig.LocalApplicationData, "KeptResults" );

    /// <summary>Whether <paramref name="path"/> lies directly in the kept folder.</summary>
    public static bool IsKeptFile( string? path )
        => !string.IsNullOrEmpty( path ) &&
           string.Equals( Path.GetDirectoryName( path )?.TrimEnd( Path.DirectorySeparatorChar ),
               KeptFolder.TrimEnd( Path.DirectorySeparatorChar ), StringComparison.OrdinalIgnoreCase );

    /// <summary>Forgets the descriptor pointing at a snapshot file; the file itself is left alone.</summary>
    public static void ForgetSnapshot( string path )
    {
        var results = SharedConfig.UserSettings.SavedResults;
        // A null list gives a null count, which does not match "is > 0", so nothing is saved when
        // there is no ledger.
        if ( results?.RemoveAll( s => string.Equals( s.SnapshotPath, path, StringComparison.OrdinalIgnoreCase ) ) is > 0 )
        {
            SharedConfig.UserSettings.Save( false );
        }
    }

    /// <summary>Raised after the names of the kept groups change, so an open sidebar follows along.</summary>
    public static event EventHandler? GroupsChanged;

    /// <summary>The descriptor of a saved <paramref name="page"/>: for a kept snapshot the one of its database,
    /// otherwise the one with the same kind, location and parameters.</summary>
    public static MelsaRa.DiskCommander.LibEngine.DataStructures.SavedResult? DescriptorOf( ResultPage page )
    {
        var results = SharedConfig.UserSettings.SavedResults;
        if ( !page.IsSaved || results is null )
        {
            return null;
        }

        // A kept snapshot is looked up by its database first, because its location may differ from
        // the one recorded when it was kept; the kind, location and parameters match is the
        // fallback.
        if ( page.IsKeptSnapshot )
        {
            var path = page.Location?.GetVolume?.AbstractRootVolume?.DatabasePath;
            if ( path is not null &&
                results.FirstOrDefault( s => string.Equals( s.SnapshotPath, path, StringComparison.OrdinalIgnoreCase ) ) is { } bySnapshot )
            {
                return bySnapshot;
            }
        }

        return results.FirstOrDefault( s =>
            string.Equals( s.Kind, page.Kind.ToString(), StringComparison.Ordinal ) &&
            string.Equals( s.LocationPath, page.LocationPath, StringComparison.OrdinalIgnoreCase ) &&
            string.Equals( s.Parameters, page.Parameters.Key, StringComparison.Ordinal ) );
    }

    /// <summary>The kept group of a result; empty while it has none, or while it is not kept at all.</summary>
    public static string GroupOf( ResultPage page )
        => DescriptorOf( page )?.Group ?? string.Empty;

    /// <summary>All group names in use, A-Z without regard to case.</summary>
    public static IReadOnlyList<string> Groups
        => ( SharedConfig.UserSettings.SavedResults ?? [ ] )
            .Select( s => s.Group ).Where( group => group.Length > 0 )
            .Distinct( StringComparer.CurrentCultureIgnoreCase )
            .OrderBy( group => group, StringComparer.CurrentCultureIgnoreCase ).ToList();

    /// <summary>Sets the kept group of a result; an empty name lifts it out again. A kept snapshot also gets a
    /// descriptor when it has none of its own yet, so it can belong with its group.</summary>
    public static void SetGroup( ResultPage page, string group )
    {
        var descriptor = DescriptorOf( page );
        // A kept snapshot page may have lost its descriptor, for example after Forget or Take.
        if ( descriptor is null && page.IsKeptSnapshot )
        {
            // The descriptor is no longer in the ledger, so Remember writes one in its place before the group is set.
            var path = page.Location?.GetVolume?.AbstractRootVolume?.DatabasePath;
            if ( path is not null )
            {
                Remember( page, path );
                descriptor = DescriptorOf( page );
            }
        }
        if ( descriptor is null )
        {
            return;
        }

        // Names are trimmed, so "A " and "A" become one group; Groups then merges names that
        // differ only in case.
        descriptor.Group = group.Trim();
        SharedConfig.UserSettings.Save( false );
        GroupsChanged?.Invoke( null, EventArgs.Empty );
    }

    /// <summary>Renames a group, or dissolves it into the ungrouped when <paramref name="to"/> is empty.</summary>
    public static void RenameGroup( string from, string to )
    {
        foreach ( var descriptor in SharedConfig.UserSettings.SavedResults ?? [ ] )
        {
            // Matching ignores case, so renaming "Work" also moves entries filed under "work", the
            // same rule Groups uses to merge names.
            if ( string.Equals( descriptor.Group, from, StringComparison.CurrentCultureIgnoreCase ) )
            {
                descriptor.Group = to.Trim();
            }
        }

        // Settings are saved and GroupsChanged is raised even when no descriptor matched.
        SharedConfig.UserSettings.Save( false );
        GroupsChanged?.Invoke( null, EventArgs.Empty );
    }

    public static void DissolveGroup( string group ) => RenameGroup( group, string.Empty );

    /// <summary>The archived results, newest first; never more than <see cref="ArchiveSize"/>.</summary>
    public static IReadOnlyList<MelsaRa.DiskCommander.LibEngine.DataStructures.SavedResult> Archived
        => SharedConfig.UserSettings.ArchivedResults ?? [ ];

    /// <summary>Takes the descriptor of <paramref name="page"/> out of the saved results: found by its snapshot
    /// path, else by kind, location and parameters, or made new when there is none.</summary>
    internal static MelsaRa.DiskCommander.LibEngine.DataStructures.SavedResult Take(ResultPage page, string? snapshotPath = null)
    {
        var results = SharedConfig.UserSettings.SavedResults ??= new SavedResults();
        // The snapshot path wins over identity so that the exact descriptor of that database is
        // taken; the kind, location and parameters match is only the fallback.
        var descriptor = snapshotPath is not null ? results.FirstOrDefault( s => string.Equals( s.SnapshotPath, snapshotPath, StringComparison.OrdinalIgnoreCase ) ) : null;
        descriptor ??= results.FirstOrDefault( s =>
            string.Equals( s.Kind, page.Kind.ToString(), StringComparison.Ordinal ) &&
            string.Equals( s.LocationPath, page.LocationPath, StringComparison.OrdinalIgnoreCase ) &&
            string.Equals( s.Parameters, page.Parameters.Key, StringComparison.Ordinal ) );
        // When none exists a fresh one is built, so Take always returns a descriptor that is no
        // longer in the saved results, ready to be archived.
        descriptor ??= new MelsaRa.DiskCommander.LibEngine.DataStructures.SavedResult
        {
            Kind = page.Kind.ToString(),
            LocationPath = page.LocationPath,
            Parameters = page.Parameters.Key,
            Summary = page.Summary,
            FinishedUtc = ( page.Finished ?? ( DateTimeOffset.Now ) ).UtcDateTime,
            SnapshotPath = snapshotPath ?? string.Empty
        };

        // Removing a new descriptor that was never in the list does nothing.
        results.Remove( descriptor );
        return descriptor;
    }

    /// <summary>Puts descriptors at the front of the archive, replacing older copies of the same result,
    /// and trims the archive to <see cref="ArchiveSize"/>.</summary>
    internal static void Archive( IEnumerable<MelsaRa.DiskCommander.LibEngine.DataStructures.SavedResult> descriptors )
    {
        var archive = SharedConfig.UserSettings.ArchivedResults ??= new SavedResults();
        foreach ( var descriptor in descriptors )
        {
            // Each descriptor goes to the front, so for a batch [a, b] the archive begins b, a:
            // the last one passed becomes the newest.
            archive.RemoveAll( s => Describes( s, descriptor ) );
            archive.Insert( 0, descriptor );
        }

        // The trim runs once after all inserts, so with 10 entries already archived and 3 added,
        // the 3 oldest fall off and 10 remain.
        if ( archive.Count > ArchiveSize )
        {
            archive.RemoveRange( ArchiveSize, archive.Count - ArchiveSize );
        }

        SharedConfig.UserSettings.Save( false );
    }

    /// <summary>Moves a descriptor from the archive back to the end of the saved results, replacing any
    /// descriptor of the same result.</summary>
    internal static void Unarchive( MelsaRa.DiskCommander.LibEngine.DataStructures.SavedResult descriptor )
    {
        // Removal is by reference, so the caller has to pass the instance taken from Archived.
        SharedConfig.UserSettings.ArchivedResults?.Remove( descriptor );
        var results = SharedConfig.UserSettings.SavedResults ??= new SavedResults();
        results.RemoveAll( s => Describes( s, descriptor ) );
        results.Add( descriptor );
        SharedConfig.UserSettings.Save( false );
    }

    /// <summary>A one-line label of a descriptor: its kind, location or parameters, snapshot file,
    /// summary and finish time.</summary>
    public static string LabelOf( MelsaRa.DiskCommander.LibEngine.DataStructures.SavedResult descriptor )
    {
        var title = Enum.TryParse( descriptor.Kind, out ResultKind kind )
            ? kind switch
            {
                ResultKind.Search => Properties.Resources.Result_Search,
                ResultKind.Analysis => Properties.Resources.Result_SpaceAnalysis,
                ResultKind.FilesInUse => Properties.Resources.TabItem_OpenFiles,
                ResultKind.Comparison => Properties.Resources.Crumb_Comparison,
                _ => descriptor.Kind
            }
            : descriptor.Kind;
        var where = descriptor.Parameters.Length > 0 ? descriptor.Parameters : descriptor.LocationPath;
        if ( descriptor.SnapshotPath.Length > 0 )
        {
            where += $" ({Path.GetFileName( descriptor.SnapshotPath )})";
        }

        // A default time, meaning none was recorded, is left out instead of being shown as year 1.
        var when = descriptor.FinishedUtc == default
            ? string.Empty
            : new DateTimeOffset( descriptor.FinishedUtc, TimeSpan.Zero ).ToLocalTime()
                .ToString( "g", System.Globalization.CultureInfo.CurrentCulture );
        // Blank parts are skipped, so no separator is left dangling, for example when the summary
        // is empty.
        return string.Join( " · ", new[] { title, where, descriptor.Summary, when }.Where( part => !string.IsNullOrWhiteSpace( part ) ) );
    }

    // Whether two descriptors name the same result: same kind, location and parameters.
    private static bool Describes( MelsaRa.DiskCommander.LibEngine.DataStructures.SavedResult first, MelsaRa.DiskCommander.LibEngine.DataStructures.SavedResult second )
        => string.Equals( first.Kind, second.Kind, StringComparison.Ordinal ) &&
           string.Equals( first.LocationPath, second.LocationPath, StringComparison.OrdinalIgnoreCase ) &&
           string.Equals( first.Parameters, second.Parameters, StringComparison.Ordinal );
}
