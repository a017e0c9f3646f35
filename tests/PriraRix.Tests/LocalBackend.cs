using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PriraRix.Tests;

/// <summary>A backend on 127.0.0.1: fixed JSON per path, keeps what is posted.</summary>
internal sealed class LocalBackend : IDisposable
{
    private readonly HttpListener _l = new();
    private readonly ConcurrentDictionary<string, string> _answers = new();
    public ConcurrentQueue<(string Path, string Body)> Posted { get; } = new();
    public string BaseUrl { get; }

    public LocalBackend()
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
                var path = ctx.Request.Url!.AbsolutePath;
                if (ctx.Request.HttpMethod == "POST")
                {
                    using var r = new StreamReader(ctx.Request.InputStream);
                    Posted.Enqueue((path, await r.ReadToEndAsync()));
                }
                if (_answers.TryGetValue(path, out var json) || ctx.Request.HttpMethod == "POST")
                {
                    var body = Encoding.UTF8.GetBytes(json ?? """{"status":200,"code":"OK"}""");
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.OutputStream.WriteAsync(body);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    public void Answer(string path, string json) => _answers[path] = json;
    public void Dispose() => _l.Close();
}
