using System.Text.Json.Serialization;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;

namespace MelsaRa.Shared.UpdateManager.Library.History
{
    /// <summary>
    /// Source-generated JSON serializer metadata for the history file.
    /// Configuration: camelCase naming, indented output, skip-null writes,
    /// and string converters for the documented enum values.
    /// Trimming and AOT friendly: no reflection-based serializer.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Converters = [typeof(JsonStringEnumConverter<OperationType>), typeof(JsonStringEnumConverter<ItemOutcome>), typeof(JsonStringEnumConverter<UpdateTargetKind>)])]
    [JsonSerializable(typeof(HistoryDocument))]
    [JsonSerializable(typeof(LegacyImportMarker))]
    internal sealed partial class HistoryJsonContext : JsonSerializerContext
    {
    }
}
