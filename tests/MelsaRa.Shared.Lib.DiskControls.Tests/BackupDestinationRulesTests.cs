using MelsaRa.Shared.Lib.DiskControls.BackupDestination;
using Destination = MelsaRa.Shared.Lib.DiskControls.BackupDestination.BackupDestination;

namespace MelsaRa.Shared.Lib.DiskControls.Tests;

public sealed class BackupDestinationUriTests
{
    /// <summary>
    /// A UNC path is a share even if it contains "s3". A host with ".s3." is S3 even when the path
    /// reads "webdav". A "remote.php/dav" path is WebDAV. An empty location is a local folder.
    /// </summary>
    [Theory]
    [InlineData(@"\\nas\share\my.s3.files", BackupDestinationType.NetworkShare)]
    [InlineData("s3://s3.example.com/bucket", BackupDestinationType.S3Compatible)]
    [InlineData("https://bucket.s3.eu-west-1.example.com/webdav", BackupDestinationType.S3Compatible)]
    [InlineData("https://cloud.example.com/remote.php/dav/files/anna", BackupDestinationType.WebDav)]
    [InlineData("webdav://dav.example.com", BackupDestinationType.WebDav)]
    [InlineData(@"D:\Backups", BackupDestinationType.LocalFolder)]
    [InlineData("", BackupDestinationType.LocalFolder)]
    public void A_stored_location_tells_its_type(string location, BackupDestinationType expected) =>
        Assert.Equal(expected, BackupDestinationUri.DetermineType(location));

    [Fact]
    public void Typed_input_is_normalized_and_checked()
    {
        // Remote input is trimmed, backslashes become slashes, and doubled slashes collapse. A
        // local path is only trimmed.
        Assert.Equal("https://dav.example.com/remote/backups", BackupDestinationUri.NormalizeRemoteUriInput(@"  https:\\dav.example.com\\remote//backups "));
        Assert.Equal(@"D:\Backups", BackupDestinationUri.NormalizeRemoteUriInput(@" D:\Backups "));

        Assert.True(BackupDestinationUri.IsWellFormedRemoteUri("https://dav.example.com/backups"));
        Assert.True(BackupDestinationUri.IsWellFormedRemoteUri("s3://s3.example.com/bucket"));
        // A scheme without a host fails. Other schemes, such as ftp, are refused, and so are UNC
        // paths.
        Assert.False(BackupDestinationUri.IsWellFormedRemoteUri("https://"));
        Assert.False(BackupDestinationUri.IsWellFormedRemoteUri("ftp://files.example.com"));
        Assert.False(BackupDestinationUri.IsWellFormedRemoteUri(@"\\nas\share"));
    }

    [Fact]
    public void Uris_are_built_from_the_dialog_fields()
    {
        // Slashes around the endpoint and bucket are trimmed, and useSsl picks the scheme. An
        // endpoint that already has a scheme keeps it, even against useSsl, and an empty bucket
        // adds no trailing slash.
        Assert.Equal("https://s3.example.com/bucket", BackupDestinationUri.BuildS3Uri("s3.example.com/", "/bucket/", useSsl: true));
        Assert.Equal("http://127.0.0.1:9000", BackupDestinationUri.BuildS3Uri("http://127.0.0.1:9000", "", useSsl: true));
        Assert.Equal("https://dav.example.com:8443/backups", BackupDestinationUri.BuildWebDavUri("dav.example.com", "8443", true, "/backups/"));
        // A typed port replaces the one in the typed URL.
        Assert.Equal("http://dav.example.com:82/dav", BackupDestinationUri.BuildWebDavUri("http://dav.example.com:81/dav", "82", false, ""));
    }

    [Fact]
    public void A_stored_uri_is_split_back_into_the_fields_it_was_built_from()
    {
        // The last path segment becomes the bucket, the rest becomes the endpoint, and SSL follows
        // the scheme. Building from the fields gives the stored URI back.
        var s3 = new Destination { Type = BackupDestinationType.S3Compatible, PathOrUri = "http://127.0.0.1:9000/minio/backups" };
        BackupDestinationUri.Rehydrate(s3);
        Assert.Equal(("http://127.0.0.1:9000/minio", "backups", false), (s3.S3Endpoint, s3.S3BucketName, s3.S3UseSsl));
        Assert.Equal(s3.PathOrUri, BackupDestinationUri.BuildS3Uri(s3.S3Endpoint, s3.S3BucketName, s3.S3UseSsl));

        var webDav = new Destination { Type = BackupDestinationType.WebDav, PathOrUri = "https://dav.example.com/remote.php/dav/files/anna" };
        BackupDestinationUri.Rehydrate(webDav);
        // With no port in the URI, the port field stays empty and the whole path becomes the base
        // path.
        Assert.Equal(("https://dav.example.com", "", "remote.php/dav/files/anna", true),
            (webDav.WebDavServerUrl, webDav.WebDavPort, webDav.WebDavBasePath, webDav.WebDavUseSsl));
        Assert.Equal(webDav.PathOrUri, BackupDestinationUri.BuildWebDavUri(webDav.WebDavServerUrl, webDav.WebDavPort, webDav.WebDavUseSsl, webDav.WebDavBasePath));

        var withPort = new Destination { Type = BackupDestinationType.WebDav, PathOrUri = "http://dav.example.com:8080/backups" };
        BackupDestinationUri.Rehydrate(withPort);
        Assert.Equal("8080", withPort.WebDavPort);

        // Fields the user already filled are never overwritten.
        var typed = new Destination { Type = BackupDestinationType.S3Compatible, PathOrUri = "https://a.example.com/one", S3BucketName = "two" };
        // One filled field is enough to stop all filling: the empty endpoint is not taken from the
        // URI either.
        BackupDestinationUri.Rehydrate(typed);
        Assert.Equal(("", "two"), (typed.S3Endpoint, typed.S3BucketName));
    }

    [Fact]
    public void Credential_keys_do_not_depend_on_how_the_server_was_typed()
    {
        // The key always uses the s3 scheme, whatever scheme was typed, with spaces and slashes
        // trimmed.
        Assert.Equal("s3://s3.example.com/bucket", BackupDestinationUri.S3CredentialKey("https://s3.example.com/", "bucket", true));
        Assert.Equal("s3://s3.example.com/bucket", BackupDestinationUri.S3CredentialKey("s3.example.com", " bucket/", true));
        Assert.Equal("webdav://dav.example.com:8443", BackupDestinationUri.WebDavCredentialKey("dav.example.com", "8443", true));
        // A port already in the URL is not appended a second time.
        Assert.Equal("webdav://dav.example.com:8443", BackupDestinationUri.WebDavCredentialKey("https://dav.example.com:8443", "9000", true));
    }
}

public sealed class DestinationChoiceTests
{
    /// <summary>
    /// 10 * GB is 10,737,418,240, which is past int range, hence long.
    /// </summary>
    private const long GB = 1024L * 1024 * 1024;

    /// <summary>
    /// Space is checked first: 12 GB on 10 GB free fails whether or not the drive holds the source.
    /// A backup size of 0 passes that check. Then a fixed drive holding the source is SameAsSource;
    /// otherwise a fixed drive is Suitable and a removable or network drive is Recommended.
    /// </summary>
    [Theory]
    [InlineData(DestinationDriveKind.Removable, 10 * GB, false, 12 * GB, "NotEnoughSpace")]
    [InlineData(DestinationDriveKind.Removable, 10 * GB, true, 12 * GB, "NotEnoughSpace")]
    [InlineData(DestinationDriveKind.Removable, 10 * GB, false, 0, "Recommended")]
    [InlineData(DestinationDriveKind.Fixed, 100 * GB, true, 12 * GB, "SameAsSource")]
    [InlineData(DestinationDriveKind.Fixed, 100 * GB, false, 12 * GB, "Suitable")]
    [InlineData(DestinationDriveKind.Network, 100 * GB, false, 12 * GB, "Recommended")]
    public void Drives_are_ranked_by_space_then_source_then_kind(DestinationDriveKind kind, long free, bool holdsSource, long backupSize, string expected) =>
        Assert.Equal(expected, DriveRecommendations.Evaluate(kind, free, holdsSource, backupSize).ToString());

    [Fact]
    public void The_add_flow_offers_the_allowed_types_the_edition_permits()
    {
        var options = new BackupDestinationDialogOptions
        {
            AllowedTypes = [BackupDestinationType.S3Compatible, BackupDestinationType.LocalFolder],
        };
        // The flag is static, so its value is restored in finally even when an assertion fails.
        var cloud = BackupDestinationFeatures.CloudDestinations;
        try
        {
            BackupDestinationFeatures.CloudDestinations = false;
            // With cloud destinations off, S3 is dropped. OfferCloudTypes brings it back, and
            // local folder comes first whatever the order of AllowedTypes.
            Assert.Equal([BackupDestinationType.LocalFolder], options.EffectiveTypes);
            Assert.Equal([BackupDestinationType.LocalFolder, BackupDestinationType.S3Compatible],
                (options with { OfferCloudTypes = true }).EffectiveTypes);
        }
        finally
        {
            BackupDestinationFeatures.CloudDestinations = cloud;
        }
    }
}
