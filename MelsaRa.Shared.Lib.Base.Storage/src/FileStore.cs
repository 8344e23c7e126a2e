using System;
using System.IO;
using System.Net;
using System.Net.Http;

namespace MelsaRa.Shared.Lib.Base.Storage;

/// <summary>
/// Derives from IOException, so handlers that catch IOException also catch store failures.
/// </summary>
public class FileStoreException : IOException
{
    public FileStoreException(string message, HttpStatusCode? statusCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// Null when there was no HTTP response, for example on a transport failure.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }

    /// <summary>
    /// The provider's own error code (e.g. S3's <c>SlowDown</c>, <c>BucketNotEmpty</c>,
    /// <c>InvalidRange</c>), when one was reported. This distinguishes conditions the HTTP status alone cannot.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>True when the destination exceeded its time budget.</summary>
    public bool IsTimeout =>
        InnerException is TimeoutException;
}

/// <summary>The destination has no room left. Reported on its own because the remedy - freeing space, then retrying -
/// differs from every other failure, and because recovery of a cloud-only file should fail loudly rather than as a
/// generic IO error.</summary>
public sealed class FileStoreFullException : FileStoreException
{
    public FileStoreFullException(string message, HttpStatusCode? statusCode = null, Exception? innerException = null)
        : base(message, statusCode, innerException) { }
}

/// <summary>The destination holds only an archived version of the object (Glacier / Glacier Deep Archive). Reading it
/// would either fail or return nothing, so the store refuses up front and says a restore is needed - retrying cannot
/// help until one completes.</summary>
public sealed class FileStoreArchivedException : FileStoreException
{
    public FileStoreArchivedException(string message, HttpStatusCode? statusCode = null, Exception? innerException = null)
        : base(message, statusCode, innerException) { }
}

/// <summary>The destination bucket is gone (S3 <c>NoSuchBucket</c>). Distinct from <see cref="FileStoreException"/>'s
/// NotFound, which is about a single object; for a recoveries listing the remedy is to repoint the destination, so
/// the message must say the bucket is missing rather than that one file is.</summary>
public sealed class FileStoreBucketException : FileStoreException
{
    public FileStoreBucketException(string message) : base(message) { }
}
