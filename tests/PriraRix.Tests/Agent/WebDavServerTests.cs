using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using PriraRix.WebDavServer;

namespace PriraRix.Tests.Agent;

/// <summary>The agent's WebDAV server over TLS on 127.0.0.1 with a free port and a temporary scan folder.</summary>
[Collection("agent")]
public sealed class WebDavServerTests : IAsyncLifetime
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "webdav-" + Guid.NewGuid().ToString("N"));
    private string Root => Path.Combine(_dir, "scans");
    private WebDavServerHost _host = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        _host = new WebDavServerHost(new WebDavServerOptions
        {
            Port = port, UserName = "scan", Password = "pw-1", BindAddress = "127.0.0.1",
            MountPath = "", LegacyMountPath = "/CylarelScan", StorageRoot = Root, EnableAuthentication = true,
            Certificate = new CertificateOptions { Path = Path.Combine(_dir, "cert", "webdav.pfx"), Password = "cp", SubjectName = "PriraRix.Agent" },
        });
        await _host.StartAsync(CancellationToken.None);
        _http = Client(port, "scan:pw-1");
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _host.StopAsync(CancellationToken.None);
        Directory.Delete(_dir, true);
    }

    private static HttpClient Client(int port, string userPass) => new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    })
    {
        BaseAddress = new Uri($"https://127.0.0.1:{port}"),
        DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(userPass))) },
    };

    private Task<HttpResponseMessage> Send(string method, string path, HttpContent? body = null, string? destination = null)
    {
        var req = new HttpRequestMessage(new HttpMethod(method), path) { Content = body };
        req.Headers.Add("Depth", "1");
        if (destination is not null) req.Headers.Add("Destination", destination);
        return _http.SendAsync(req);
    }

    [Fact]
    public async Task Put_propfind_get_delete_round_trip_in_the_scan_folder()
    {
        Assert.True(File.Exists(Path.Combine(_dir, "cert", "webdav.pfx"))); // 자체 서명 인증서가 저장됨

        Assert.Equal(HttpStatusCode.Created, (await Send("PUT", "/scan 1.pdf", new StringContent("%PDF-1"))).StatusCode);
        Assert.Equal("%PDF-1", File.ReadAllText(Path.Combine(Root, "scan 1.pdf")));

        var list = await Send("PROPFIND", "/");
        Assert.Equal((HttpStatusCode)207, list.StatusCode);
        Assert.Contains("<D:href>/scan%201.pdf</D:href>", await list.Content.ReadAsStringAsync());
        // 구버전 마운트 경로도 같은 폴더
        Assert.Contains("<D:href>/CylarelScan/scan%201.pdf</D:href>", await (await Send("PROPFIND", "/CylarelScan/")).Content.ReadAsStringAsync());

        Assert.Equal("%PDF-1", await _http.GetStringAsync("/scan%201.pdf"));
        Assert.Equal(HttpStatusCode.NoContent, (await Send("DELETE", "/scan%201.pdf")).StatusCode);
        Assert.False(File.Exists(Path.Combine(Root, "scan 1.pdf")));
    }

    [Fact]
    public async Task Wrong_password_gets_401_and_writes_nothing()
    {
        using var wrong = Client(_http.BaseAddress!.Port, "scan:nope");
        var res = await wrong.PutAsync("/x.pdf", new StringContent("x"));
        Assert.Equal(HttpStatusCode.Unauthorized, res.StatusCode);
        Assert.Equal("Basic", res.Headers.WwwAuthenticate.Single().Scheme);
        Assert.False(File.Exists(Path.Combine(Root, "x.pdf")));
    }

    [Fact]
    public async Task Move_and_copy_stay_inside_the_storage_root()
    {
        await Send("PUT", "/a.pdf", new StringContent("a"));
        Assert.Equal(HttpStatusCode.Forbidden, (await Send("MOVE", "/a.pdf", destination: "/../escaped.pdf")).StatusCode);
        Assert.False(File.Exists(Path.Combine(_dir, "escaped.pdf")));

        Assert.Equal(HttpStatusCode.Created, (await Send("MKCOL", "/sub")).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await Send("COPY", "/a.pdf", destination: $"{_http.BaseAddress}sub/b.pdf")).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await Send("MOVE", "/a.pdf", destination: "/CylarelScan/sub/c.pdf")).StatusCode);
        Assert.Equal(new[] { "b.pdf", "c.pdf" }, Directory.GetFiles(Path.Combine(Root, "sub")).Select(Path.GetFileName).Order());
        Assert.False(File.Exists(Path.Combine(Root, "a.pdf")));
    }

    [Fact]
    public async Task Move_or_copy_onto_an_ancestor_of_the_source_keeps_the_source()
    {
        Assert.Equal(HttpStatusCode.Created, (await Send("MKCOL", "/sub")).StatusCode);
        await Send("PUT", "/sub/a.pdf", new StringContent("a"));
        Assert.Equal(HttpStatusCode.Forbidden, (await Send("COPY", "/sub/a.pdf", destination: "/sub")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send("MOVE", "/sub/a.pdf", destination: "/sub")).StatusCode);
        Assert.Equal("a", File.ReadAllText(Path.Combine(Root, "sub", "a.pdf")));
    }
}
