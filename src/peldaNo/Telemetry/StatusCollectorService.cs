using Microsoft.Extensions.Logging;

namespace PriraRix.Client.Agent.Telemetry;

/// <summary>
/// 종류별 보고 서비스 — <c>PeriodicCollectorService</c> 참조. 상태 슬롯만 따르고
/// 토너·카운터는 보내지 않는다.
/// </summary>
public sealed class StatusCollectorService : PeriodicCollectorService
{
    public StatusCollectorService(PrinterTelemetryCollector collector, TelemetryApiClient api,
        TelemetryScheduleProvider schedule, ILoggerFactory loggerFactory)
        : base(collector, api, schedule, loggerFactory) { }

    protected override string Label => "상태";
    /// <summary>
    /// Status has its own period and offset, so its slots can be spread apart from the counter
    /// slots within the same schedule.
    /// </summary>
    protected override (TimeSpan, TimeSpan) Slot(TelemetrySchedule s) => (s.Status, s.StatusOffset);
    protected override Task<IReadOnlyList<TelemetryReport>> CollectAsync(CancellationToken ct)
        => Collector.CollectStatusAsync(ct);
}

/// <summary>
/// 종류별 보고 서비스 — <c>PeriodicCollectorService</c> 참조. 카운터 슬롯만 따르고
/// 상태는 보내지 않는다.
/// </summary>
public sealed class CounterCollectorService : PeriodicCollectorService
{
    public CounterCollectorService(PrinterTelemetryCollector collector, TelemetryApiClient api,
        TelemetryScheduleProvider schedule, ILoggerFactory loggerFactory)
        : base(collector, api, schedule, loggerFactory) { }

    protected override string Label => "카운터";
    /// <summary>
    /// Counter uses its own period and offset from the same schedule, and this service runs
    /// independently of StatusCollectorService.
    /// </summary>
    protected override (TimeSpan, TimeSpan) Slot(TelemetrySchedule s) => (s.Counter, s.CounterOffset);
    protected override Task<IReadOnlyList<TelemetryReport>> CollectAsync(CancellationToken ct)
        => Collector.CollectCounterAsync(ct);   // SNMP 기본정보·토너·카운터만 조회 — 상태는 StatusCollectorService가 보낸다
}
