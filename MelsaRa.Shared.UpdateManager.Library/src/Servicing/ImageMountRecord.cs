using System;
using System.Text.Json.Serialization;

namespace MelsaRa.Shared.UpdateManager.Library.Servicing
{
    /// <summary>
    /// An entry describing a mounted image directory and its image.
    /// </summary>
    internal sealed record ImageMountRecord
    {
        /// <summary>
        /// Gets the full normalized path of the mounted image directory.
        /// </summary>
        [JsonPropertyName("mountPath")]
        public string MountPath { get; init; } = string.Empty;

        /// <summary>
        /// Gets the full normalized path of the WIM or VHD file mounted.
        /// </summary>
        [JsonPropertyName("imageFilePath")]
        public string ImageFilePath { get; init; } = string.Empty;

        /// <summary>
        /// Gets the chosen image index
        /// </summary>
        [JsonPropertyName("imageIndex")]
        public int ImageIndex { get; init; }

        /// <summary>
        /// Gets if the image was mounted as read only.
        /// </summary>
        [JsonPropertyName("readOnly")]
        public bool ReadOnly { get; init; }

        /// <summary>
        /// Gets when this mount was registered.
        /// </summary>
        [JsonPropertyName("mountedUtc")]
        public DateTimeOffset MountedUtc { get; init; }

        /// <summary>
        /// Gets the process ID of the process that registered this mount
        /// </summary>
        [JsonPropertyName("processId")]
        public int ProcessId { get; init; }

        /// <summary>
        /// Gets the machine name of the current machine
        /// </summary>
        [JsonPropertyName("hostName")]
        public string HostName { get; init; } = string.Empty;

        /// <summary>
        /// Gets the modified flag (read only should be false when this is true)
        /// </summary>
        [JsonPropertyName("modified")]
        public bool Modified { get; init; }

    }
}
