using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PriraRix.Client.Agent.Telemetry;

/// <summary>
/// 클라이언트 에이전트의 주기 보고 공통 바탕. 시작 지터 후 첫 보고를 즉시 실행하고, 이후에는 종류별
/// 주기·오프셋 슬롯에 맞춰 보고한다. 주기와 오프셋은 매 루프마다 현재 스케줄에서 다시 읽는다.
///
/// 주기 대기는 최대 5분 청크로 끊고, 청크마다 다음 슬롯을 다시 계산한다. 슬롯이 2분 넘게 지났으면
/// (잠자기 복귀 등) 그 슬롯은 보내지 않고 다음 슬롯을 기다린다.
/// </summary>
public abstract class PeriodicCollectorService : BackgroundService
{
    private static readonly TimeSpan StartupJitterMax = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan MaxWait         = TimeSpan.FromMinutes(5);
    // 슬롯이 2분 넘게 지났으면 그 슬롯은 보내지 않고 다음 슬롯으로 넘어간다
    private static readonly TimeSpan LateTolerance   = TimeSpan.FromMinutes(2);

    protected abstract string Label { get; }
    protected abstract (TimeSpan, TimeSpan) Slot(TelemetrySchedule s);
    protected abstract Task<IReadOnlyList<TelemetryReport>> CollectAsync(CancellationToken ct);

    protected PrinterTelemetryCollector Collector { get; }
    protected TelemetryApiClient Api { get; }
    protected TelemetryScheduleProvider Schedule { get; }
    protected ILogger Logger { get; }

    protected PeriodicCollectorService(PrinterTelemetryCollector collector, TelemetryApiClient api,
        TelemetryScheduleProvider schedule, ILoggerFactory loggerFactory)
    {
        Collector = collector;
        Api = api;
        Schedule = schedule;
        Logger = loggerFactory.CreateLogger(GetType());
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // 주기 기준을 대기가 끝난 시각이 아니라 슬롯 시각에 고정한다. 잠자기 동안 지나간 슬롯은
        // 복귀 후 따라잡지 않는다(resumeAt).
        if (!await DelayAsync(
                TimeSpan.FromSeconds(Random.Shared.Next((int)StartupJitterMax.TotalSeconds + 1)),
                stoppingToken).ConfigureAwait(false))
            return;

        await RunOnceAsync(stoppingToken).ConfigureAwait(false);

        var lastRun = DateTimeOffset.UtcNow;
        var resumeAt = DateTimeOffset.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            var (period, slotOffset) = Slot(Schedule.Current);
            // 다음 슬롯은 직전 보고로부터 주기의 절반이 지난 뒤여야 한다
            var afterLast = lastRun + period / 2;
            if (resumeAt > afterLast) afterLast = resumeAt;
            var dueAt = CollectorSlots.NextAtOrAfter(afterLast, period, slotOffset);
            var now = DateTimeOffset.UtcNow;

            if (now < dueAt)
            {
                var wait = dueAt - now;
                if (!await DelayAsync(wait < MaxWait ? wait : MaxWait, stoppingToken).ConfigureAwait(false))
                    return;
                continue;
            }

            if (now - dueAt > LateTolerance)
                resumeAt = now;        // 잠자기 복귀 등 방금 지난 슬롯들은 따라잡지 않고 다음 슬롯으로 건너간다
            else
            {
                await RunOnceAsync(stoppingToken).ConfigureAwait(false);
                lastRun = DateTimeOffset.UtcNow;   // 실제 보낸 시각을 다음 슬롯 기준이 아니라 최소 간격 기준에만 쓴다
            }
        }
    }

    private async Task RunOnceAsync(CancellationToken stoppingToken)
    {
        try
        {
            var reports = await CollectAsync(stoppingToken).ConfigureAwait(false);
            if (reports.Count > 0) LocalNetworkSignal.Verified = true;
            LocalNetworkSignal.Record?.Invoke(LocalNetworkSignal.Verified ? "verified" : "requested");
            foreach (var r in reports) await Api.SendAsync(r, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception ex) { Logger.LogWarning(ex, "{Label} 보고 실패", Label); }
    }

    /// <summary>취소되면 false — 호출부가 루프를 바로 종료하도록.</summary>
    private static async Task<bool> DelayAsync(TimeSpan d, CancellationToken ct)
    {
        try
        {
            await Task.Delay(d, ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) { return false; }
    }
}
