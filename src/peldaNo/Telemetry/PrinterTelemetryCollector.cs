/*
 * Builds telemetry reports by querying each installed printer's address over SNMP. Both public
 * methods hand a per-address builder to the shared collector. The collector narrows the discovered
 * printers to distinct pollable addresses, runs every builder concurrently, and keeps only the
 * builders that returned a report.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using PriraRix.Common.Printing;
using PriraRix.Snmp;
using PriraRix.Snmp.Snmp;

namespace PriraRix.Client.Agent.Telemetry;

/// <summary>
/// 프린터 정보 수집기 — 설치된 모든 프린터의 IP에 SNMP로 조회해
/// 보고 스키마(<c>TelemetryReport</c>)로 만든다.
/// </summary>
public sealed class PrinterTelemetryCollector
{
    private readonly IPrinterDiscovery _discovery;
    private readonly PrinterMonitor _monitor;
    private readonly string _agentId;
    private readonly ILogger<PrinterTelemetryCollector> _logger;

    public PrinterTelemetryCollector(IPrinterDiscovery discovery, PrinterMonitor monitor,
        string agentId, ILogger<PrinterTelemetryCollector> logger)
    {
        _discovery = discovery;
        _monitor = monitor;
        _agentId = agentId;
        _logger = logger;
    }

    /// <summary>상태 보고 — SNMP(기본정보+상태)만. 프린터별 실패는 건너뜀.</summary>
    public Task<IReadOnlyList<TelemetryReport>> CollectStatusAsync(CancellationToken ct) =>
        CollectAsync("STATUS", async ip =>
        {
            var s = await _monitor.GetStatusInfoAsync(ip, ct).ConfigureAwait(false);
            return new TelemetryReport("STATUS", _agentId, DateTimeOffset.UtcNow,
                TelemetryBasic.From(s.Basic), TelemetryStatus.From(s));
        }, ct);

    /// <summary>카운터 보고 — SNMP(기본정보+토너+카운터)만. 상태는 조회하지 않는다.</summary>
    public Task<IReadOnlyList<TelemetryReport>> CollectCounterAsync(CancellationToken ct) =>
        CollectAsync("COUNTER", async ip =>
        {
            // Counter and toner are read one after the other for the same address. If either call
            // throws, that printer gets no counter report.
            var c = await _monitor.GetCounterInfoAsync(ip, ct).ConfigureAwait(false);
            var t = await _monitor.GetTonerInfoAsync(ip, ct).ConfigureAwait(false);
            return new TelemetryReport("COUNTER", _agentId, DateTimeOffset.UtcNow,
                TelemetryBasic.From(c.Basic), null, TelemetryToner.From(t), TelemetryCounter.From(c));
        }, ct);

    private async Task<IReadOnlyList<TelemetryReport>> CollectAsync(
        string kind, Func<string, Task<TelemetryReport>> buildForIp, CancellationToken ct)
    {
        var ips = await ListTargetIpsAsync(ct).ConfigureAwait(false);
        // With no target addresses, an empty array is returned without starting any query.
        if (ips.Count == 0) return Array.Empty<TelemetryReport>();

        // Every address is queried at once. The await finishes only when the slowest printer's
        // task finishes.
        var results = await Task.WhenAll(ips.Select(async ip =>
        {
            // Cancellation while the token is set is rethrown, so the whole collection stops. Any
            // other exception becomes a null entry, so one unreachable printer does not empty the
            // batch.
            try { return await buildForIp(ip).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            // SNMP 프로토콜 오류는 사유만 Debug로 남기고 건너뛴다
            catch (SnmpProtocolException ex) { _logger.LogDebug("{kind} 수집 건너뜀 — {ip}: {reason}", kind, ip, ex.Message); return (TelemetryReport?)null; }
            catch (Exception ex) { _logger.LogDebug(ex, "{kind} 수집 실패 — {ip}", kind, ip); return (TelemetryReport?)null; }
        })).ConfigureAwait(false);
        // Null entries are dropped, so the list can be shorter than the address list, or empty.
        // The surviving reports keep the order of the addresses.
        return results.Where(r => r is not null).Select(r => r!).ToList();
    }

    /// <summary>설치된 모든 프린터의 IP(중복 제거).</summary>
    private async Task<IReadOnlyList<string>> ListTargetIpsAsync(CancellationToken ct)
    {
        var all = await _discovery.ListAsync(ct).ConfigureAwait(false);
        // Blank addresses are removed before parsing. Duplicates compare case-insensitively, so
        // two entries with the same address produce one query.
        return all.Select(p => p.Ip).Where(ip => !string.IsNullOrWhiteSpace(ip))
                  .Where(IsPollableIp).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>SNMP로 조회할 IP인지 — 루프백(127.0.0.0/8, ::1)·와일드카드(0.0.0.0, ::)는 건너뜀.</summary>
    private static bool IsPollableIp(string ip)
    {
        if (!IPAddress.TryParse(ip, out var addr)) return false;
        if (IPAddress.IsLoopback(addr)) return false;
        if (addr.Equals(IPAddress.Any) || addr.Equals(IPAddress.IPv6Any)) return false;
        return true;
    }
}
