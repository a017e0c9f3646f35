using System.Net;
using System.Net.Sockets;
using System.Text;
using PriraRix.Common;
using PriraRix.Common.Update;

namespace PriraRix.Tests.Common;

public class UpdateTests
{
    // A one-route listener on 127.0.0.1 that answers every request with the given JSON.
    private sealed class JsonServer : IDisposable
    {
        private readonly HttpListener _l = new();
        public string Json = "{}";
        public string BaseUrl { get; }

        public JsonServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _l.Prefixes.Add(BaseUrl + "/");
            _l.Start();
            _ = Task.Run(async () =>
            {
                while (_l.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _l.GetContextAsync(); } catch { return; }
                    var body = Encoding.UTF8.GetBytes(Json);
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _l.Close();
    }

    [Fact]
    public async Task UpdateCheckerReportsOnlyANewerVersion()
    {
        using var srv = new JsonServer();
        var asm = typeof(UpdateTests).Assembly;
        var current = UpdateChecker.CurrentVersion(asm);

        srv.Json = """{"status":200,"code":"OK","content":{"latestVersion":"99.1.0","mandatory":true,"downloadUrl":"/api/public/downloads/upd-1","assetName":"x.sh"}}""";
        var r = await UpdateChecker.CheckAsync(asm, srv.BaseUrl);
        Assert.NotNull(r);
        Assert.Equal(current, r!.CurrentVersion);
        Assert.Equal("99.1.0", r.LatestVersion);
        Assert.True(r.Mandatory);

        // Same version written with a fourth part is not "newer".
        srv.Json = $$$"""{"status":200,"code":"OK","content":{"latestVersion":"{{{current}}}.0","mandatory":true}}""";
        Assert.Null(await UpdateChecker.CheckAsync(asm, srv.BaseUrl));
    }

    [Fact]
    public async Task DownloadResolverMakesRelativeUrlsAbsolute()
    {
        Assert.Equal("http://127.0.0.1:5080/api/public/downloads/a",
            PublicDownloadResolver.EnsureAbsoluteHttpUrl("http://127.0.0.1:5080", "/api/public/downloads/a"));
        Assert.Equal("https://cdn.example/f.zip",
            PublicDownloadResolver.EnsureAbsoluteHttpUrl("http://127.0.0.1:5080", "https://cdn.example/f.zip"));

        using var srv = new JsonServer
        {
            Json = """{"status":200,"code":"OK","content":{"downloadUrl":"/api/public/downloads/a/file","fileSizeBytes":12,"fileHashSha256":"ab"}}""",
        };
        using var http = new HttpClient { BaseAddress = new Uri(srv.BaseUrl) };
        var res = await PublicDownloadResolver.ResolveAsync(http, "/api/public/downloads/a");
        Assert.Equal(srv.BaseUrl + "/api/public/downloads/a/file", res.DownloadUrl);
        Assert.Equal(12, res.FileSizeBytes);
        Assert.Equal("ab", res.FileHashSha256);
    }
}
