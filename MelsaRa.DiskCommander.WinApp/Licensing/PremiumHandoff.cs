using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;
using System.Diagnostics;
using System.IO;

namespace MelsaRa.DiskCommander.WinApp.Licensing;

/// <summary>
/// <para>
/// Hand-off from the Free edition to the installed Premium: when a Premium is installed on
/// this machine, the free copy starts that Premium installation with the same command line.
/// </para>
/// <para>
/// The hand-off never targets the running app itself: the executable path is excluded to
/// rule out self-spawn loops.
/// </para>
/// </summary>
internal static class PremiumHandoff
{
    /// <summary>
    /// <para>
    /// Tries to start the installed Premium with the original arguments. Returns
    /// <c>true</c> only when the Premium process could be started - the caller must then
    /// treat the free copy as hand-off and stop everything it set up.
    /// </para>
    /// <para>
    /// Preconditions, cheapest first: Free edition, an installed Premium, an EXE present at
    /// the recorded install path, distinct from the running app and at least as new.
    /// </para>
    /// </summary>
    public static bool TryHandOffToInstalledPremium(string[] args)
    {
        // Any exception means "no hand-off", so the free copy keeps starting itself normally.
        try
        {
            if (!Edition.IsFree)
            {
                return false;
            }

            if (!SharedConfig.IsPremiumInstalled)
            {
                return false;
            }

            var target = ResolveInstalledExecutable();
            if (target is null)
            {
                return false;
            }

            if (!IsWorthHandingOverTo(target))
            {
                return false;
            }

            // Started directly from the EXE, with its own folder as the working directory so
            // relative paths resolve there.
            var startInfo = new ProcessStartInfo
            {
                FileName = target,
                WorkingDirectory = Path.GetDirectoryName(target) ?? string.Empty,
                UseShellExecute = false,
            };

            // Appended one by one so content with spaces (search terms, direct folder
            // paths) survives the composed Windows command line.
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            Logging.Internals.Log?.Info($"Free edition: handing over to the installed Premium at {target}");

            // true tells the caller this process must wind down; a null process counts as a failed
            // start.
            return Process.Start(startInfo) is not null;
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Debug("Hand-off to the installed Premium failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Resolves the installed Premium executable from the recorded install path, or
    /// <c>null</c> when there is none, the EXE is missing or the path resolves to the
    /// running app itself (running from the install dir).
    /// </summary>
    private static string? ResolveInstalledExecutable()
    {
        var installPath = SharedConfig.InstallPath;
        if (string.IsNullOrEmpty(installPath))
        {
            return null;
        }

        // The installed EXE is assumed to carry this fixed name inside the install folder.
        var exe = Path.Combine(installPath, "QuareTo.exe");
        if (!File.Exists(exe))
        {
            return null;
        }

        var self = Product.ExecutablePath;
        // The comparison uses full paths and ignores case, as Windows paths do, so a differently
        // cased or relative path to the same file still matches.
        if (!string.IsNullOrEmpty(self) &&
            string.Equals(Path.GetFullPath(self), Path.GetFullPath(exe),
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return exe;
    }

    /// <summary>
    /// <para>
    /// Hands over only to a build at least as new as the running one: if this copy looks
    /// newer than the installed EXE, it runs itself instead. Equal versions hand over.
    /// </para>
    /// <para>
    /// Unreadable version information counts as "handover possible".
    /// </para>
    /// </summary>
    private static bool IsWorthHandingOverTo(string target)
    {
        var installedVersion = TryReadFileVersion(target);
        var selfVersion = TryReadFileVersion(Product.ExecutablePath);

        var result = IsAtLeastAsNew(installedVersion, selfVersion);

        if (!result)
        {
            Logging.Internals.Log?.Info(
                $"Not handing over: installed Premium {installedVersion} is older than this build {selfVersion}");
        }

        return result;
    }

    /// <summary>
    /// Pure version comparison, extracted for tests: <c>true</c> when the installed build
    /// is at least as new as this one, or when either version is unknown.
    /// </summary>
    internal static bool IsAtLeastAsNew(Version? installed, Version? self)
    {
        if (installed is null || self is null)
        {
            // An unknown version never blocks the hand-off.
            return true;
        }

        return installed >= self;
    }

    /// <summary>
    /// File version of <paramref name="path"/> as a <see cref="Version"/> over the four
    /// numeric parts, or <c>null</c> when the path is unusable or carries no file info.
    /// </summary>
    private static Version? TryReadFileVersion(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return null;
        }

        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);

            // FileVersionInfo parts are read instead of the version string, so free text in the
            // version resource cannot break parsing.
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Debug($"Could not read the file version of {path}", ex);

            return null;
        }
    }
}
