using System.Text.Json.Serialization;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing;

/// <summary>Source-generated JSON metadata of the mount registry file; the names come from the properties' attributes.</summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(ImageMountRegistryDocument))]
internal sealed partial class ImageMountRegistryJsonContext : JsonSerializerContext;
