using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.UpdateManager.Library.Servicing;
using MelsaRa.Shared.UpdateManager.Library.Support;
using MelsaRa.Shared.WinRE.Dism;

namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// Determines - without installing - what an update file (<c>.cab</c> or <c>.msu</c>) would do to
/// the selected offline image.
/// </summary>
/// <remarks>
/// <para>
/// A <c>.cab</c> is queried directly through the image session: one CAB, one answer - applicable,
/// not applicable, or already installed.
/// </para>
/// <para>
/// A <c>.msu</c> wraps its actual content: an <c>.xml</c> package description plus one or more inner
/// CABs. The payload of the MSU is listed, its inner CABs are extracted, and each of them is queried
/// instead of the wrapping <c>.msu</c>.
/// </para>
/// </remarks>
internal sealed partial class PackageFileInspector
{
    /// <summary>WSUS offline-scan catalog inside an <c>.msu</c>; not part of the payload.</summary>
    private const string WsusScanFileName = "WSUSSCAN.cab";

    private readonly IPackageExpander _expander;
    private readonly ISystemEnvironment _environment;
    private readonly string _dataRoot;
    private readonly string? _trustedBase;
    private readonly bool _requireProtection;
    private readonly Func<string, object[], string> _text;

    internal PackageFileInspector(
        IPackageExpander expander,
        ISystemEnvironment environment,
        string dataRoot,
        string? trustedBase,
        bool requireProtection,
        Func<string, object[], string> text)
    {
        _expander = expander ?? throw new ArgumentNullException(nameof(expander));
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        _dataRoot = dataRoot;
        _trustedBase = trustedBase;
        _requireProtection = requireProtection;
        _text = text ?? throw new ArgumentNullException(nameof(text));
    }

    /// <summary>
    /// Classifies the content of <paramref name="filePath"/> by its extension alone: only <c>.msu</c>
    /// and <c>.cab</c> are recognised.
    /// </summary>
    internal static PackageFileType GetFileType(string filePath)
    {
        // A null path is treated like an empty one and classifies as Unknown instead of throwing.
        string extension = Path.GetExtension(filePath ?? string.Empty);
        if (extension.Equals(".cab", StringComparison.OrdinalIgnoreCase))
        {
            return PackageFileType.Cab;
        }

        if (extension.Equals(".msu", StringComparison.OrdinalIgnoreCase))
        {
            return PackageFileType.Msu;
        }

        return PackageFileType.Unknown;
    }

    /// <summary>
    /// What the file name alone tells about a package, nothing inspected.
    /// Used wherever a package has no usable inspection.
    /// </summary>
    internal static PackageFileInfo FromFileName(string filePath)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        string fileName = Path.GetFileName(filePath);
        // The first KB match in the name is the file's KB number; further matches are ignored
        // here.
        string? kbArticleId = KbArticle.FindAll(fileName).FirstOrDefault();
        return new PackageFileInfo
        {
            FilePath = filePath,
            FileType = GetFileType(filePath),
            Applicability = Applicability.Unknown,
            KbArticleId = kbArticleId,
            Kind = ClassifyFileName(fileName, kbArticleId is not null),
            Restart = RestartBehavior.Unknown,
        };
    }

    internal PackageFileInspection Inspect(
        IDismImageSession session,
        string filePath,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // Cancellation is checked here and between .msu payload entries; a CAB query itself
        // receives no token.
        cancellationToken.ThrowIfCancellationRequested();

        string fileName = Path.GetFileName(filePath);
        PackageFileType fileType = GetFileType(filePath);

        // Existence is checked before the extension, so a missing file with an unsupported
        // extension reports not found.
        if (!_environment.FileExists(filePath))
        {
            // Size stays 0 because a missing file has no length.
            return Invalid(filePath, fileType, 0, "Install_FileNotFound", [filePath], errorCode: null, detail: null);
        }

        if (fileType == PackageFileType.Unknown)
        {
            return Invalid(filePath, fileType, GetSize(filePath), "Install_UnsupportedFileType", [fileName], errorCode: null, detail: null);
        }

        // GetSize returns 0 instead of throwing when the length cannot be read.
        long size = GetSize(filePath);

        // Any type other than Cab reaching here is Msu, since Unknown returned above.
        return fileType switch
        {
            PackageFileType.Cab => InspectCab(session, filePath, size),
            _ => InspectMsu(session, filePath, size, cancellationToken),
        };
    }

    // ------------------------------------------------------------------ CAB

    private PackageFileInspection InspectCab(IDismImageSession session, string filePath, long size)
    {
        string fileName = Path.GetFileName(filePath);

        DismPackageInfo info;
        try
        {
            info = session.GetPackageInfoByPath(filePath, ignoreCheck: false);
        }
        catch (DismLayerException exception)
        {
            int? errorCode = DismErrors.TryGetErrorCode(exception);

            // 0x800F081E: the package is not applicable to this image.
            if (errorCode == unchecked((int)0x800F081E))
            {
                return Combine(
                    filePath,
                    PackageFileType.Cab,
                    size,
                    [PackageFileInspector.Content.NotApplicable(fileName)]);
            }

            // Every other DISM failure marks the file Invalid, and the DISM error code is kept for
            // the message.
            Internals.Log?.Warning(exception, "The package {0} could not be read", filePath);
            (string key, string[] arguments) = DescribeDismError(errorCode);
            return Invalid(filePath, PackageFileType.Cab, size, key, arguments, errorCode, exception.Message);
        }

        DismPackageInfo packageInfo = info;
        return Combine(
            filePath,
            PackageFileType.Cab,
            size,
            [PackageFileInspector.Content.Queried(fileName, packageInfo)]);
    }

    // ------------------------------------------------------------------ MSU

    /// <summary>
    /// Inspects an <c>.msu</c>: list its payload, then query each inner CAB.
    /// </summary>
    /// <remarks>
    /// The <c>.msu</c> container itself cannot be queried; each inner CAB can, which is why every
    /// one of them is extracted and queried on its own.
    /// </remarks>
    private PackageFileInspection InspectMsu(
        IDismImageSession session,
        string filePath,
        long size,
        CancellationToken cancellationToken)
    {
        string fileName = Path.GetFileName(filePath);

        IReadOnlyList<string> entries;
        try
        {
            entries = _expander.List(filePath, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Internals.Log?.Warning(exception, "The update package {0} could not be listed", filePath);
            return Invalid(filePath, PackageFileType.Msu, size, "Install_UnsupportedFileType", [fileName], errorCode: null, exception.Message);
        }

        // Blank names and the description and scan files are dropped, and duplicates are removed
        // ignoring case, so the same CAB listed twice is queried only once.
        string[] payload = entries
            .Where(name => !string.IsNullOrWhiteSpace(name) && !IsIgnoredMsuFile(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (payload.Length == 0)
        {
            // An MSU without a payload carries nothing for DISM.
            Internals.Log?.Warning(
                "The update package {0} contains no payload ({1} file(s) listed).",
                filePath,
                entries.Count);
            // An .msu with only description or scan files is Invalid, not NotApplicable.
            return Invalid(filePath, PackageFileType.Msu, size, "Install_UnsupportedFileType", [fileName], errorCode: null, detail: "no payload");
        }

        var contents = new List<PackageFileInspector.Content>();

        // Only create a scratch folder when there is a CAB to extract.
        string? scratch = payload.Any(IsCabName) ? TryCreateScratchDirectory() : null;
        try
        {
            foreach (string file in payload)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Non-CAB payload is never queried, so it always yields Unknown, and with it an
                // Unknown result for the whole .msu.
                if (!IsCabName(file) || scratch is null)
                {
                    contents.Add(PackageFileInspector.Content.Unknown(file));
                    continue;
                }

                // QueryInnerCab is given the scratch folder and the outer .msu path.
                contents.Add(QueryInnerCab(session, filePath, file, scratch, cancellationToken));
            }
        }
        finally
        {
            // Runs on cancellation and failure as well; DeleteScratchDirectory is also called with
            // null when no folder was created.
            DeleteScratchDirectory(scratch);
        }

        return Combine(filePath, PackageFileType.Msu, size, contents);
    }

    private PackageFileInspection Combine(
        string filePath,
        PackageFileType fileType,
        long size,
        IReadOnlyList<PackageFileInspector.Content> contents)
    {
        // Any Unknown content makes the whole file Unknown, even when another content needs
        // installing; otherwise NeedsInstall wins. Already installed needs every content
        // Installed, so a mix of Installed and NotApplicable ends as NotApplicable.
        Applicability applicability =
            contents.Any(content => content.Verdict == PackageFileInspector.ContentVerdict.Unknown) ? Applicability.Unknown
            : contents.Any(content => content.Verdict == PackageFileInspector.ContentVerdict.NeedsInstall) ? Applicability.Applicable
            : contents.All(content => content.Verdict == PackageFileInspector.ContentVerdict.Installed) ? Applicability.AlreadyInstalled
            : Applicability.NotApplicable;

        string fileName = Path.GetFileName(filePath);
        PackageFileInfo fromFileName = FromFileName(filePath);
        // Only queried contents carry Info, so the main content is the lowest-ranked queried one;
        // a cumulative update outranks a servicing stack in the same file. With no queried
        // content, title and kind come from the file name alone.
        PackageFileInspector.Content? main = contents
            .Where(content => content.Info is not null)
            .OrderBy(content => MainContentRank(content.Kind))
            .FirstOrDefault();

        var unresolved = contents.Any(content => content.Verdict is PackageFileInspector.ContentVerdict.Unknown);
        UpdateKind? fromWim = main?.Kind;
        // The kind from the queried content wins, except a servicing stack while some content
        // stayed unresolved. A generic file-name kind (Other) then falls back to the queried kind
        // if there is one.
        UpdateKind kind = fromWim is UpdateKind imageKind && !(unresolved && imageKind is UpdateKind.ServicingStack)
            ? imageKind
            // An unresolved package is not taken for a servicing stack; the file name decides then.
            : fromFileName.Kind == UpdateKind.Other
                ? fromWim ?? fromFileName.Kind
                : fromFileName.Kind;

        // For an .msu the KB number in the file name comes first, otherwise the main content's.
        string? kbArticleId = main?.KbArticleIds.FirstOrDefault();
        // For a .cab the queried content's KB number wins and the file name is the fallback; for
        // an .msu the order is reversed.
        kbArticleId = fileType == PackageFileType.Msu
            ? fromFileName.KbArticleId ?? kbArticleId
            : kbArticleId ?? fromFileName.KbArticleId;

        // Only a negative determination gets a headline. Applicable/Unknown fall to the details.
        (string? messageKey, string[] messageArguments) = applicability switch
        {
            Applicability.AlreadyInstalled => ("Install_AlreadyInstalled", Array.Empty<string>()),
            Applicability.NotApplicable => ("Install_NotApplicable", Array.Empty<string>()),
            _ => ((string?)null, Array.Empty<string>()),
        };

        var reached = new PackageFileInfo
        {
            FilePath = filePath,
            FileType = fileType,
            Applicability = applicability,
            KbArticleId = kbArticleId,
            Title = main?.Title,
            Kind = kind,
            Restart = contents.Select(content => content.File.Restart).DefaultIfEmpty(RestartBehavior.Unknown).Max(),
            SizeBytes = size,
            Contents = contents.Select(content => content.File).ToArray(),
            Message = messageKey is not null ? _text(messageKey, messageArguments.ToArray<object>()) : null,
        };
        // The separator is written only when there is a KB number, e.g. "..., 2 content(s),
        // KB5000000." versus "..., 0 content(s).".
        Internals.Log?.Info($"Package check {fileName}: {applicability}, {kind}, {contents.Count} content(s){(kbArticleId is not null ? ", " : string.Empty)}{kbArticleId}.");
        return new PackageFileInspection
        {
            Info = reached,
            MessageKey = messageKey,
            MessageArgs = messageArguments,
        };
    }

    private PackageFileInspection Invalid(
        string filePath,
        PackageFileType fileType,
        long size,
        string messageKey,
        string[] messageArgs,
        int? errorCode,
        string? detail)
    {
        PackageFileInfo fromFileName = FromFileName(filePath);
        Internals.Log?.Info($"Package check {Path.GetFileName(filePath)}: Invalid ({messageKey}{(detail is not null ? ": " + detail : string.Empty)}).");
        return new PackageFileInspection
        {
            Info = fromFileName with
            {
                FileType = fileType,
                Applicability = Applicability.Invalid,
                SizeBytes = size,
                Message = _text(messageKey, messageArgs.ToArray<object>()),
            },
            MessageKey = messageKey,
            MessageArgs = messageArgs,
            ErrorCode = errorCode,
            Detail = detail,
        };
    }

    /// <summary>One package file, reached: the inspected content, its verdict, and its raw DISM facts.</summary>
    /// <remarks>
    /// Carries the raw <see cref="DismPackageInfo"/> because the title and the KB article IDs of the
    /// content are taken from it.
    /// </remarks>
    private sealed record Content(
        PackageFileContent File,
        PackageFileInspector.ContentVerdict Verdict,
        DismPackageInfo? Info,
        IReadOnlyList<string> KbArticleIds,
        string? Title)
    {
        internal UpdateKind? Kind => File.Kind;

        internal static PackageFileInspector.Content Queried(string fileName, DismPackageInfo info)
        {
            PackageFileContent file = PackageMapper.ToFileContent(fileName, info);
            // Installed, install pending and superseded all count as installed. Only an explicit
            // false for Applicable makes a content not applicable; null or true falls to
            // NeedsInstall.
            PackageFileInspector.ContentVerdict verdict = file.State switch
            {
                PackageState.Installed or PackageState.InstallPending or PackageState.Superseded => PackageFileInspector.ContentVerdict.Installed,
                _ when file.Applicable == false => PackageFileInspector.ContentVerdict.NotApplicable,
                _ => PackageFileInspector.ContentVerdict.NeedsInstall,
            };
            var properties = info.CustomProperties.Select(property => new PackageProperty(property.Name, property.Value, property.Path)).ToArray();
            var kbArticleIds = PackageMapper.ExtractKbArticleIds(info.PackageName, info.DisplayName, info.Description, info.SupportInformation, properties).ToList();
            // The KB numbers in the file name count too.
            foreach (string id in KbArticle.FindAll(fileName))
            {
                // Contains is case-sensitive, so an ID differing only in case from one already
                // found is added again.
                if (!kbArticleIds.Contains(id)) kbArticleIds.Add(id);
            }
            return new PackageFileInspector.Content(file, verdict, info, kbArticleIds, PackageMapper.GetTitle(info.DisplayName, info.Description));
        }

        internal static PackageFileInspector.Content NotApplicable(string fileName)
        {
            return new PackageFileInspector.Content(
                new PackageFileContent { FileName = fileName, Applicable = false },
                PackageFileInspector.ContentVerdict.NotApplicable,
                null,
                KbArticle.FindAll(fileName),
                null);
        }

        internal static PackageFileInspector.Content Unknown(string fileName)
        {
            return new PackageFileInspector.Content(
                new PackageFileContent { FileName = fileName },
                PackageFileInspector.ContentVerdict.Unknown,
                null,
                KbArticle.FindAll(fileName),
                null);
        }
    }

    private string? TryCreateScratchDirectory()
    {
        string? folder = DataDirectories.TryCreateScratchDirectory(_dataRoot, _trustedBase, _requireProtection);
        if (folder is null)
        {
            Internals.Log?.Warning(
                "No trusted extraction folder below {0}; the packages inside update files are not checked in advance.",
                DataDirectories.Scratch(_dataRoot));
        }
        return folder;
    }

    private static void DeleteScratchDirectory(string? folder)
    {
        DataDirectories.DeleteScratchDirectory(folder);
    }

    /// <summary>Verdict of the contents of one package file (internal to the inspector).</summary>
    private enum ContentVerdict
    {
        Unknown,
        Installed,
        NotApplicable,
        NeedsInstall,
    }

    /// <summary>
    /// Deletion failures are only logged so that cleanup never replaces the inspection result with
    /// an exception.
    /// </summary>
    private static void TryDeleteFile(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Internals.Log?.Info("The extracted file {0} could not be deleted: {1}", file, exception.Message);
        }
    }

    private static long GetSize(string filePath)
    {
        try
        {
            return new FileInfo(filePath).Length;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    private static (string Key, string[] Arguments) DescribeDismError(int? errorCode)
    {
        // Without a DISM code there is nothing to map, so a generic failure text is used.
        if (errorCode is not int code)
        {
            return ("OperationFailed", Array.Empty<string>());
        }

        DismErrorMapping mapping = DismErrors.Describe(code);
        return (mapping.TextKey, mapping.TextArguments.ToArray());
    }

    /// <summary>
    /// Files inside an <c>.msu</c> that do not belong to the payload: the WSUS scan catalog and the
    /// <c>.xml</c> and <c>.txt</c> descriptions.
    /// </summary>
    private static bool IsIgnoredMsuFile(string name)
    {
        string extension = Path.GetExtension(name);
        return name.Equals(WsusScanFileName, StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".xml", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".txt", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCabName(string name) => Path.GetExtension(name).Equals(".cab", StringComparison.OrdinalIgnoreCase);

    /// <summary>What a file is from its name alone.</summary>
    private static UpdateKind ClassifyFileName(string fileName, bool hasKbNumber)
    {
        // The servicing-stack check runs first, so a name matching both patterns is classified as
        // a servicing stack.
        if (ServicingStackNameRegex().IsMatch(fileName))
        {
            return UpdateKind.ServicingStack;
        }

        if (DotNetNameRegex().IsMatch(fileName))
        {
            return UpdateKind.DotNetFramework;
        }

        // Any other file with a KB number is taken for a cumulative update.
        return hasKbNumber ? UpdateKind.CumulativeUpdate : UpdateKind.Other;
    }

    private static int MainContentRank(UpdateKind? kind) => kind switch
    {
        UpdateKind.CumulativeUpdate => 0,
        UpdateKind.DotNetFramework => 1,
        UpdateKind.Update => 2,
        UpdateKind.EnablementPackage => 3,
        UpdateKind.FeatureOnDemand => 4,
        UpdateKind.LanguagePack => 5,
        UpdateKind.Driver => 6,
        UpdateKind.Other => 7,
        UpdateKind.Foundation or UpdateKind.Edition => 8,
        UpdateKind.ServicingStack => 9,
        _ => 10,
    };

    /// <remarks>
    /// Word-bounded rather than substring: a file name that merely contains the letters "ssu"
    /// inside a longer word is not a servicing stack.
    /// </remarks>
    [GeneratedRegex(@"(?<![a-z])ssu(?![a-z])|servicingstack", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ServicingStackNameRegex();

    /// <summary>
    /// Same lookaround bounding as the servicing-stack pattern: "ndp" only matches when no letter
    /// touches it on either side; digits, dashes and underscores count as boundaries.
    /// </summary>
    [GeneratedRegex(@"(?<![a-z])ndp(?![a-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DotNetNameRegex();
}
