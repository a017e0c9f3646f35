/*
 * Runs a background loop that, after a short startup delay, reports a check-in every 30 minutes
 * and at most every six hours asks for a newer agent version. The check-in uses the entry assembly
 * and the configured agent id. The update result is stored in AgentRuntimeStatus, and the change
 * event is raised so the tray can react. A tray notice is shown only for a new version or a
 * mandatory one. Each call logs its own exceptions at debug level, so a failed network call never
 * ends the loop.
 */
using System.Reflection;
using PriraRix.Client.Agent.Ui;
using PriraRix.Common.Agent;
using PriraRix.Common.Update;

namespace PriraRix.Client.Agent;

/// <summary>
/// 배포된 에이전트의 자동 업데이트.
///  - 시작 후 + 6시간마다 서버에 있는 새 버전을 확인해 트레이에 알림([강제]는 문구 변경).
///  - 30분마다 체크인 — 트레이를 안 연 PC도 설치 현황(버전)이 서버에 보고됨.
/// </summary>
public sealed class AgentUpdateService : BackgroundService
{
    private static readonly TimeSpan CheckinInterval = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(20);

    private readonly ILogger<AgentUpdateService> _logger;
    private readonly AgentTelemetrySettings _telemetry;
    /// <summary>
    /// Starts at MinValue so the first loop pass always runs an update check.
    /// </summary>
    private DateTimeOffset _nextUpdateCheckAtUtc = DateTimeOffset.MinValue;

    public AgentUpdateService(ILogger<AgentUpdateService> logger, AgentTelemetrySettings telemetry)
    {
        _logger = logger;
        _telemetry = telemetry;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during the startup delay exits before any check-in is sent.
        try { await Task.Delay(FirstDelay, stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            await CheckinOnceAsync(stoppingToken).ConfigureAwait(false);
            // The update check only runs on a 30-minute tick, so it happens on the first tick at
            // or after the deadline.
            if (DateTimeOffset.UtcNow >= _nextUpdateCheckAtUtc)
            {
                await CheckOnceAsync(stoppingToken).ConfigureAwait(false);
                // The deadline is set after the check finishes, so slow or failed checks still
                // wait a full six hours.
                _nextUpdateCheckAtUtc = DateTimeOffset.UtcNow + UpdateCheckInterval;
            }
            try { await Task.Delay(CheckinInterval, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task CheckinOnceAsync(CancellationToken ct)
    {
        try
        {
            await CheckinReporter.ReportAsync(_telemetry.AgentId, Assembly.GetEntryAssembly(), null, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "설치 현황 체크인 실패");
        }
    }

    private async Task CheckOnceAsync(CancellationToken ct)
    {
        try
        {
            var result = await UpdateChecker.CheckAsync(Assembly.GetEntryAssembly(), null, ct).ConfigureAwait(false);
            // The previous result is captured before it is overwritten, so the version comparison
            // below can use it.
            var previous = AgentRuntimeStatus.AvailableUpdate;
            AgentRuntimeStatus.AvailableUpdate = result;
            // Raised even when the result is null, so the tray can clear a stale update notice.
            AgentRuntimeStatus.UpdateStateChanged?.Invoke();
            if (result is null) return;

            // 같은 버전이 또 보이면 알리지 않음(6h 주기의 도배 방지) — 새 버전이 나오면 다시 알림
            if (previous?.LatestVersion != result.LatestVersion || result.Mandatory)
                AgentNotifier.Show(result.Mandatory ? "필수 업데이트가 있습니다" : "업데이트가 있습니다",
                    result.Mandatory
                        ? "v" + result.LatestVersion + " 로 즉시 업데이트해 주세요. 메뉴막대에서 진행할 수 있습니다."
                        : "새 버전 v" + result.LatestVersion + " 가 있습니다. 메뉴막대 아이콘에서 업데이트하세요.");
            // Logged on every check that finds an update, even when the notice was suppressed.
            _logger.LogInformation("업데이트 발견 — v{ver} (mandatory={mand})", result.LatestVersion, result.Mandatory);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "업데이트 확인 실패");
        }
    }
}
