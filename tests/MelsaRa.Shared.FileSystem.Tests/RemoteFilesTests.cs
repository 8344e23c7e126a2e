using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Shared.FileSystem.Tests;

/// <summary>moto's S3 server (moto_server on PATH) on 127.0.0.1 and a free port, with the bucket <see cref="Bucket" />.</summary>
public sealed class MotoServer : IDisposable
{
    public const string Bucket = "scans";

    private readonly Process _process;
    private readonly int _port;

    public MotoServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var start = new ProcessStartInfo("moto_server") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("-H");
        start.ArgumentList.Add("127.0.0.1");
        start.ArgumentList.Add("-p");
        start.ArgumentList.Add(_port.ToString());
        try
        {
            _process = Process.Start(start)!;
        }
        catch (Win32Exception exception)
        {
            throw new InvalidOperationException("moto_server could not be started (is it on PATH?)", exception);
        }
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        for (var until = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(100))
        {
            if (_process.HasExited)
                throw new InvalidOperationException("moto_server ended at its start");
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, _port);
                break;
            }
            catch (SocketException) when (DateTime.UtcNow < until)
            {
            }
        }

        // moto takes any key; the credential scope tells it the service.
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Put, $"http://127.0.0.1:{_port}/{Bucket}");
        request.Headers.TryAddWithoutValidation("Authorization",
            "AWS4-HMAC-SHA256 Credential=setup/20260101/us-east-1/s3/aws4_request, SignedHeaders=host, Signature=0");
        http.Send(request).EnsureSuccessStatusCode();
    }

    public StorageEndpoint Endpoint(string prefix, string bucket = Bucket) => new()
    {
        Kind = StorageEndpoint.KindS3,
        Location = $"http://127.0.0.1:{_port}",
        UseSsl = false,
        BucketName = bucket,
        Prefix = prefix,
        UserName = "AKIAIOSFODNN7EXAMPLE",
        Secret = "wJalrXUtnFEMI/K7MDENG/bPxRfiCYEXAMPLEKEY",
        TransientRetries = 0,
    };

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit(10_000);
        }
        _process.Dispose();
    }
}

/// <summary>An S3 bucket browsed as folders and files through a remote connection.</summary>
public sealed class RemoteFilesTests : IClassFixture<MotoServer>
{
    private readonly MotoServer _server;

    public RemoteFilesTests(MotoServer server) => _server = server;

    private static RemoteConnection Connect(StorageEndpoint endpoint) =>
        new(Guid.NewGuid(), endpoint.Kind, RemoteConnection.GetRootPath(endpoint), "Backups", () => FileStoreFactory.Create(endpoint));

    private static (List<AbstractFile> Files, Exception? Error) List(AbstractObject folder)
    {
        using var files = new AbstractFiles(folder, false, false);
        var list = new List<AbstractFile>();
        while (files.Find() is { } file)
            list.Add(file);
        return (list.OrderBy(f => f.Name, StringComparer.Ordinal).ToList(), files.Error);
    }

    [Fact]
    public void A_bucket_is_listed_as_folders_and_files()
    {
        var endpoint = _server.Endpoint("listing");
        using (var store = FileStoreFactory.Create(endpoint))
        {
            store.WriteBytes("top.txt", [1]);
            store.WriteBytes(@"docs\a.txt", [1, 2, 3]);
        }
        using var connection = Connect(endpoint);
        Assert.Equal("s3://scans/listing", connection.FullPath);

        var (root, error) = List(connection);
        Assert.Null(error);
        Assert.Equal(["docs", "top.txt"], root.Select(f => f.Name));
        Assert.All(root, f => Assert.True(f.IsRemote));
        Assert.True(root[0].IsFolder);
        Assert.True(root[1].IsFile);

        var file = Assert.Single(List(root[0]).Files);
        Assert.Equal(("a.txt", 3L, "s3://scans/listing/docs/a.txt"), (file.Name, file.Size, file.FullPath));

        var found = AbstractFiles.FindOneFile(file.FullPath, root[0], false);
        Assert.Equal(("a.txt", 3L, true), (found?.Name, found?.Size, found?.IsFile));
        Assert.Null(AbstractFiles.FindOneFile("s3://scans/listing/docs/none.txt", root[0], false));
    }

    [Fact]
    public void A_listing_that_fails_gives_no_entries_and_its_error()
    {
        using var connection = Connect(_server.Endpoint("x", bucket: "missing-bucket"));

        var (files, error) = List(connection);

        Assert.Empty(files);
        Assert.IsAssignableFrom<IOException>(error);
    }
}
