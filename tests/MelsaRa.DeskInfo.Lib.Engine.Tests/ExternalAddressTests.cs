using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MelsaRa.DeskInfo.Lib.Engine.Tests;

/// <summary>
/// The external address lookup against a small HTTP service the test starts on 127.0.0.1; its
/// address reaches the engine through <see cref="EngineOptions.ExternalIpServiceUri"/>.
/// </summary>
public sealed class ExternalAddressTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Uri _uri;
    private string _body = string.Empty;
    private int _status = 200;

    public ExternalAddressTests()
    {
        // HttpListener needs a fixed port in its prefix, so a free one is taken by binding port 0
        // and then released again.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end in a slash.
        _uri = new Uri($"http://127.0.0.1:{port}/ip/");
        _listener.Prefixes.Add(_uri.ToString());
        _listener.Start();
        // Serves requests until Dispose closes the listener.
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            // Body and status are read per request, so each test sets them before it calls the
            // engine.
            byte[] body = Encoding.UTF8.GetBytes(_body);
            context.Response.StatusCode = _status;
            context.Response.ContentType = "text/plain";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private DeskInfoEngine Engine(Uri? uri) => new(new EngineOptions { ExternalIpServiceUri = uri });

    [Fact]
    public async Task Lookup_ReadsTheAddressesAndNameTheServiceReports()
    {
        // Mixed line ends and an unknown key must not stop the parse.
        _body = "ipv4: 203.0.113.7\r\nipv6: 2001:db8::7\nunknown: x\ndns: host.example.net\n";
        using DeskInfoEngine engine = Engine(_uri);

        ExternalAddressInfo? info = await engine.Network.GetExternalAddressInfoAsync();

        Assert.NotNull(info);
        Assert.Equal(IPAddress.Parse("203.0.113.7"), info.IPv4Address);
        Assert.Equal(IPAddress.Parse("2001:db8::7"), info.IPv6Address);
        Assert.Equal("host.example.net", info.DnsName);
        Assert.Equal(IPAddress.Parse("203.0.113.7"), await engine.Network.GetExternalIpAddressAsync());
    }

    [Fact]
    public async Task Lookup_KeepsWhatWasReadBeforeAMalformedAddress()
    {
        // Reading stops at the bad address. The name before it is kept, and the IPv6 line after it
        // is lost.
        _body = "dns: host.example.net\nipv4: not-an-address\nipv6: 2001:db8::7\n";
        using DeskInfoEngine engine = Engine(_uri);

        ExternalAddressInfo? info = await engine.Network.GetExternalAddressInfoAsync();

        Assert.NotNull(info);
        Assert.Equal("host.example.net", info.DnsName);
        Assert.Null(info.IPv4Address);
        Assert.Null(info.IPv6Address);
    }

    [Fact]
    public async Task Lookup_GivesNullForAFailingServiceOrNoService()
    {
        // A failed status gives null even though the body holds a valid address.
        _status = 500;
        _body = "ipv4: 203.0.113.7\n";
        using DeskInfoEngine failing = Engine(_uri);
        using DeskInfoEngine unset = Engine(null);

        Assert.Null(await failing.Network.GetExternalAddressInfoAsync());
        Assert.Null(await unset.Network.GetExternalIpAddressAsync());
    }

    public void Dispose() => _listener.Close();
}
