using MelsaRa.Shared.Lib.Base.Storage;
using MelsaRa.Shared.Lib.Base.Storage.Tests;
using MelsaRa.Shared.Lib.DiskControls.BackupDestination;

namespace MelsaRa.Shared.Lib.DiskControls.Tests;

/// <summary>The destination dialogs' connection test of S3 buckets, against moto checking signatures.</summary>
public sealed class S3ConnectionTestTests : IClassFixture<SigningMotoServer>
{
    /// <summary>
    /// xUnit shares one server instance across this class's tests.
    /// </summary>
    private readonly SigningMotoServer _server;

    public S3ConnectionTestTests(SigningMotoServer server) => _server = server;

    private Task<DestinationConnectionResult> Test(string bucket, string secret) =>
        S3DestinationConnector.TestAccessAsync(_server.Location, string.Empty, bucket, string.Empty, _server.AccessKey, secret, useSsl: false);

    [Fact]
    public async Task The_test_names_why_a_bucket_cannot_be_used()
    {
        var ok = await Test(MotoServer.Bucket, _server.SecretKey);
        Assert.True(ok.Success, ok.Detail);
        // On success the bucket's region is reported and named in the message.
        Assert.Equal("us-east-1", ok.Region);
        Assert.Contains("us-east-1", ok.Message);

        // A wrong secret key is refused as access denied; the user is told the login failed.
        var wrongKey = await Test(MotoServer.Bucket, "wrong-secret");
        Assert.Equal(DestinationConnectionFailure.AuthenticationFailed, wrongKey.Failure);
        Assert.Equal(Properties.Resources.BackupDestinations_ConnectionFailed_AuthFailed, wrongKey.Message);

        var missing = await Test("missing", _server.SecretKey);
        Assert.Equal(DestinationConnectionFailure.BucketNotFound, missing.Failure);
        Assert.Equal(Properties.Resources.BackupDestinations_ConnectionFailed_BucketNotFound, missing.Message);
    }
}

/// <summary>The connection test of WebDAV folders, against rclone's WebDAV server.</summary>
public sealed class WebDavConnectionTestTests : IClassFixture<WebDavServer>
{
    private readonly WebDavServer _server;

    public WebDavConnectionTestTests(WebDavServer server) => _server = server;

    /// <summary>
    /// The server port comes from the fixture, and an empty folder tests the server root.
    /// </summary>
    private Task<DestinationConnectionResult> Test(string folder, string password) =>
        WebDavDestinationConnector.TestAccessAsync("http://127.0.0.1:" + _server.Port, string.Empty, false, folder, WebDavServer.User, password);

    [Fact]
    public async Task The_test_names_why_a_folder_cannot_be_used()
    {
        var ok = await Test(string.Empty, WebDavServer.Password);
        Assert.True(ok.Success, ok.Detail);
        Assert.Equal(Properties.Resources.BackupDestinations_ConnectionSuccessful, ok.Message);

        // A wrong password is reported as a failed login.
        Assert.Equal(DestinationConnectionFailure.AuthenticationFailed, (await Test(string.Empty, "wrong")).Failure);
        // A missing folder is the WebDAV reading of "nothing at the target", not a missing bucket.
        Assert.Equal(DestinationConnectionFailure.PathNotFound, (await Test("nothing-here", WebDavServer.Password)).Failure);
    }
}

public sealed class ConnectionResultTests
{
    [Theory]
    [InlineData(DestinationProbeFailure.Unreachable, DestinationConnectionFailure.HostUnreachable)]
    [InlineData(DestinationProbeFailure.WriteDenied, DestinationConnectionFailure.NoWritePermission)]
    [InlineData(DestinationProbeFailure.AccessDenied, DestinationConnectionFailure.AuthenticationFailed)]
    [InlineData(DestinationProbeFailure.QuotaExceeded, DestinationConnectionFailure.QuotaExceeded)]
    [InlineData(DestinationProbeFailure.NotFound, DestinationConnectionFailure.PathNotFound)]
    [InlineData(DestinationProbeFailure.ConnectionFailed, DestinationConnectionFailure.Unknown)]
    public void Each_probe_failure_keeps_its_own_reason(DestinationProbeFailure probe, DestinationConnectionFailure expected)
    {
        // On failure no region is reported. ConnectionFailed maps to Unknown, not to the
        // PathNotFound given here.
        var result = DestinationConnectionResult.FromProbe(new DestinationProbeResult(probe, "detail", string.Empty),
            DestinationConnectionFailure.PathNotFound);

        Assert.False(result.Success);
        Assert.Equal(expected, result.Failure);
        Assert.Null(result.Region);
    }

    [Fact]
    public void Exceptions_the_probe_let_through_are_classified_tls_first()
    {
        // An inner AuthenticationException makes this a certificate error, although an
        // HttpRequestException alone means the host is unreachable. A cancelled task counts as a
        // timeout.
        var tls = new HttpRequestException("tls", new System.Security.Authentication.AuthenticationException());
        Assert.Equal(DestinationConnectionFailure.CertificateError, DestinationConnectionResult.FromException(tls).Failure);
        Assert.Equal(DestinationConnectionFailure.HostUnreachable, DestinationConnectionResult.FromException(new HttpRequestException("down")).Failure);
        Assert.Equal(DestinationConnectionFailure.Timeout, DestinationConnectionResult.FromException(new TaskCanceledException()).Failure);
        // A failure is never reported with the kind None.
        Assert.Equal(DestinationConnectionFailure.Unknown, DestinationConnectionResult.Failed(DestinationConnectionFailure.None).Failure);
    }
}
