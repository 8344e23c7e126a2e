using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Tests S3-compatible backup destinations.
/// </summary>
/// <remarks>
/// <para>
/// URI building and the access probe live on the store (<see cref="BackupDestinationUri"/> and
/// <see cref="DestinationProbe"/>); the connector maps the outcome to a
/// <see cref="DestinationConnectionResult"/>.
/// </para>
/// <para>
/// <b>Test credentials stay in memory.</b> <see cref="TestAccessAsync"/> builds a detached store from
/// the values being edited, so the test can run before the user has saved the destination.
/// </para>
/// </remarks>
public static class S3DestinationConnector
{
  /// <summary>
  /// Sent as the User-Agent header on every HEAD request made by TestConnectionAsync.
  /// </summary>
  private const string UserAgent = "MelsaRa-Backup/1.0";

  /// <summary>
  /// This one value bounds both the detached store in TestAccessAsync and the HttpClient in
  /// TestConnectionAsync.
  /// </summary>
  public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

  /// <summary>
  /// Returns the location of <paramref name="bucketName"/> at <paramref name="endpoint"/>, as built
  /// by <see cref="BackupDestinationUri"/>.
  /// </summary>
  public static string BuildDestinationUri(string endpoint, string bucketName, bool useSsl)
   => BackupDestinationUri.BuildS3Uri(endpoint, bucketName, useSsl);

  /// <summary>
  /// Probes reachability and access for a destination identified by its bucket and endpoint, with
  /// no backup configuration available. The credentials are supplied directly because the user is
  /// editing them on the page and may not have saved them yet.
  /// </summary>
  /// <param name="endpoint">Protocol-less host, matching how configurations persist the endpoint.</param>
  /// <param name="cancellationToken">Cancellation, which maps to a timeout failure.</param>
  public static Task<DestinationConnectionResult> TestAccessAsync(
    string endpoint,
    string region,
    string bucketName,
    string pathPrefix,
    string accessKeyId,
    string secretAccessKey,
    bool useSsl,
    CancellationToken cancellationToken = default)
  {
    // An empty result means the endpoint could not be normalized. No store is built and no thread
    // is used in that case.
    string normalizedEndpoint = BackupDestinationUri.NormalizeEndpointUrl(endpoint, useSsl);
    if ( normalizedEndpoint.Length == 0 )
      return Task.FromResult(DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration));

    // Every field except the secret is trimmed, and null becomes empty. With zero transient
    // retries, one failed attempt is reported at once instead of being retried within the timeout.
    StorageEndpoint storage = new()
    {
      Kind = "s3",
      Location = normalizedEndpoint,
      UseSsl = useSsl,
      Region = region?.Trim() ?? string.Empty,
      BucketName = bucketName?.Trim() ?? string.Empty,
      Prefix = pathPrefix?.Trim() ?? string.Empty,
      UserName = accessKeyId?.Trim() ?? string.Empty,
      Secret = secretAccessKey ?? string.Empty,
      Timeout = DefaultTimeout,
      TransientRetries = 0
    };

    // Detached probe: the credentials live only in this object; a bad URI or argument
    // classifies as an invalid configuration instead of escaping the probe.
    return Task.Run(() =>
    {
      try
      {
        using S3FileStore store = new(storage);
        return DestinationConnectionResult.FromProbe(
          DestinationProbe.Run(store, cancellationToken),
          DestinationConnectionFailure.BucketNotFound);
      }
      catch (Exception ex) when (ex is ArgumentException or UriFormatException)
      {
        // Argument and URI errors from building or using the store become a result instead of a
        // faulted task.
        return DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration);
      }
      catch (OperationCanceledException)
      {
        // Cancellation is reported as a Timeout failure, so callers never receive a cancelled task
        // from this path.
        return DestinationConnectionResult.Failed(DestinationConnectionFailure.Timeout);
      }
    }, CancellationToken.None);
  }

  /// <summary>
  /// Tests the connection to the S3 endpoint and bucket of <paramref name="destination"/>.
  /// </summary>
  /// <exception cref="ArgumentNullException"><paramref name="destination"/> is <see langword="null"/>.</exception>
  public static Task<DestinationConnectionResult> TestConnectionAsync(
    BackupDestination destination,
    CancellationToken cancellationToken = default)
  {
    // Checked before reading any S3 property, so a null destination fails with
    // ArgumentNullException rather than NullReferenceException.
    if ( destination == null )
      throw new ArgumentNullException(nameof(destination));

    return TestConnectionAsync(
      destination.S3Endpoint,
      destination.S3BucketName,
      destination.S3UseSsl,
      cancellationToken);
  }

  /// <summary>
  /// Sends a HEAD request to the bucket with <see cref="DefaultTimeout"/>. This method touches no
  /// user interface; every outcome, including cancellation, maps to a
  /// <see cref="DestinationConnectionResult"/>.
  /// </summary>
  public static async Task<DestinationConnectionResult> TestConnectionAsync(
    string endpoint,
    string bucketName,
    bool useSsl,
    CancellationToken cancellationToken = default)
  {
    string url = BuildDestinationUri(endpoint, bucketName, useSsl);
    // An empty URI means the endpoint or bucket could not form a location, so no request is sent.
    if ( url.Length == 0 )
      return DestinationConnectionResult.Failed(DestinationConnectionFailure.InvalidConfiguration);

    try
    {
      using HttpClientHandler handler = new()
      {
        ServerCertificateCustomValidationCallback = null
      };

      using HttpClient client = new(handler)
      {
        Timeout = DefaultTimeout
      };

      // Set on the client before the request, so the HEAD request carries it.
      client.DefaultRequestHeaders.Add("User-Agent", UserAgent);

      using HttpRequestMessage request = new(HttpMethod.Head, url);
      using HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);

      // Any successful HTTP response proves the bucket exists and is readable. Forbidden proves
      // it exists but is private; it is not an error.
      if ( response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Forbidden )
        return DestinationConnectionResult.Ok();

      // Only 404 and 401 get their own failure kinds. Every other non-success status, such as 500,
      // maps to Unknown.
      return response.StatusCode switch
      {
        HttpStatusCode.NotFound => DestinationConnectionResult.Failed(DestinationConnectionFailure.BucketNotFound),
        HttpStatusCode.Unauthorized => DestinationConnectionResult.Failed(DestinationConnectionFailure.AuthenticationFailed),
        _ => DestinationConnectionResult.Failed(DestinationConnectionFailure.Unknown)
      };
    }
    catch ( Exception ex )
    {
      // Everything else, including cancellation, the HttpClient timeout and network errors, is
      // classified by FromException. No exception escapes this method.
      return DestinationConnectionResult.FromException(ex);
    }
  }
}
