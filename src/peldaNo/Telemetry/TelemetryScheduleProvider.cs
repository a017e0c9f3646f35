/*
 * Holds the telemetry collection schedule (status and counter intervals, plus their start offsets)
 * that collectors read through Current, and keeps it updated from the backend as a hosted
 * background loop. The constructor seeds the schedule from settings, clamped to fixed ranges, with
 * random offsets. Each loop pass calls RefreshAsync, which fetches, validates and clamps the
 * server values, then swaps in a new record. It then waits for the server-given refresh interval,
 * or for RetryAfterFailure when the fetch failed. Any failure keeps the previous schedule.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PriraRix.Common.Agent;
using PriraRix.Common.Http;

namespace PriraRix.Client.Agent.Telemetry;

/// <summary>
/// 수집 주기의 현재 값. 수집기는 매 틱 이 값을 읽어 다음 대기 시간을 정한다.
/// 서버가 닿지 않는 동안에는 직전 값을 유지하며, 처음부터 닿지 않았다면 기본값으로 시작한다.
/// </summary>
public sealed record TelemetrySchedule(
    TimeSpan Status,
    TimeSpan Counter,
    TimeSpan StatusOffset,
    TimeSpan CounterOffset,
    bool FromServer);

/// <summary>
/// 관리자가 정한 수집 주기를 서버에서 받아 수집기에 전달한다.
/// 받아온 값이 아니라 "현재 유효한 값"만 제공하므로, 수집기는 주기 범위를 알 필요가 없다.
/// </summary>
public sealed class TelemetryScheduleProvider : BackgroundService
{
    private const string SchedulePath = "api/public/telemetry/schedule";

    private static readonly TimeSpan MinStatus = TimeSpan.FromMinutes(1);

    private static readonly TimeSpan MaxStatus = TimeSpan.FromHours(1);
    private static readonly TimeSpan MinCounter = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MaxCounter = TimeSpan.FromHours(24);
    private static readonly TimeSpan MinRefresh = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan MaxRefresh = TimeSpan.FromHours(24);

    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(10);

    private readonly HttpClient _http;
    private readonly string _agentId;
    private readonly ILogger _logger;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The whole record is replaced at once rather than edited, so a reader of Current sees either
    /// the old schedule or the new one, never a mix of both.
    /// </summary>
    private volatile TelemetrySchedule _current;
    /// <summary>
    /// Stays at one hour until a response carries a positive RefreshSeconds, and is only written by
    /// RefreshAsync.
    /// </summary>
    private TimeSpan _refresh = TimeSpan.FromHours(1);

    public TelemetryScheduleProvider(AgentTelemetrySettings settings, ILogger<TelemetryScheduleProvider> logger)
    {
        _agentId = settings.AgentId;
        _logger = logger;
        _http = CylarelUserAgent.Apply(new HttpClient
        {
            BaseAddress = new Uri(settings.BackendBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15),
        });

        // 기본값은 설정에서 가져오므로, 서버가 닿지 않는 채 기동해도 수집이 멈추지 않는다.
        var status = Clamp(TimeSpan.FromSeconds(settings.StatusIntervalSeconds), MinStatus, MaxStatus);
        var counter = Clamp(TimeSpan.FromSeconds(settings.CounterIntervalSeconds), MinCounter, MaxCounter);
        // Each offset is a random whole number of seconds in [0, period). For example, a 300 s
        // status period gives 0 to 299 s. Clamping first keeps the Next bound at 60 or more.
        _current = new TelemetrySchedule(
            status,
            counter,
            TimeSpan.FromSeconds(Random.Shared.Next((int)status.TotalSeconds)),
            TimeSpan.FromSeconds(Random.Shared.Next((int)counter.TotalSeconds)),
            FromServer: false);
    }

    public TelemetrySchedule Current => _current;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            bool ok = await RefreshAsync(stoppingToken).ConfigureAwait(false);
            try
            {
                // A successful fetch waits for the server's clamped refresh interval, and a failed
                // one retries after 10 minutes.
                await Task.Delay(ok ? _refresh : RetryAfterFailure, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Stopping during the wait ends the loop quietly. Stopping during RefreshAsync
                // rethrows instead and ends ExecuteAsync.
                break;
            }
        }
    }

    public async Task<bool> RefreshAsync(CancellationToken ct)
    {
        try
        {
            // A null agent id is sent as an empty query value rather than being omitted.
            var path = SchedulePath + "?agentId=" + Uri.EscapeDataString(_agentId ?? string.Empty);
            var envelope = await _http.GetFromJsonAsync<Envelope>(path, Json, ct).ConfigureAwait(false);
            var content = envelope?.Content;
            // A missing body or a non-positive interval rejects the whole response, so nothing is
            // partially applied.
            if (content is null || content.StatusIntervalSeconds <= 0 || content.CounterIntervalSeconds <= 0)
            {
                return false;
            }

            var next = FromServer(content);
            // The previous record is captured before the swap so the log check below can compare
            // the two.
            var prev = _current;
            _current = next;
            // A zero or absent RefreshSeconds leaves the last refresh interval in place.
            if (content.RefreshSeconds > 0)
            {
                _refresh = Clamp(TimeSpan.FromSeconds(content.RefreshSeconds), MinRefresh, MaxRefresh);
            }

            // 서버 값을 처음 받았거나 주기가 바뀐 경우에만 남긴다.
            if (!prev.FromServer || prev.Status != next.Status || prev.Counter != next.Counter)
            {
                _logger.LogInformation("수집 주기 — 상태 {status}, 카운터 {counter} (서버)", next.Status, next.Counter);
            }

            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's token propagates. An HttpClient timeout also
            // raises OperationCanceledException, but it falls to the general catch and returns
            // false.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "수집 주기 조회 실패 — 이전 값 유지");
            return false;
        }
    }

    /// <summary>
    /// 범위를 벗어난 주기는 여기서 붙잡아 두고, 오프셋은 새 주기 안으로만 둔다.
    /// </summary>
    internal static TelemetrySchedule FromServer(ScheduleDto c)
    {
        var status = Clamp(TimeSpan.FromSeconds(c.StatusIntervalSeconds), MinStatus, MaxStatus);
        var counter = Clamp(TimeSpan.FromSeconds(c.CounterIntervalSeconds), MinCounter, MaxCounter);
        return new TelemetrySchedule(
            status,
            counter,
            Offset(c.StatusOffsetSeconds, status),
            Offset(c.CounterOffsetSeconds, counter),
            FromServer: true);
    }

    private static TimeSpan Offset(long seconds, TimeSpan period)
    {
        var periodSeconds = (long)period.TotalSeconds;
        // This wraps any offset, including a negative one, into [0, period). For example, -30 with
        // a period of 300 gives -30, then 270, then 270 s. The clamped period is at least 60 s, so
        // the modulus is never zero.
        return TimeSpan.FromSeconds(((seconds % periodSeconds) + periodSeconds) % periodSeconds);
    }

    /// <summary>
    /// For example, a 30 s status interval becomes the 1 minute minimum, and 2 hours becomes the 1
    /// hour maximum.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan v, TimeSpan min, TimeSpan max) =>
        v < min ? min : v > max ? max : v;

    public override void Dispose()
    {
        // The provider owns the HttpClient it created, so it disposes it here.
        _http.Dispose();
        base.Dispose();
    }

    private sealed class Envelope
    {
        [JsonPropertyName("content")]
        public ScheduleDto? Content { get; set; }
    }

    internal sealed class ScheduleDto
    {
        /// <summary>
        /// The Web serializer defaults match these names case-insensitively and read camelCase
        /// keys.
        /// </summary>
        public int StatusIntervalSeconds { get; set; }
        public int CounterIntervalSeconds { get; set; }
        public long StatusOffsetSeconds { get; set; }
        public long CounterOffsetSeconds { get; set; }
        public int RefreshSeconds { get; set; }
    }
}
