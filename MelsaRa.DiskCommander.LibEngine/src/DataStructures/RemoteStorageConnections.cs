using System;
using System.Collections.Generic;

namespace MelsaRa.DiskCommander.LibEngine.DataStructures
{
    /// <summary>
    /// Saved S3 or WebDAV server settings; the S3-specific fields apply only when Kind is "s3".
    /// </summary>
    public class RemoteStorageConnection
    {
        /// <summary>
        /// Web service kinds for <see cref="Kind"/> (lowercase, stored in XML).
        /// </summary>
        public const string KindS3 = "s3";
        public const string KindWebDav = "webdav";

        /// <summary>
        /// Server endpoint.
        /// </summary>
        public string Location { get; set; } = string.Empty;
        /// <summary>
        /// A fresh Guid per new instance; values loaded from storage overwrite it, so saved
        /// connections keep their identity.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>Protocol family of the saved server.</summary>
        public string Kind { get; set; } = KindS3;

        /// <summary>Display name chosen by the user.</summary>
        public string Name { get; set; } = string.Empty;

        public string UserName { get; set; } = string.Empty;
        public bool UseSsl { get; set; } = true;

        /// <summary>
        /// Preferred S3 bucket name.
        /// </summary>
        public string BucketName { get; set; } = string.Empty;

        /// <summary>
        /// S3 region label.
        /// </summary>
        public string Region { get; set; } = string.Empty;

        /// <summary>
        /// S3 virtualhost when true (AWS/R2 style), path-style when false.
        /// </summary>
        public bool S3VirtualHostedStyle { get; set; }

        /// <summary>
        /// Optional remote path prefix for this catalog.
        /// </summary>
        public string Prefix { get; set; } = string.Empty;

        /// <summary>
        /// Storage class for new objects (for example STANDARD, STANDARD_IA, ONEZONE_IA, GLACIER_IR, GLACIER_FLEXIBLE_RETRIEVAL).
        /// </summary>
        public string UploadStorageClass { get; set; } = "STANDARD";

        /// <summary>
        /// Optional pinned server certificate fingerprint (SHA-256). Empty until set.
        /// </summary>
        public string TrustedCertificateSha256 { get; set; } = string.Empty;

        /// <summary>
        /// Case-insensitive, so "S3" stored by hand still counts as S3; any other kind is treated
        /// as non-S3.
        /// </summary>
        public bool IsS3 => string.Equals(Kind, KindS3, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Shallow copy; every member is a string, value or Guid, so the copy shares nothing
        /// mutable.
        /// </summary>
        public RemoteStorageConnection Clone() => (RemoteStorageConnection)MemberwiseClone();
    }

    public class RemoteStorageConnections : List<RemoteStorageConnection>
    {
        /// <summary>
        /// Returns null when no connection has that id.
        /// </summary>
        public RemoteStorageConnection Find(Guid id)
        {
            return Find(c => c.Id == id);
        }
    }
}
