using System.Text.Json.Serialization;
using Export = MelsaRa.Shared.UpdateManager.Library.Export;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Results;
namespace MelsaRa.Shared.UpdateManager.Library.Export
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never, Converters = new[]
    {
        typeof(JsonStringEnumConverter<UpdateTargetKind>),
        typeof(JsonStringEnumConverter<OsVersionSource>),
        typeof(JsonStringEnumConverter<PackageState>),
        typeof(JsonStringEnumConverter<PackageReleaseType>),
        typeof(JsonStringEnumConverter<UpdateKind>),
        typeof(JsonStringEnumConverter<RestartBehavior>),
        typeof(JsonStringEnumConverter<RemovalHint>),
        typeof(JsonStringEnumConverter<OperationType>),
        typeof(JsonStringEnumConverter<ItemOutcome>),
        typeof(JsonStringEnumConverter<WindowsUpdate.WuSearchScope>),
        typeof(JsonStringEnumConverter<WindowsUpdate.WuUpdateType>),
        typeof(JsonStringEnumConverter<WindowsUpdate.WuHistoryOperation>),
        typeof(JsonStringEnumConverter<WindowsUpdate.WuResultCode>),
        typeof(JsonStringEnumConverter<WindowsUpdate.WuServer>),
        typeof(JsonStringEnumConverter<PackageFileType>),
        typeof(JsonStringEnumConverter<Applicability>)
    })]
    [JsonSerializable(typeof(Export.InstalledUpdatesExport))]
    [JsonSerializable(typeof(Export.HistoryExport))]
    [JsonSerializable(typeof(Export.WuUpdatesExport))]
    [JsonSerializable(typeof(Export.WuHistoryExport))]
    [JsonSerializable(typeof(Export.PackageFilesExport))]
    internal sealed partial class ExportJsonContext : JsonSerializerContext { }
}
