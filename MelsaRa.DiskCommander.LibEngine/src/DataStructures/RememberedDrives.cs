using System;
using System.Collections.Generic;

namespace MelsaRa.DiskCommander.LibEngine.DataStructures
{
    /// <summary>
    /// One drive the user has connected before.
    /// </summary>
    public class RememberedDrive
    {
        /// <summary>
        /// Volume serial number (the unique identity of a drive).
        /// </summary>
        public string SerialNo { get; set; } = string.Empty;

        public string VolumeLabel { get; set; } = string.Empty;
        /// <summary>
        /// Drive letter at the last sighting; it can change between connections.
        /// </summary>
        public string LastLetter { get; set; } = string.Empty;

        /// <summary>Total capacity of the drive's volume, in bytes.</summary>
        public long TotalSize { get; set; }

        /// <summary>Full path of the drive's catalog; empty if the drive's been seen but not yet cataloged.</summary>
        public string CatalogPath { get; set; } = string.Empty;

        /// <summary>Last time this drive was seen connected.</summary>
        public DateTime LastSeenUtc { get; set; }

        /// <summary>
        /// When catalog data was last written for this drive.
        /// </summary>
        public DateTime CatalogWrittenUtc { get; set; }

        /// <summary>
        /// Item counts as recorded in the catalog, not read live from the drive.
        /// </summary>
        public long FileCount { get; set; }
        public long FolderCount { get; set; }

        /// <summary>Bytes used on the drive.</summary>
        public long UsedBytes { get; set; }

        /// <summary>
        /// Per-drive override of the general "Keep Thumbnails of connected drives" option.
        /// </summary>
        public bool KeepThumbnails { get; set; }

        /// <summary>Number of thumbnails currently stored for this drive.</summary>
        public long ThumbnailCount { get; set; }

        /// <summary>
        /// Whether to auto-refresh this drive's catalog when it's connected. Default true.
        /// </summary>
        public bool RefreshOnConnect { get; set; } = true;
    }

    public class RememberedDrives : List<RememberedDrive>
    {
    }
}
