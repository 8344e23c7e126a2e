using System.Collections.Generic;

namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// The components a Windows Update package name is made of:
/// <c>Name~PublicKeyToken~Architecture~Language~Version</c>.
/// Useful for grouping entries of one update family, which DISM/PackageManager only expose
/// as flat name strings.
/// </summary>
/// <remarks>
/// This is a convention of Microsoft's Servicing Stack rather than a guaranteed format, so parsing
/// never throws - it simply reports a failed attempt through <see cref="TryParse(string, out PackageIdentity)"/>.
/// </remarks>
public readonly record struct PackageIdentity( string Name, string PublicKeyToken, string Architecture, string Language, Version? Version )
{
    /// <summary>
    /// The id of the product the package belongs to, independent of its concrete version,
    /// i.e. <c>Name~PublicKeyToken~Architecture~Language</c>.
    /// </summary>
    public string Family
        => $"{this.Name}~{this.PublicKeyToken}~{this.Architecture}~{this.Language}";

    /// <summary>
    /// Attempts to parse a package name into its components.
    /// </summary>
    public static bool TryParse( string? packageName, out PackageIdentity identity )
    {
        // Assigned first because every return path must leave the out value set.
        identity = default;

        // Null, empty and whitespace-only names fail early, before the split could yield a single
        // empty part.
        if( string.IsNullOrWhiteSpace( packageName ) )
            return false;

        // Surrounding whitespace is trimmed so it never ends up in the name or the version.
        var parts = packageName.Trim().Split( '~' );

        // five components at minimum: Name, PublicKeyToken, Architecture, Language, Version
        if( parts.Length < 5 || parts[ 0 ].Length == 0 )
            return false;

        // A version that itself contains '~' is rejoined so that no component after the language
        // is lost, e.g. "A~B~C~D~1~x" gives "1~x".
        var versionText = parts.Length == 5 ? parts[ 4 ] : string.Join( '~', parts, 4, parts.Length - 4 );
        // An unparsable version still yields a valid identity with a null Version, so grouping by
        // Family keeps working.
        var version = Version.TryParse( versionText, out var parsedVersion ) ? parsedVersion : null;

        identity = new PackageIdentity( parts[ 0 ], parts[ 1 ], parts[ 2 ], parts[ 3 ], version );
        return true;
    }
}
