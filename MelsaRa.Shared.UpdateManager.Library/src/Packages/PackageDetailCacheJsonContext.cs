using System.Text.Json.Serialization;

namespace MelsaRa.Shared.UpdateManager.Library.Packages;

/// <summary>
/// Source-generated JSON serializer context for package detail cache files.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Converters = [typeof(JsonStringEnumConverter<RestartBehavior>)])]
[JsonSerializable(typeof(PackageDetailCacheDocument))]
internal sealed partial class PackageDetailCacheJsonContext : JsonSerializerContext;
