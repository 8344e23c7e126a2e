/*
 * Defines the result records that export operations return and the entry shapes they carry. Each
 * export record derives from the abstract ExportResult, which implements IEngineResult, so any of
 * them can be returned as an engine result. Five of them each wrap one read-only list;
 * ExportWarning instead describes a single issue. HistoryEntryExport flattens one history entry
 * into init-only properties. ExportJsonContext supplies source-generated serialization for the
 * five list-wrapping exports, writing camel-case, indented JSON with the listed enums as names.
 */
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Tasks;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using MelsaRa.Shared.WinRE.Dism;
using MelsaRa.Shared.WinRE.Dism.Core;
using MelsaRa.Shared.WinRE.Dism.Inputs;
using MelsaRa.Shared.WinRE.Dism.Library;
using MelsaRa.Shared.WinRE.Dism.Library.ProgressStream;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace MelsaRa.Shared.UpdateManager.Library.Export
{
    /// <summary>
    /// Abstract, so only the sealed records below are ever instantiated; callers can pattern-match
    /// on them to find out which export was produced.
    /// </summary>
    public abstract record ExportResult : IEngineResult;

    /// <summary>
    /// SetsRequiredMembers on the primary constructor tells the compiler that this constructor
    /// satisfies any required members, so new HistoryExport(entries) compiles without an object
    /// initializer; the records below use it the same way.
    /// </summary>
    [method: SetsRequiredMembers]
    public sealed record HistoryExport(IReadOnlyList<HistoryEntryExport> Entries) : ExportResult;

    [method: SetsRequiredMembers]
    public sealed record InstalledUpdatesExport(IReadOnlyList<DismPackageInfo> Packages) : ExportResult;

    [method: SetsRequiredMembers]
    public sealed record WuUpdatesExport(IReadOnlyList<WindowsUpdateInfo> Updates) : ExportResult;

    [method: SetsRequiredMembers]
    public sealed record WuHistoryExport(IReadOnlyList<WindowsUpdateHistoryInfo> History) : ExportResult;

    [method: SetsRequiredMembers]
    public sealed record PackageFilesExport(IReadOnlyList<PackageFileInspection> Files) : ExportResult;

    /// <summary>
    /// Severity is optional, so new ExportWarning(path, reason) gets WarningSeverity.Info.
    /// </summary>
    [method: SetsRequiredMembers]
    public sealed record ExportWarning(string Path, string Reason, WarningSeverity Severity = WarningSeverity.Info) : ExportResult;

    /// <summary>
    /// Only the members marked required must be set in an object initializer; the rest default to
    /// null, false or the enum's zero value.
    /// </summary>
    public sealed record HistoryEntryExport
    {
        public required Guid EntryId { get; init; }
        /// <summary>
        /// Because the context uses DefaultIgnoreCondition.Never, nullable members left unset are
        /// written as explicit nulls rather than being omitted from the JSON.
        /// </summary>
        public string? BatchId { get; init; }
        public required DateTime TimestampUtc { get; init; }
        public required OperationType Operation { get; init; }
        public required ItemOutcome Outcome { get; init; }
        public string? TargetKey { get; init; }
        /// <summary>
        /// Not required and not nullable, so an entry built without it silently carries the enum's
        /// zero value instead of null.
        /// </summary>
        public UpdateTargetKind TargetKind { get; init; }
        public string? TargetDisplayPath { get; init; }
        public string? Operator { get; init; }
        public string? Host { get; init; }
        public string? ProductVersion { get; init; }
        public string? Item { get; init; }
        public string? Title { get; init; }
        public string? KbArticleId { get; init; }
        public string? SourcePath { get; init; }
        public string? SourceSha256 { get; init; }
        /// <summary>
        /// A null list and an empty list stay distinct in the output, appearing as null and []
        /// respectively.
        /// </summary>
        public IReadOnlyList<string>? AddedPackages { get; init; }
        public IReadOnlyList<string>? RemovedPackages { get; init; }
        public string? ErrorCode { get; init; }
        public string? MessageKey { get; init; }
        public IReadOnlyList<string>? MessageArgs { get; init; }
        public string? Message { get; init; }
        public string? Detail { get; init; }
        /// <summary>
        /// RebootRequired and Imported are plain bools, so they are false unless set.
        /// </summary>
        public bool RebootRequired { get; init; }
        public string? RollbackOfBatchId { get; init; }
        public bool Imported { get; init; }
    }

    /// <summary>
    /// All three members are required, so a target can only be built with its key, kind and display
    /// path all supplied.
    /// </summary>
    public sealed record ExportTarget
    {
        public required string Key { get; init; }
        public required UpdateTargetKind Kind { get; init; }
        public required string DisplayPath { get; init; }
    }

    /// <summary>
    /// Source-generated JSON metadata for the export models: camel-case names, indented output,
    /// enums written as their names.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        // Enums are written as their names.
        Converters = [
            typeof(JsonStringEnumConverter<UpdateTargetKind>),
            typeof(JsonStringEnumConverter<OsVersionSource>),
            typeof(JsonStringEnumConverter<PackageState>),
            typeof(JsonStringEnumConverter<PackageReleaseType>),
            typeof(JsonStringEnumConverter<UpdateKind>),
            typeof(JsonStringEnumConverter<RestartBehavior>),
            typeof(JsonStringEnumConverter<RemovalHint>),
            typeof(JsonStringEnumConverter<OperationType>),
            typeof(JsonStringEnumConverter<ItemOutcome>),
            typeof(JsonStringEnumConverter<WuSearchScope>),
            typeof(JsonStringEnumConverter<WuUpdateType>),
            typeof(JsonStringEnumConverter<WuHistoryOperation>),
            typeof(JsonStringEnumConverter<WuResultCode>),
            typeof(JsonStringEnumConverter<WuServer>),
            typeof(JsonStringEnumConverter<PackageFileType>),
            typeof(JsonStringEnumConverter<Applicability>),
        ])]
    [JsonSerializable(typeof(InstalledUpdatesExport))]
    [JsonSerializable(typeof(HistoryExport))]
    [JsonSerializable(typeof(WuUpdatesExport))]
    [JsonSerializable(typeof(WuHistoryExport))]
    [JsonSerializable(typeof(PackageFilesExport))]
    internal sealed partial class ExportJsonContext : JsonSerializerContext;
}
