using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PriraRix.Common.Http;

namespace PriraRix.Client.Agent.Telemetry;

/// <summary>
/// 웹서버 보고 수신 API 호출 — 보고를 JSON으로 POST한다.
/// 실패는 무시하고 다음 주기에 다시 보낸다.
/// </summary>
public sealed class TelemetryApiClient : IDisposable
{
    private const string ReportPath = "api/public/telemetry/report";

    /// <summary>
    /// Web defaults give camelCase names, so renaming record members changes the JSON field names
    /// the server receives.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public TelemetryApiClient(string baseUrl, ILogger<TelemetryApiClient> logger)
    {
        _http = CylarelUserAgent.Apply(new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        });
    }

    /// <summary>보고 1건 전송 — 성공(2xx) 여부 반환(실패는 무시·다음 주기 재시도).</summary>
    public async Task<bool> SendAsync(TelemetryReport report, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(ReportPath, report, Json, ct).ConfigureAwait(false);
            // Non-2xx returns false instead of throwing. Nothing is retried here.
            return response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }   // 어떤 네트워크 오류든 무시 — 다음 주기에 재시도
    }

    public void Dispose() => _http.Dispose();
}
