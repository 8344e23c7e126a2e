/*
 * Turns five kinds of engine result sets (installed updates, operation history, update searches,
 * update history and probed package files) into CSV text or an indented JSON document, and saves
 * that text to disk. Each Format overload first drops null items. For CSV it maps each item to an
 * array of strings in the order of its static header array and passes header and rows to
 * CsvWriter. For JSON it builds an export model stamped with GeneratedUtc and serializes it
 * through the source-generated ExportJsonContext. WriteToFile is a separate call that takes the
 * formatted text together with the same format value, which decides whether a BOM is written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.UpdateManager.Library.Export;

/// <summary>
/// Renders engine result sets to CSV or a versioned JSON envelope, and writes them atomically to a
/// host file.
/// </summary>
/// <remarks>
/// Every string is resolved through the loaded <see cref="EngineTextCatalog"/>. The UTF-8 preamble is written
/// for CSV only; JSON is written without one.
/// </remarks>
public static class UpdateExporter
{
    /// <summary>Schema identifier of the installed-updates JSON envelope.</summary>
    internal const string InstalledUpdatesSchema = "ooum.installed-updates/1";

    /// <summary>Schema identifier of the operation-history JSON envelope.</summary>
    internal const string HistorySchema = "ooum.history/1";

    /// <summary>Schema identifier of the Windows Update search JSON envelope.</summary>
    internal const string WuUpdatesSchema = "ooum.wu-updates/1";

    /// <summary>Schema identifier of the Windows Update history JSON envelope.</summary>
    internal const string WuHistorySchema = "ooum.wu-history/1";

    /// <summary>Schema identifier of the package-file JSON envelope.</summary>
    internal const string PackageFilesSchema = "ooum.package-files/1";

    /// <summary>
    /// The cross-culture CSV list separator: the history's semicolon-joined <c>AddedPackages</c>/
    /// <c>RemovedPackages</c> exports on every host (a comma would collide with the local list separator of the
    /// consuming spreadsheet's culture).
    /// </summary>
    private const string ListSeparator = ";";

    /// <summary>
    /// Substituted for the #COMPANY# token in catalog text by EnglishText, before any placeholders
    /// are formatted.
    /// </summary>
    private const string CompanyName = "Fabrikam";

    /// <summary>
    /// Header of the installed-updates CSV. Each name must line up by position with the cell array
    /// built in the matching Format overload, so adding or moving a column means editing both.
    /// InstallTime is a literal because its cell comes from InstalledUtc rendered by Timestamp.
    /// </summary>
    private static readonly string[] InstalledColumns =
    [
        nameof(InstalledUpdate.PackageName),
        nameof(InstalledUpdate.DisplayName),
        nameof(InstalledUpdate.KbArticleId),
        nameof(InstalledUpdate.State),
        "InstallTime",
        nameof(InstalledUpdate.ReleaseType),
        nameof(InstalledUpdate.Kind),
        nameof(InstalledUpdate.Description),
        nameof(InstalledUpdate.Restart),
        nameof(InstalledUpdate.SupersededBy),
        nameof(InstalledUpdate.ProductVersion),
        nameof(InstalledUpdate.SupportInformation)
    ];

    /// <summary>
    /// History CSV header, positionally paired with the row array in the history Format overload.
    /// Message is a literal because its cell is derived by HistoryMessage from MessageKey,
    /// MessageArgs or Detail rather than read from a single property.
    /// </summary>
    private static readonly string[] HistoryColumns =
    [
        nameof(OperationHistoryEntry.TimestampUtc),
        nameof(OperationHistoryEntry.Operation),
        nameof(OperationHistoryEntry.Outcome),
        nameof(OperationHistoryEntry.Item),
        nameof(OperationHistoryEntry.Title),
        nameof(OperationHistoryEntry.KbArticleId),
        nameof(OperationHistoryEntry.TargetKey),
        nameof(OperationHistoryEntry.TargetDisplayPath),
        nameof(OperationHistoryEntry.Operator),
        nameof(OperationHistoryEntry.Host),
        nameof(OperationHistoryEntry.ErrorCode),
        "Message",
        nameof(OperationHistoryEntry.SourcePath),
        nameof(OperationHistoryEntry.AddedPackages),
        nameof(OperationHistoryEntry.RemovedPackages),
        nameof(OperationHistoryEntry.BatchId),
        nameof(OperationHistoryEntry.RollbackOfBatchId),
        nameof(OperationHistoryEntry.Imported)
    ];

    /// <summary>
    /// KbArticleIds is a literal because the cell is the list joined by Join. For example, ["KB1",
    /// "", "KB2"] becomes "KB1;KB2".
    /// </summary>
    private static readonly string[] WuUpdateColumns =
    [
        nameof(WuUpdate.UpdateId),
        nameof(WuUpdate.RevisionNumber),
        nameof(WuUpdate.Title),
        "KbArticleIds",
        nameof(WuUpdate.Type),
        nameof(WuUpdate.Classification),
        nameof(WuUpdate.IsHidden),
        nameof(WuUpdate.IsMandatory),
        nameof(WuUpdate.BrowseOnly),
        nameof(WuUpdate.IsDownloaded),
        nameof(WuUpdate.MaxDownloadSize),
        nameof(WuUpdate.RestartBehavior),
        nameof(WuUpdate.SupportUrl)
    ];

    /// <summary>
    /// HResult is a literal because its cell is EngineTextCatalog.FormatErrorCode applied to the
    /// entry's integer code, not the raw number.
    /// </summary>
    private static readonly string[] WuHistoryColumns =
    [
        nameof(WuHistoryEntry.DateUtc),
        nameof(WuHistoryEntry.Operation),
        nameof(WuHistoryEntry.Result),
        "HResult",
        nameof(WuHistoryEntry.Title),
        nameof(WuHistoryEntry.KbArticleId),
        nameof(WuHistoryEntry.UpdateId),
        nameof(WuHistoryEntry.ClientApplicationId),
        nameof(WuHistoryEntry.SupportUrl)
    ];

    /// <summary>
    /// One row per probed file. The nested Contents collection has no column here and appears only
    /// in the JSON output.
    /// </summary>
    private static readonly string[] PackageFileColumns =
    [
        nameof(PackageFileInfo.FilePath),
        nameof(PackageFileInfo.FileType),
        nameof(PackageFileInfo.Applicability),
        nameof(PackageFileInfo.KbArticleId),
        nameof(PackageFileInfo.Title),
        nameof(PackageFileInfo.Kind),
        nameof(PackageFileInfo.Restart),
        nameof(PackageFileInfo.SizeBytes),
        nameof(PackageFileInfo.Message)
    ];

    // The envelopes are indented UTF-8; the relaxed encoder keeps non-ASCII
    // titles/file names legible instead of escaping them to \uXXXX.
    private static readonly JsonWriterOptions JsonOptions = new()
    {
        Indented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>Formats the installed updates of a list (null entries are skipped).</summary>
    /// <param name="list">The installed-update list.</param>
    /// <param name="format">The output format.</param>
    /// <returns>The document.</returns>
    public static string Format(InstalledUpdateList list, ExportFormat format)
    {
        // Only the list itself must be non-null. A null Updates collection is treated as empty
        // below.
        ArgumentNullException.ThrowIfNull(list);
        // Filtering once into an array gives the CSV rows and the JSON array the same materialized
        // set of non-null updates.
        IReadOnlyList<InstalledUpdate> updates = (list.Updates ?? []).Where(static update => update is not null).ToArray();

        // Only Csv and Json are handled. Any other value, such as an integer cast to ExportFormat,
        // throws the ArgumentOutOfRangeException built by UnknownFormat.
        return format switch
        {
            ExportFormat.Csv => CsvWriter.Write(
                InstalledColumns,
                updates.Select(static update => new[]
                {
                    update.PackageName,
                    update.DisplayName,
                    update.KbArticleId,
                    Name(update.State),
                    Timestamp(update.InstalledUtc),
                    Name(update.ReleaseType),
                    Name(update.Kind),
                    update.Description,
                    Name(update.Restart),
                    update.SupersededBy,
                    update.ProductVersion,
                    update.SupportInformation
                }),
                true),
            ExportFormat.Json => Serialize(new InstalledUpdatesExport
            {
                GeneratedUtc = Now(),
                Target = ToExport(list.Target),
                Os = ToExport(list.Os),
                RetrievedUtc = list.RetrievedUtc.UtcDateTime,
                TotalPackageCount = list.TotalPackageCount,
                DetailsComplete = list.DetailsComplete,
                RestartPending = list.RestartPending,
                Updates = [.. updates.Select(ToExport)]
            }, ExportJsonContext.Default.InstalledUpdatesExport),
            _ => throw UnknownFormat(format)
        };
    }

    /// <summary>Formats operation-history entries.</summary>
    /// <param name="entries">The history entries.</param>
    /// <param name="format">The output format.</param>
    /// <returns>The document.</returns>
    public static string Format(IReadOnlyList<OperationHistoryEntry> entries, ExportFormat format)
    {
        // Null elements are tolerated and skipped, but a null list throws because there is nothing
        // to fall back to.
        ArgumentNullException.ThrowIfNull(entries);
        OperationHistoryEntry[] items = entries.Where(static entry => entry is not null).ToArray();

        // Both formats take the message from HistoryMessage and the code from ErrorCode, so CSV
        // and JSON show the same text. In JSON, identifying strings fall back to empty strings and
        // package and argument lists fall back to empty arrays, while optional fields stay null.
        return format switch
        {
            // AddedPackages/RemovedPackages are joined with ';'.
            ExportFormat.Csv => CsvWriter.Write(
                HistoryColumns,
                items.Select(static entry => new[]
                {
                    Timestamp(entry.TimestampUtc),
                    Name(entry.Operation),
                    Name(entry.Outcome),
                    entry.Item,
                    entry.Title,
                    entry.KbArticleId,
                    entry.TargetKey,
                    entry.TargetDisplayPath,
                    entry.Operator,
                    entry.Host,
                    ErrorCode(entry.ErrorCode),
                    HistoryMessage(entry),
                    entry.SourcePath,
                    Join(entry.AddedPackages),
                    Join(entry.RemovedPackages),
                    entry.BatchId,
                    entry.RollbackOfBatchId,
                    Flag(entry.Imported)
                }),
                true),
            ExportFormat.Json => Serialize(new HistoryExport
            {
                GeneratedUtc = Now(),
                Entries = [.. items.Select(entry => new HistoryEntryExport
                {
                    EntryId = entry.EntryId,
                    BatchId = entry.BatchId ?? string.Empty,
                    TimestampUtc = entry.TimestampUtc.UtcDateTime,
                    Operation = entry.Operation,
                    Outcome = entry.Outcome,
                    TargetKey = entry.TargetKey ?? string.Empty,
                    TargetKind = entry.TargetKind,
                    TargetDisplayPath = entry.TargetDisplayPath ?? string.Empty,
                    Operator = entry.Operator ?? string.Empty,
                    Host = entry.Host ?? string.Empty,
                    ProductVersion = entry.ProductVersion,
                    Item = entry.Item ?? string.Empty,
                    Title = entry.Title,
                    KbArticleId = entry.KbArticleId,
                    SourcePath = entry.SourcePath,
                    SourceSha256 = entry.SourceSha256,
                    AddedPackages = entry.AddedPackages ?? [],
                    RemovedPackages = entry.RemovedPackages ?? [],
                    ErrorCode = ErrorCode(entry.ErrorCode),
                    MessageKey = entry.MessageKey,
                    MessageArgs = entry.MessageArgs ?? [],
                    Message = HistoryMessage(entry),
                    Detail = entry.Detail,
                    RebootRequired = entry.RebootRequired,
                    RollbackOfBatchId = entry.RollbackOfBatchId,
                    Imported = entry.Imported
                })]
            }, ExportJsonContext.Default.HistoryExport),
            _ => throw UnknownFormat(format)
        };
    }

    /// <summary>Formats a Windows Update search (the result's own options provide the scope; a missing scope reads as "Available").</summary>
    /// <param name="result">The search result.</param>
    /// <param name="format">The output format.</param>
    /// <returns>The document.</returns>
    public static string Format(WuSearchResult result, ExportFormat format)
    {
        // The search result must be non-null. Its Updates may be null and are then treated as
        // empty.
        ArgumentNullException.ThrowIfNull(result);
        WuUpdate[] updates = (result.Updates ?? []).Where(static update => update is not null).ToArray();

        // When Options is null the JSON scope falls back to Available, and a null Criteria becomes
        // an empty string. CSV carries neither, only one row per update.
        return format switch
        {
            ExportFormat.Csv => CsvWriter.Write(
                WuUpdateColumns,
                updates.Select(static update => new[]
                {
                    update.UpdateId,
                    Number(update.RevisionNumber),
                    update.Title,
                    Join(update.KbArticleIds),
                    Name(update.Type),
                    update.Classification,
                    Flag(update.IsHidden),
                    Flag(update.IsMandatory),
                    Flag(update.BrowseOnly),
                    Flag(update.IsDownloaded),
                    Number(update.MaxDownloadSize),
                    Name(update.RestartBehavior),
                    update.SupportUrl
                }),
                true),
            ExportFormat.Json => Serialize(new WuUpdatesExport
            {
                GeneratedUtc = Now(),
                Scope = result.Options?.Scope ?? WuSearchScope.Available,
                Criteria = result.Criteria ?? string.Empty,
                SearchedUtc = result.SearchedUtc.UtcDateTime,
                SystemRestartRequired = result.SystemRestartRequired,
                Updates = [.. updates.Select(update => new WuUpdateExport
                {
                    UpdateId = update.UpdateId ?? string.Empty,
                    RevisionNumber = update.RevisionNumber,
                    Title = update.Title ?? string.Empty,
                    Description = update.Description,
                    KbArticleIds = update.KbArticleIds ?? [],
                    Type = update.Type,
                    Classification = update.Classification,
                    Categories = update.Categories ?? [],
                    MsrcSeverity = update.MsrcSeverity,
                    IsInstalled = update.IsInstalled,
                    IsDownloaded = update.IsDownloaded,
                    IsHidden = update.IsHidden,
                    IsMandatory = update.IsMandatory,
                    IsBeta = update.IsBeta,
                    IsUninstallable = update.IsUninstallable,
                    BrowseOnly = update.BrowseOnly,
                    LicenseAccepted = update.LicenseAccepted,
                    CanRequestUserInput = update.CanRequestUserInput,
                    RestartBehavior = update.RestartBehavior,
                    MinDownloadSize = update.MinDownloadSize,
                    MaxDownloadSize = update.MaxDownloadSize,
                    LastDeploymentChangeUtc = update.LastDeploymentChangeUtc?.UtcDateTime,
                    SupportUrl = update.SupportUrl,
                    MoreInfoUrls = update.MoreInfoUrls ?? [],
                    SupersededUpdateIds = update.SupersededUpdateIds ?? []
                })]
            }, ExportJsonContext.Default.WuUpdatesExport),
            _ => throw UnknownFormat(format)
        };
    }

    /// <summary>Formats Windows Update history entries.</summary>
    /// <param name="entries">The history entries.</param>
    /// <param name="format">The output format.</param>
    /// <returns>The document.</returns>
    public static string Format(IReadOnlyList<WuHistoryEntry> entries, ExportFormat format)
    {
        // Null entries are skipped. Each remaining entry's HResult is rendered by FormatErrorCode
        // in both formats.
        ArgumentNullException.ThrowIfNull(entries);
        WuHistoryEntry[] items = entries.Where(static entry => entry is not null).ToArray();

        // JSON keeps Operation and Result as enum values and also carries fields such as
        // Description, Server and ServiceId that have no CSV column.
        return format switch
        {
            ExportFormat.Csv => CsvWriter.Write(
                WuHistoryColumns,
                items.Select(static entry => new[]
                {
                    Timestamp(entry.DateUtc),
                    Name(entry.Operation),
                    Name(entry.Result),
                    EngineTextCatalog.FormatErrorCode(entry.HResult),
                    entry.Title,
                    entry.KbArticleId,
                    entry.UpdateId,
                    entry.ClientApplicationId,
                    entry.SupportUrl
                }),
                true),
            ExportFormat.Json => Serialize(new WuHistoryExport
            {
                GeneratedUtc = Now(),
                Entries = [.. items.Select(entry => new WuHistoryEntryExport
                {
                    DateUtc = entry.DateUtc.UtcDateTime,
                    Operation = entry.Operation,
                    Result = entry.Result,
                    HResult = EngineTextCatalog.FormatErrorCode(entry.HResult),
                    UnmappedResultCode = entry.UnmappedResultCode,
                    Title = entry.Title,
                    Description = entry.Description,
                    KbArticleId = entry.KbArticleId,
                    UpdateId = entry.UpdateId,
                    RevisionNumber = entry.RevisionNumber,
                    ClientApplicationId = entry.ClientApplicationId,
                    Server = entry.Server,
                    ServiceId = entry.ServiceId,
                    SupportUrl = entry.SupportUrl
                })]
            }, ExportJsonContext.Default.WuHistoryExport),
            _ => throw UnknownFormat(format)
        };
    }

    /// <summary>Formats probed package files with their contained packages nested (JSON only carries the nested data; CSV flattens to one row per file).</summary>
    /// <param name="files">The probed files.</param>
    /// <param name="format">The output format.</param>
    /// <returns>The document.</returns>
    public static string Format(IReadOnlyList<PackageFileInfo> files, ExportFormat format)
    {
        // Null files are dropped before either branch, so both formats list the same files in
        // input order.
        ArgumentNullException.ThrowIfNull(files);
        PackageFileInfo[] items = files.Where(static file => file is not null).ToArray();

        // Only the JSON branch walks Contents. A null Contents becomes an empty array and null
        // content entries are skipped, so the nested list never holds nulls.
        return format switch
        {
            ExportFormat.Csv => CsvWriter.Write(
                PackageFileColumns,
                items.Select(static file => new[]
                {
                    file.FilePath,
                    Name(file.FileType),
                    Name(file.Applicability),
                    file.KbArticleId,
                    file.Title,
                    Name(file.Kind),
                    Name(file.Restart),
                    Number(file.SizeBytes),
                    file.Message
                }),
                true),
            ExportFormat.Json => Serialize(new PackageFilesExport
            {
                GeneratedUtc = Now(),
                Files = [.. items.Select(file => new PackageFileExport
                {
                    FilePath = file.FilePath ?? string.Empty,
                    FileType = file.FileType,
                    Applicability = file.Applicability,
                    KbArticleId = file.KbArticleId,
                    Title = file.Title,
                    Kind = file.Kind,
                    Restart = file.Restart,
                    SizeBytes = file.SizeBytes,
                    Message = file.Message,
                    Contents = [.. (file.Contents ?? []).Where(static content => content is not null).Select(static content =>
                        new PackageFileContentExport
                        {
                            FileName = content.FileName ?? string.Empty,
                            PackageName = content.PackageName,
                            State = content.State,
                            Applicable = content.Applicable,
                            Kind = content.Kind,
                            Restart = content.Restart
                        })]
                })]
            }, ExportJsonContext.Default.PackageFilesExport),
            _ => throw UnknownFormat(format)
        };
    }

    /// <summary>
    /// Writes <paramref name="content"/> to <paramref name="filePath"/> atomically: a same-directory temporary
    /// file with a GUID-derived name is written (UTF-8, BOM for CSV, no BOM for JSON) and then replaces the
    /// destination, so a failure never leaves a half-written file. The destination directory is created when missing.
    /// </summary>
    public static EngineResult WriteToFile(string content, string filePath, ExportFormat format)
    {
        // Content may be empty, which still produces a file (a bare BOM for CSV). A null or
        // whitespace path throws before the try block and is not turned into a failed result.
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // Checked before any I/O because the BOM choice below only tests for Csv. Without this
        // guard an undefined value would be written silently as if it were JSON.
        if (!Enum.IsDefined(format))
        {
            throw UnknownFormat(format);
        }

        // temporaryPath stays null until a temporary name exists and is reset after the move, so
        // the catch block deletes only a leftover temporary file.
        Stopwatch stopwatch = Stopwatch.StartNew();
        string? temporaryPath = null;
        try
        {
            // A relative path resolves against the current directory. A malformed path raises
            // ArgumentException or NotSupportedException, which the catch below returns as a
            // failed result.
            string fullPath = Path.GetFullPath(filePath.Trim());
            // GetDirectoryName yields null for a root path, which skips creation. CreateDirectory
            // does nothing when the folder already exists.
            string? directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // CSV carries the BOM; JSON is written without one.
            UTF8Encoding encoding = new(encoderShouldEmitUTF8Identifier: format == ExportFormat.Csv);
            // The name is the destination plus a dot, the first 8 hex characters of a fresh GUID
            // and ".tmp", for example report.csv.1a2b3c4d.tmp. It sits in the same directory so
            // the final move stays within one volume.
            temporaryPath = $"{fullPath}.{Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)[..8]}.tmp";
            // CreateNew fails instead of overwriting if a file with that name already exists, and
            // the IOException is reported as a failed export.
            using (FileStream stream = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // For CSV the preamble is the three-byte UTF-8 BOM. For JSON the encoding was
                // built without an identifier, so an empty array is written.
                stream.Write(encoding.GetPreamble());
                stream.Write(encoding.GetBytes(content));
                // Forcing the bytes to disk before the rename keeps the move from publishing a
                // file whose data is still only in operating-system buffers.
                stream.Flush(flushToDisk: true);
            }

            // overwrite: true replaces an existing destination. Clearing temporaryPath next keeps
            // the catch from deleting a path that is no longer the temporary file.
            File.Move(temporaryPath, fullPath, overwrite: true);
            temporaryPath = null;
            Logging.Internals.Log?.Info($"Export ({format}) written to {fullPath} in {stopwatch.Elapsed}.");
            return EngineResult.Succeeded(stopwatch.Elapsed, false, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or SecurityException)
        {
            // The log records the path as the caller passed it, not the resolved full path.
            Logging.Internals.Log?.Error(exception, "Export ({0}) to {1} failed", format, filePath);
            // A no-op when the failure came before the temporary name was set. Otherwise it
            // removes the partial file, and a failed delete only logs a warning.
            DeleteQuietly(temporaryPath);
            // Only I/O and access exceptions with a nonzero HResult report an error code.
            // Argument, not-supported and security exceptions report null.
            int? errorCode = exception is IOException or UnauthorizedAccessException && exception.HResult != 0
                ? exception.HResult
                : null;
            // The failure message is catalog text for ExportFailed with the caller's path filled
            // in through EnglishText, and the exception is passed along with it.
            return EngineResult.Failed(
                stopwatch.Elapsed,
                EnglishText(EngineText.ExportFailed, filePath),
                exception,
                errorCode);
        }
    }

    /// <summary>
    /// The writer applies JsonOptions (indented, relaxed escaping), while typeInfo from
    /// ExportJsonContext supplies the serialization metadata for T.
    /// </summary>
    private static string Serialize<T>(T document, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
    {
        using MemoryStream stream = new();
        // The inner using block disposes and so flushes the writer before the buffer is read.
        // Reading inside the block could return a truncated document.
        using (Utf8JsonWriter writer = new(stream, UpdateExporter.JsonOptions))
        {
            JsonSerializer.Serialize(writer, document, typeInfo);
        }

        // GetBuffer can return an array longer than the data, so decoding stops at stream.Length.
        // The checked cast throws OverflowException for a document past int.MaxValue bytes instead
        // of truncating it.
        return Encoding.UTF8.GetString(stream.GetBuffer(), 0, checked((int)stream.Length));
    }

    /// <summary>
    /// A missing target stays null in the envelope rather than becoming an empty object.
    /// </summary>
    private static ExportTarget? ToExport(Targets.UpdateTarget? target)
        => target is null
            ? null
            : new ExportTarget { Key = target.Key, Kind = target.Kind, DisplayPath = target.DisplayPath };

    /// <summary>
    /// OS details are dropped as a whole when Version is null, even if other fields such as
    /// ProductName are set, because the version string cannot be produced.
    /// </summary>
    private static ExportOs? ToExport(Targets.OsVersionInfo? os)
        => os?.Version is null
            ? null
            : new ExportOs
            {
                Version = os.Version.ToString(),
                Ubr = os.Ubr,
                ProductName = os.ProductName,
                DisplayVersion = os.DisplayVersion,
                EditionId = os.EditionId,
                Architecture = os.Architecture,
                Source = os.Source
            };

    /// <summary>
    /// Used as a method group by the installed-updates JSON branch. Properties and Features fall
    /// back to empty arrays with null elements skipped, and a missing name becomes an empty string.
    /// </summary>
    private static InstalledUpdateExport ToExport(InstalledUpdate update)
        => new()
        {
            PackageName = update.PackageName ?? string.Empty,
            DisplayName = update.DisplayName,
            KbArticleId = update.KbArticleId,
            RelatedKbArticleIds = update.RelatedKbArticleIds ?? [],
            State = update.State,
            InstalledUtc = update.InstalledUtc?.UtcDateTime,
            ReleaseType = update.ReleaseType,
            Kind = update.Kind,
            Description = update.Description,
            Restart = update.Restart,
            Removal = update.Removal,
            SupersededBy = update.SupersededBy,
            ProductName = update.ProductName,
            ProductVersion = update.ProductVersion,
            Company = update.Company,
            InstallClient = update.InstallClient,
            SupportInformation = update.SupportInformation,
            CapabilityId = update.CapabilityId,
            HasDetails = update.HasDetails,
            Properties = [.. (update.Properties ?? []).Where(static property => property is not null).Select(
                property => new ExportProperty { Name = property.Name ?? string.Empty, Value = property.Value, Path = property.Path })],
            Features = [.. (update.Features ?? []).Where(static feature => feature is not null).Select(
                feature => new ExportFeature { Name = feature.Name ?? string.Empty, State = feature.State })]
        };

    /// <summary>The catalog message wins; imported legacy entries fall back to their Detail text (which may itself be null).</summary>
    private static string? HistoryMessage(OperationHistoryEntry entry)
        => !string.IsNullOrEmpty(entry.MessageKey)
            ? EnglishText(entry.MessageKey, (entry.MessageArgs ?? []).ToArray<object>())
            : entry.Imported ? entry.Detail : null;

    /// <summary>
    /// Catalog text with the product and company name tokens resolved, and its placeholders
    /// formatted; an unusable format degrades to the raw template rather than an exception.
    /// </summary>
    private static string EnglishText(string key, params object[] args)
    {
        // Tokens are replaced before formatting, so a template such as "#APPNAME# could not write
        // {0}." first gains the product name from a fresh default UpdateManagerOptions, then has
        // {0} filled.
        string text = EngineTextCatalog.Get(key)
            .Replace("#APPNAME#", new UpdateManagerOptions().ProductName, StringComparison.Ordinal)
            .Replace("#COMPANY#", CompanyName, StringComparison.Ordinal);
        // Without arguments the template is returned unformatted, so literal braces in catalog
        // text survive.
        if (args.Length == 0)
        {
            return text;
        }

        try
        {
            // Invariant culture keeps numbers and dates in the message identical on every host.
            return string.Format(CultureInfo.InvariantCulture, text, args);
        }
        catch (FormatException)
        {
            // For example, a template naming {1} with only one argument throws FormatException and
            // yields the token-resolved template with its placeholders left raw.
            return text;
        }
    }

    /// <summary>
    /// Serves as GeneratedUtc in every JSON envelope, as a DateTime of UTC kind.
    /// </summary>
    private static DateTime Now() => DateTimeOffset.UtcNow.UtcDateTime;

    /// <summary>
    /// The "O" round-trip format on the UTC value yields an ISO 8601 string ending in Z. A null
    /// timestamp becomes an empty cell.
    /// </summary>
    private static string Timestamp(DateTimeOffset? value)
        => value?.UtcDateTime.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Gives the member name. An undefined numeric value renders as its number, for example "7".
    /// </summary>
    private static string Name<TEnum>(TEnum value) where TEnum : struct, Enum
        => value.ToString();

    /// <summary>
    /// Invariant formatting keeps sizes free of culture-specific characters in CSV cells.
    /// </summary>
    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Renders "True" or "False" regardless of culture.
    /// </summary>
    private static string Flag(bool value) => value ? bool.TrueString : bool.FalseString;

    /// <summary>
    /// A null code stays null, giving a blank CSV cell and a null JSON field. Otherwise the catalog
    /// formats the integer.
    /// </summary>
    private static string? ErrorCode(int? errorCode) => errorCode is null ? null : EngineTextCatalog.FormatErrorCode(errorCode.Value);

    /// <summary>
    /// A null list gives an empty string, and null or empty elements are dropped so no doubled
    /// separators appear. For example, ["A", null, "B"] becomes "A;B".
    /// </summary>
    private static string Join(IReadOnlyList<string>? values)
        => values is null ? string.Empty : string.Join(ListSeparator, values.Where(static value => !string.IsNullOrEmpty(value)));

    /// <summary>
    /// Carries the offending value so the exception message shows which format was rejected.
    /// </summary>
    private static ArgumentOutOfRangeException UnknownFormat(ExportFormat format)
        => new(nameof(format), format, "Unknown export format.");

    private static void DeleteQuietly(string? path)
    {
        // Null means no temporary file was created, or it has already been moved into place.
        if (path is null)
        {
            return;
        }

        // Only I/O and access failures are swallowed, with a warning, so the export error already
        // being reported stays the one the caller sees.
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Logging.Internals.Log?.Warning("The temporary export file {0} could not be deleted: {1}", path, exception.Message);
        }
    }
}
