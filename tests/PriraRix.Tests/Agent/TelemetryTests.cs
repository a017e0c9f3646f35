using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using PriraRix.Client.Agent.Telemetry;
using PriraRix.Common.Agent;
using PriraRix.Common.Printing;
using PriraRix.Snmp;
using PriraRix.Snmp.OidMapping;
using PriraRix.Stubs.Printer;

namespace PriraRix.Tests.Agent;

[Collection("agent")]
public class TelemetryTests
{
    private static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    private static string FindRepo(string dir) =>
        File.Exists(Path.Combine(dir, "PriraRix.slnx")) ? dir : FindRepo(Path.GetDirectoryName(dir)!);

    private sealed class Listed(params string[] ips) : IPrinterDiscovery
    {
        public Task<IReadOnlyList<InstalledPrinter>> ListAsync(CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<InstalledPrinter>>(
                ips.Select(ip => new InstalledPrinter("q-" + ip, "socket://" + ip, ip, false, "socket")).ToList());
        public Task<bool> IsInstalledByIpAsync(string ip, CancellationToken ct = default) => Task.FromResult(ips.Contains(ip));
        public Task<InstalledPrinter?> FindByIpAsync(string ip, CancellationToken ct = default) => Task.FromResult<InstalledPrinter?>(null);
    }

    [Fact]
    public async Task OneCounterCycleReadsThePrinterAndPostsTheReport()
    {
        using var cts = new CancellationTokenSource();
        using var printer = new SnmpAgent(IPAddress.Loopback, 0, Path.Combine(Repo, "stubs/Printer/data/cylarel-a920we.json"));
        _ = printer.RunAsync(cts.Token);
        using var backend = new LocalBackend();
        var map = JsonNode.Parse(File.ReadAllText(Path.Combine(Repo, "stubs/Backend/Data/oid-maps.json")))!.AsArray()
            .First(m => string.Equals((string?)m!["modelName"], "Cylarel A920WE", StringComparison.OrdinalIgnoreCase))!;
        backend.Answer("/api/oid/maps", new JsonObject { ["status"] = 200, ["code"] = "OK", ["content"] = map.DeepClone() }.ToJsonString());
        using var maps = new OidMapClient(backend.BaseUrl);
        var monitor = new PrinterMonitor(maps) { Port = printer.Port };

        // The collector never polls loopback, wildcard or unparsable addresses, so here it sends nothing.
        var collector = new PrinterTelemetryCollector(new Listed("127.0.0.1", "0.0.0.0", "::1", "printer.local"),
            monitor, "agent-1", NullLogger<PrinterTelemetryCollector>.Instance);
        Assert.Empty(await collector.CollectCounterAsync(cts.Token));

        // One printer's counter report as the collector builds it, posted through the agent's API client.
        var c = await monitor.GetCounterInfoAsync("127.0.0.1", cts.Token);
        var t = await monitor.GetTonerInfoAsync("127.0.0.1", cts.Token);
        var report = new TelemetryReport("COUNTER", "agent-1", DateTimeOffset.UtcNow,
            TelemetryBasic.From(c.Basic), null, TelemetryToner.From(t), TelemetryCounter.From(c));
        using var api = new TelemetryApiClient(backend.BaseUrl, NullLogger<TelemetryApiClient>.Instance);
        Assert.True(await api.SendAsync(report, cts.Token));

        var (path, body) = Assert.Single(backend.Posted);
        Assert.Equal("/api/public/telemetry/report", path);
        var posted = JsonNode.Parse(body)!;
        Assert.Equal("COUNTER", (string?)posted["kind"]);
        Assert.Equal("agent-1", (string?)posted["agentId"]);
        Assert.Equal("Cylarel A920WE", (string?)posted["basic"]!["modelName"]);
        Assert.Equal("CYL920W00117", (string?)posted["basic"]!["serialNumber"]);
        Assert.Equal(20, (int)posted["toner"]!["black"]!);
        Assert.Equal(30110, (int)posted["counter"]!["printTotalCounter"]!);
        Assert.Null(posted["status"]);
    }

    [Fact]
    public async Task ScheduleFromTheBackendIsClampedAndKeptWhenTheNextAnswerIsUnusable()
    {
        using var backend = new LocalBackend();
        var provider = new TelemetryScheduleProvider(
            new AgentTelemetrySettings("agent-1", backend.BaseUrl, 300, 900, 7),
            NullLogger<TelemetryScheduleProvider>.Instance);

        backend.Answer("/api/public/telemetry/schedule", """
            {"status":200,"code":"OK","content":{"statusIntervalSeconds":5,"counterIntervalSeconds":200000,
             "statusOffsetSeconds":-30,"counterOffsetSeconds":90000,"refreshSeconds":60}}
            """);
        Assert.True(await provider.RefreshAsync(CancellationToken.None));
        var s = provider.Current;
        Assert.True(s.FromServer);
        Assert.Equal(TimeSpan.FromMinutes(1), s.Status);          // below the minimum
        Assert.Equal(TimeSpan.FromHours(24), s.Counter);          // above the maximum
        Assert.Equal(TimeSpan.FromSeconds(30), s.StatusOffset);   // negative offset folded into the period
        Assert.Equal(TimeSpan.FromSeconds(3600), s.CounterOffset);

        backend.Answer("/api/public/telemetry/schedule",
            """{"status":200,"code":"OK","content":{"statusIntervalSeconds":0,"counterIntervalSeconds":600}}""");
        Assert.False(await provider.RefreshAsync(CancellationToken.None));
        Assert.Same(s, provider.Current);
    }
}
