using System.Security.AccessControl;
using System.Security.Principal;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.Shared.UpdateManager.Library.Support;

/// <summary>
/// The engine's data folders below one data root (history, mount registry, mount folders, package
/// cache, DISM logs and scratch) and the trust rule they are used under: a folder is used only when
/// it lies inside its root, is no reparse point and, where protection is required, only SYSTEM and
/// the Administrators can change it.
/// </summary>
public static class DataDirectories
{
    /// <summary>The data root, made absolute; <c>%ProgramData%\MelsaRa\UpdateManager</c> when none is configured.</summary>
    internal static string ResolveRoot(string? configured)
        => Path.GetFullPath(string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), "MelsaRa", "UpdateManager")
            : configured.Trim());

    internal static string Logs(string root) => Path.Combine(root, "Logs");

    internal static string Cache(string root) => Path.Combine(root, "Cache");

    public static string History(string root) => Path.Combine(root, "History");

    /// <summary>The folder below which the engine creates its mount folders.</summary>
    internal static string Mount(string root) => Path.Combine(root, "Mount");

    /// <summary>The folder of the mount registry file.</summary>
    internal static string Mounts(string root) => Path.Combine(root, "mounts");

    internal static string Scratch(string root) => Path.Combine(root, "Scratch");

    /// <summary>Whether the folders must carry the protected ACL: the override when given, else always.</summary>
    internal static bool RequiresProtection(bool? overrideValue) => overrideValue ?? true;

    /// <summary>
    /// Creates <paramref name="directory"/> below <paramref name="root"/> (the root with the
    /// protected ACL when <paramref name="protect"/> is set) and reports whether it can be trusted.
    /// </summary>
    /// <param name="trustedBase">When given, the root must lie inside it.</param>
    internal static bool TryEnsure(string directory, string root, string? trustedBase, bool protect)
    {
        try
        {
            var fullDirectory = Path.GetFullPath(directory);
            var fullRoot = Path.GetFullPath(root);
            if (!IsInside(fullDirectory, fullRoot)
                || (trustedBase is not null && !IsInside(fullRoot, Path.GetFullPath(trustedBase))))
            {
                Log?.Warning("The folder {0} is outside its trusted root {1}.", fullDirectory, fullRoot);
                return false;
            }

            if (!Directory.Exists(fullRoot))
            {
                CreateRoot(fullRoot, protect);
            }

            if (!IsTrustedExisting(fullRoot, trustedBase, protect))
            {
                return false;
            }

            // Folders below the root inherit its ACL.
            Directory.CreateDirectory(fullDirectory);
            return IsTrustedExisting(fullDirectory, trustedBase ?? fullRoot, protect);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or PlatformNotSupportedException or System.Security.SecurityException)
        {
            Log?.Warning(exception, "The folder {0} could not be prepared", directory);
            return false;
        }
    }

    /// <summary>
    /// Whether an existing folder can be trusted: it exists, neither it nor a folder between it and
    /// <paramref name="trustedBase"/> is a reparse point, and with <paramref name="protect"/> its
    /// owner and write access are limited to SYSTEM and the Administrators.
    /// </summary>
    internal static bool IsTrustedExisting(string directory, string? trustedBase, bool protect)
    {
        try
        {
            var current = new DirectoryInfo(Path.GetFullPath(directory));
            if (!current.Exists)
            {
                return false;
            }

            var limit = trustedBase is null ? null : Path.GetFullPath(trustedBase);
            if (limit is not null && !IsInside(current.FullName, limit))
            {
                return false;
            }

            for (var folder = current; folder is not null; folder = folder.Parent)
            {
                if ((folder.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    Log?.Warning("The folder {0} is a reparse point; it is not trusted.", folder.FullName);
                    return false;
                }

                // Without a trusted base only the folder itself is checked.
                if (limit is null || SamePath(folder.FullName, limit))
                {
                    break;
                }
            }

            return !protect || HasProtectedAcl(current);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or PlatformNotSupportedException or System.Security.SecurityException)
        {
            Log?.Warning(exception, "The folder {0} could not be checked", directory);
            return false;
        }
    }

    /// <summary>Creates a fresh, empty working folder below the scratch folder; null when none can be trusted.</summary>
    internal static string? TryCreateScratchDirectory(string root, string? trustedBase, bool protect)
    {
        var folder = Path.Combine(Scratch(root), Guid.NewGuid().ToString("N")[..12]);
        return TryEnsure(folder, root, trustedBase, protect) ? folder : null;
    }

    /// <summary>Deletes a working folder with its content; failures are logged only.</summary>
    internal static void DeleteScratchDirectory(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log?.Warning(exception, "The working folder {0} could not be deleted", folder);
        }
    }

    private static void CreateRoot(string root, bool protect)
    {
        if (!protect)
        {
            Directory.CreateDirectory(root);
            return;
        }

        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Protected folders need Windows ACLs.");
        }

        var parent = Path.GetDirectoryName(root);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // Owner Administrators, full control for SYSTEM and the Administrators only, nothing inherited.
        var security = new DirectorySecurity();
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        security.SetOwner(administrators);
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { system, administrators })
        {
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }

        new DirectoryInfo(root).Create(security);
    }

    private static bool HasProtectedAcl(DirectoryInfo folder)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var security = folder.GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access);
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !IsAdministrativeSid(owner))
        {
            Log?.Warning("The folder {0} is not owned by SYSTEM or the Administrators.", folder.FullName);
            return false;
        }

        const FileSystemRights changes = FileSystemRights.Write | FileSystemRights.Modify | FileSystemRights.Delete
            | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | FileSystemRights.DeleteSubdirectoriesAndFiles;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & changes) != 0
                && rule.IdentityReference is SecurityIdentifier sid && !IsAdministrativeSid(sid))
            {
                Log?.Warning("The folder {0} can be changed by {1}.", folder.FullName, sid.Value);
                return false;
            }
        }

        return true;
    }

    private static bool IsAdministrativeSid(SecurityIdentifier sid)
        => sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
           || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
           || sid.IsWellKnown(WellKnownSidType.CreatorOwnerSid)
           || sid.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"; // TrustedInstaller

    private static bool IsInside(string path, string root)
    {
        var trimmedRoot = Path.TrimEndingDirectorySeparator(root);
        var trimmedPath = Path.TrimEndingDirectorySeparator(path);
        var prefix = Path.EndsInDirectorySeparator(trimmedRoot) ? trimmedRoot : trimmedRoot + Path.DirectorySeparatorChar;
        return SamePath(trimmedPath, trimmedRoot) || trimmedPath.StartsWith(prefix, PathComparison);
    }

    private static bool SamePath(string first, string second)
        => string.Equals(Path.TrimEndingDirectorySeparator(first), Path.TrimEndingDirectorySeparator(second), PathComparison);

    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
