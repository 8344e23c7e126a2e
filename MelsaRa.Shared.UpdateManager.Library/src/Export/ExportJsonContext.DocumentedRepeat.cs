using MelsaRa.Shared.UpdateManager.Library.Async;
using MelsaRa.Shared.UpdateManager.Library.Core;
using MelsaRa.Shared.UpdateManager.Library.Credentials;
using MelsaRa.Shared.UpdateManager.Library.Discovery;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;
using System.Text.Json.Serialization;

namespace MelsaRa.Shared.UpdateManager.Library.Export
{
    /// <summary>
    /// Source-generated JSON context for all Export record types.
    /// Uses camelCase naming, string enum converters, indented output, and emit-null-values behavior.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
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
            typeof(JsonStringEnumConverter<Applicability>)])]
    [JsonSerializable(typeof(InstalledUpdatesExport))]
    [JsonSerializable(typeof(HistoryExport))]
    [JsonSerializable(typeof(WuUpdatesExport))]
    [JsonSerializable(typeof(WuHistoryExport))]
    [JsonSerializable(typeof(PackageFilesExport))]
    internal sealed partial class ExportJsonContext : JsonSerializerContext
    {
    }
}
