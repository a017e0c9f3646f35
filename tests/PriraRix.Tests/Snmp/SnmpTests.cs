using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using PriraRix.Snmp;
using PriraRix.Snmp.Models;
using PriraRix.Snmp.OidMapping;
using PriraRix.Snmp.Snmp;
using PriraRix.Stubs.Printer;

namespace PriraRix.Tests.Snmp;

// All traffic stays on 127.0.0.1: the stand-in printer's SNMP agent runs in-process on a free port.
public sealed class SnmpTests : IDisposable
{
    private const string Descr = SnmpDiscovery.HrDeviceDescrOid;
    private static readonly string Repo = FindRepo();
    private readonly CancellationTokenSource _cts = new();
    private readonly List<SnmpAgent> _agents = new();

    private SnmpAgent Printer(string dataFile)
    {
        var agent = new SnmpAgent(IPAddress.Loopback, 0, Path.Combine(Repo, "stubs/Printer/data", dataFile));
        _agents.Add(agent);
        _ = agent.RunAsync(_cts.Token);
        return agent;
    }

    [Fact]
    public async Task ClientGetsValueNullForNoSuchNameAndNullOnTimeout()
    {
        var agent = Printer("cylarel-a920we.json");
        using var v1 = new SnmpClient("127.0.0.1", agent.Port);
        Assert.Equal("Cylarel A920WE", (await v1.GetAsync(Descr))!.Value.AsString());
        Assert.Null(await v1.GetAsync("1.3.6.1.2.1.1.9.9"));                     // v1 noSuchName

        using var v2 = new SnmpClient("127.0.0.1", agent.Port, SnmpVersion.V2c);
        Assert.Same(SnmpException.NoSuchObject, (await v2.GetAsync("1.3.6.1.2.1.1.9.9"))!.Value);
        Assert.Equal(new SnmpCounter32(30110), (await v2.GetAsync("1.3.6.1.4.1.64880.2.1.1.0"))!.Value);

        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));   // never answers
        using var lost = new SnmpClient("127.0.0.1", ((IPEndPoint)silent.Client.LocalEndPoint!).Port,
            timeout: TimeSpan.FromMilliseconds(200), retries: 1);
        Assert.Null(await lost.GetAsync(Descr));
    }

    [Fact]
    public async Task DiscoveryFindsThePrinterByBroadcast()
    {
        var agent = Printer("lexmark-cx725de.json");
        var discovery = new SnmpDiscovery
        {
            Port = agent.Port, SendRetries = 2, ListenTimeout = TimeSpan.FromSeconds(1),
            BroadcastAddresses = [IPAddress.Parse("127.255.255.255")],
        };
        var hosts = await discovery.DiscoverAllAsync();
        var host = Assert.Single(hosts);
        Assert.Equal(IPAddress.Loopback, host.IpAddress);
        Assert.Equal("Lexmark CX725de CXTPC.230.037", host.SysName);
    }

    [Fact]
    public async Task MonitorMapsStatusTonerAndCountersThroughTheServedOidMap()
    {
        var cylarel = Printer("cylarel-a920we.json");
        var km = Printer("km-bizhub-c300i.json");
        using var http = ServeOidMaps(out var baseUrl);
        using var maps = new OidMapClient(baseUrl);
        var monitor = new PrinterMonitor(maps) { Port = cylarel.Port };

        var s = await monitor.GetStatusInfoAsync("127.0.0.1");
        Assert.Equal(PrinterStatusBits.DevRunning | PrinterStatusBits.PrtLowToner, s.Basic.PrintStatus);
        Assert.Equal("Toner Near Empty (Yellow)", s.PrintAlertMessage);
        Assert.Null(s.CopyAlertMessage);
        Assert.Equal(new PrinterBasicInfo("127.0.0.1", "00:1B:A9:92:0E:01", "CYL920W00117", true,
            PrinterFunction.Printer | PrinterFunction.Scanner | PrinterFunction.Fax | PrinterFunction.Copy,
            s.Basic.PrintStatus, 48215, "Cylarel A920WE", "CYLAREL", "CYLAREL"), s.Basic);

        var t = await monitor.GetTonerInfoAsync("127.0.0.1");
        Assert.Equal((20, 75, 50, 10), (t.TonerBlack, t.TonerCyan, t.TonerMagenta, t.TonerYellow));

        var c = await monitor.GetCounterInfoAsync("127.0.0.1");
        Assert.Equal((30110, 18105, 7420, 512, 6020), (c.PrintTotalCounter, c.CopyTotalCounter, c.ScanTotalCounter, c.FaxTotalCounter, c.DuplexCounter));
        Assert.Equal((9106 + 3103, 21004 + 15002), (c.ColorCounter, c.BlackCounter));

        // KM: KMWAgent status enum + alert-text bits, KmFunction bits onto PrinterFunction
        var k = await new PrinterMonitor(maps) { Port = km.Port }.GetStatusInfoAsync("127.0.0.1");
        Assert.Equal(PrinterStatusBits.KmFunReady | PrinterStatusBits.PrtJammed, k.CopyStatus);
        Assert.Equal(PrinterFunction.Printer | PrinterFunction.Copy | PrinterFunction.Scanner | PrinterFunction.Fax, k.Basic.Function);

        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await Assert.ThrowsAsync<SnmpProtocolException>(() => new PrinterMonitor(maps)
            { Port = ((IPEndPoint)silent.Client.LocalEndPoint!).Port }.GetCounterInfoAsync("127.0.0.1"));
    }

    [Fact]
    public async Task OidMapFallsBackToTheStaleDiskCopyWhenTheServiceTimesOut()
    {
        var cache = Directory.CreateTempSubdirectory().FullName;
        using (var http = ServeOidMaps(out var baseUrl))
        using (var fresh = new OidMapClient(baseUrl, cacheDirectory: cache))
            await fresh.GetAsync("Cylarel A920WE");

        using var mute = new TcpListener(IPAddress.Loopback, 0);                 // accepts, never answers
        mute.Start();
        using var offline = new OidMapClient($"http://127.0.0.1:{((IPEndPoint)mute.LocalEndpoint).Port}",
            TimeSpan.FromMilliseconds(300), cache, persistentCacheTtl: TimeSpan.Zero);
        Assert.Equal("Cylarel A920WE", (await offline.GetAsync("Cylarel A920WE")).ModelName);
    }

    [Theory]
    [InlineData("1.3.6.1.4.1.64880.2.1.1.0:+:1.3.6.1.4.1.64880.2.2.1.0", "48215")]
    [InlineData("1.3.6.1.4.1.64880.2.1.1.0:-:1.3.6.1.4.1.64880.2.1.2.0", "9106")]
    [InlineData("1.3.6.1.2.1.43.11.1.1.9.1.2:/:1.3.6.1.2.1.43.11.1.1.8.1.2", "75")]
    [InlineData("1.3.6.1.2.1.43.11.1.1.9.1.2:/:1.3.6.1.4.1.64880.3.1.0", "0")]        // divisor 0
    [InlineData("1.3.6.1.9.9.9:|:1.3.6.1.4.1.64880.2.5.1.0", "6020")]                 // first empty → next
    [InlineData("1.3.6.1.4.1.64880.2.5.1.0:|:1.3.6.1.4.1.64880.2.4.1.0", "6020")]     // first non-empty wins
    [InlineData("1.3.6.1.4.1.64880.2.5.1.0*2", "12040")]
    public async Task OidExpressionOperators(string expression, string expected)
    {
        var agent = Printer("cylarel-a920we.json");
        using var snmp = new SnmpClient("127.0.0.1", agent.Port);
        Assert.Equal(expected, await OidExpression.EvaluateAsync(expression, snmp));
    }

    /// <summary>A tiny stand-in for the backend's <c>api/oid/maps?modelName=</c>, serving stubs/Backend/Data/oid-maps.json.</summary>
    private static HttpListener ServeOidMaps(out string baseUrl)
    {
        var maps = JsonNode.Parse(File.ReadAllText(Path.Combine(Repo, "stubs/Backend/Data/oid-maps.json")))!.AsArray();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { return; } // stopped

                var model = ctx.Request.QueryString["modelName"];
                var map = maps.FirstOrDefault(m => string.Equals((string?)m!["modelName"], model, StringComparison.OrdinalIgnoreCase));
                var body = Encoding.UTF8.GetBytes(new JsonObject
                {
                    ["status"] = map is null ? 404 : 200, ["code"] = map is null ? "NOT_FOUND" : "OK", ["content"] = map?.DeepClone(),
                }.ToJsonString());
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    private static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "PriraRix.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public void Dispose()
    {
        _cts.Cancel();
        foreach (var a in _agents) a.Dispose();
    }
}
