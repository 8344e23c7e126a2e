using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing
{
    /// <summary>
    /// JSON document stored on disk for tracked image mounts.
    /// </summary>
    internal sealed class ImageMountRegistryDocument
    {
        /// <summary>
        /// Written by default as 1 for new documents; a file missing this field also reads back as
        /// 1.
        /// </summary>
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        /// <summary>
        /// Starts empty, so a new document serializes an empty mounts array rather than null.
        /// </summary>
        [JsonPropertyName("mounts")]
        public List<ImageMountRecord> Mounts { get; set; } = new();
    }
}
