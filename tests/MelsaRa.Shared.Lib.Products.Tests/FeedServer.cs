using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace MelsaRa.Shared.Lib.Products.Tests;

/// <summary>An update feed served from this machine (127.0.0.1, a free port) for one test.</summary>
internal sealed class FeedServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);
    private int _requests;

    public FeedServer()
    {
        // Port 0 lets the OS pick a free port. The probe is stopped again so that HttpListener can
        // bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUri = new Uri($"http://127.0.0.1:{port}/feed/");
        // The prefix covers the whole authority, not only /feed/, so a request to any path on this
        // port is answered. A path outside /feed/ maps to the empty name.
        _listener.Prefixes.Add(BaseUri.GetLeftPart(UriPartial.Authority) + "/");
        _listener.Start();
        // This loop runs unobserved. It ends when Stop or Close makes GetContextAsync throw one of
        // the exceptions caught below.
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseUri { get; }

    public int Requests => _requests;

    /// <summary>Serves a file under the feed folder; null removes it (404).</summary>
    public void Put(string name, byte[]? content)
    {
        if (content is null)
        {
            _files.TryRemove(name, out _);
        }
        else
        {
            _files[name] = content;
        }
    }

    public void Put(string name, string text) => Put(name, Encoding.UTF8.GetBytes(text));

    /// <summary>Publishes a version: its file and the feed entry naming it.</summary>
    public byte[] Publish(string entryName, string version, string? minimumVersion = null, string? supersededBy = null, string? sha256 = null)
    {
        byte[] file = Encoding.UTF8.GetBytes($"build {version} of {entryName}");
        Put($"{entryName}-{version}.bin", file);
        // A caller can pass a sha256 that does not match the file. Otherwise the hash is the
        // uppercase hex digest of the served bytes.
        string hash = sha256 ?? Convert.ToHexString(SHA256.HashData(file));
        string min = minimumVersion is null ? "" : $", \"minimumVersion\": \"{minimumVersion}\"";
        string sup = supersededBy is null ? "" : $", \"supersededBy\": \"{supersededBy}\"";
        // Publish("VisualDisk", "1.1") serves VisualDisk-1.1.bin and overwrites VisualDisk.json to
        // name it. The feed therefore always points at the last published version.
        Put(entryName + ".json", $"{{\"version\": \"{version}\", \"file\": \"{entryName}-{version}.bin\", \"sha256\": \"{hash}\"{min}{sup}}}");
        return file;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            // Counted before the lookup, so 404s count too. Tests compare this count to show that
            // no request reached the feed.
            Interlocked.Increment(ref _requests);
            string path = context.Request.Url!.AbsolutePath;
            // The name is unescaped and then matched case-insensitively, because of the
            // dictionary's comparer.
            string name = path.StartsWith("/feed/", StringComparison.Ordinal) ? Uri.UnescapeDataString(path["/feed/".Length..]) : "";
            if (_files.TryGetValue(name, out byte[]? content))
            {
                context.Response.StatusCode = 200;
                await context.Response.OutputStream.WriteAsync(content);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
