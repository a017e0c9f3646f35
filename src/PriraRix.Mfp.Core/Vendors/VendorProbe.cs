using System.Net;
using System.Net.Http.Headers;

namespace PriraRix.Mfp.Core.Vendors;

/// <summary>
/// 대상 호스트의 장비 벤더를 판정한다.
///   · KM: <c>GET /wcd/common.xml</c> 본문에 <c>&lt;MFP&gt;</c> 또는 "Konica".
///   · LX: <c>GET /</c>의 Server 헤더 또는 본문 마커.
///   · Cylarel: <c>GET /</c> 또는 <c>GET /eng/main_frame.html</c> 본문 마커.
/// 판정 우선순위: KM common.xml 마커 → LX Server 헤더 → LX 본문 마커 → Cylarel 본문 마커 → 미확인.
///
/// 포트 전략:
///   · 호출자가 스킴을 지정(<c>scheme</c> 또는 <c>host</c>에 URL 스킴 포함)하면
///     그 스킴만 시도한다.
///   · 스킴이 없으면 <b>HTTP → HTTPS</b> 순으로 폴백한다.
///
/// 반환값 <see cref="ProbeResult"/>로 어느 스킴에서 결정됐는지, 또는 어느 스킴에서도
/// 반응조차 없었는지를 알 수 있다. When <c>AnyResponse == false</c>,
/// 호출자는 네트워크 단절로 간주해야 하며 MFP vs 중립(neutral) 판정과는 성격이 다르다.
/// </summary>
public static class VendorProbe
{
    /// <summary>기본 UA.</summary>
    public const string DefaultUserAgent = MfpClient.DefaultUserAgent;

    /// <summary>스킴이 포함된 host 문자열을 파싱한다 — <c>http://10.1.1.1</c> → <c>("10.1.1.1", "http")</c>.</summary>
    public static (string Host, string Scheme) SplitHost(string host)
    {
        var trimmed = host.Trim();
        foreach (var candidate in new[] { "https://", "http://" })
            if (trimmed.StartsWith(candidate, StringComparison.OrdinalIgnoreCase))
                return (trimmed[candidate.Length..].TrimEnd('/'),
                        candidate[..^3]);
        return (trimmed.TrimEnd('/'), "");
    }

    /// <summary>
    /// Vendor-only convenience wrapper — use <see cref="DetectDetailedAsync"/> when you
    /// also need to distinguish MFP-negative from no-response.
    /// </summary>
    public static async Task<(Vendor Vendor, string Scheme)> DetectAsync(
        string host, string scheme = "",
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var r = await DetectDetailedAsync(host, scheme, timeout, ct);
        return (r.Vendor, r.Scheme);
    }

    /// <summary>
    /// Detect which vendor is serving at <paramref name="host"/>, returning rich diagnostics:
    ///   <list type="bullet">
    ///     <item><c>Vendor != Unknown</c> → MFP identified; <see cref="ProbeResult.Scheme"/> is the working scheme.</item>
    ///     <item><c>Vendor == Unknown &amp;&amp; AnyResponse == true</c> → host alive but not recognised as MFP.
    ///       This is a genuine domain negative.</item>
    ///     <item><c>Vendor == Unknown &amp;&amp; AnyResponse == false</c> → link severed
    ///       (timeouts / refused on every candidate). This is NOT an MFP answer.</item>
    ///   </list>
    /// </summary>
    /// <param name="host">Host or URL, e.g. <c>http://10.1.1.1</c> or <c>10.1.1.1</c></param>
    /// <param name="scheme">
    ///   <c>"http"</c> 또는 <c>"https"</c> — 단일 스킴을 강제한다.
    ///   비워 두면 http → https 순 폴백.
    ///   URL에 스킴이 포함된 경우 이 인자보다 우선한다.
    /// </param>
    /// <param name="timeout">요청당 시간 제한. 기본 5초.</param>
    /// <param name="ct">호출자 취소 토큰.</param>
    public static async Task<ProbeResult> DetectDetailedAsync(
        string host, string scheme = "",
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var (stripped, inScheme) = SplitHost(host);
        var schemes = !string.IsNullOrEmpty(inScheme)  ? new[] { inScheme }
                    : !string.IsNullOrEmpty(scheme)   ? new[] { scheme }
                    :                                    new[] { "http", "https" };

        var last    = schemes[0];
        var trace   = new ProbeTrace();
        foreach (var s in schemes)
        {
            last = s;
            var v = await ProbeOneAsync(stripped, s, timeout, trace, ct);
            if (v != Vendor.Unknown)
                return new ProbeResult(v, s, true, null);
        }
        return new ProbeResult(Vendor.Unknown, last, trace.Responded, trace.LastError);
    }

    /// <summary>Result of <see cref="DetectDetailedAsync"/>.</summary>
    public sealed record ProbeResult(
        Vendor     Vendor,
        string     Scheme,
        bool       AnyResponse,   // true → host responded to at least one GET
        Exception? LastError);    // last HttpRequestException / TaskCanceled (for diagnostics)

    private sealed class ProbeTrace
    {
        public bool     Responded;
        public Exception? LastError;
    }

    private static async Task<Vendor> ProbeOneAsync(
        string host, string scheme,
        TimeSpan? timeout, ProbeTrace trace, CancellationToken ct)
    {
        var baseUri = new Uri($"{scheme}://{host}");
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies        = false,
        };
        // MFP는 자체 서명 인증서 사용이 기본이다.
        if (scheme == "https") MfpSslContext.Apply(handler, false);

        using var http = new HttpClient(handler)
        {
            BaseAddress = baseUri,
            Timeout     = timeout ?? TimeSpan.FromSeconds(5),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(DefaultUserAgent);

        // 1) KM — common.xml 이 식별자.
        try
        {
            using var r = await http.GetAsync("/wcd/common.xml", ct);
            trace.Responded = true;
            if (r.StatusCode == HttpStatusCode.OK)
            {
                var body = await r.Content.ReadAsStringAsync(ct);
                if (body.Contains("<MFP>", StringComparison.Ordinal) ||
                    body.Contains("Konica", StringComparison.OrdinalIgnoreCase))
                    return Vendor.KonicaMinolta;
            }
        }
        catch (HttpRequestException ex) { trace.LastError = ex; /* 다음 단계로 진행 */ }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested) { trace.LastError = ex; }

        // 2) LX — Server 헤더 또는 루트 본문의 마커, 이어서 Cylarel 본문 마커.
        try
        {
            using var r = await http.GetAsync("/", ct);
            trace.Responded = true;
            var serverOk = r.Headers.Server.Any(h =>
            {
                var name = h.Product?.Name;
                return name != null && (
                    name.Contains("Lexmark",       StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Knopflerfish",  StringComparison.OrdinalIgnoreCase));
            });
            if (serverOk) return Vendor.Lexmark;

            if (r.IsSuccessStatusCode)
            {
                var body = await r.Content.ReadAsStringAsync(ct);
                if (body.Contains("Lexmark", StringComparison.OrdinalIgnoreCase) ||
                    body.Contains("Embedded Web Server", StringComparison.OrdinalIgnoreCase) ||
                    body.Contains("ews-app", StringComparison.OrdinalIgnoreCase))
                    return Vendor.Lexmark;
                if (LooksLikeCylarel(body))
                    return Vendor.Cylarel;
            }
        }
        catch (HttpRequestException ex) { trace.LastError = ex; }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested) { trace.LastError = ex; }

        // 3) 마지막 시도 — eng 메인 프레임에서 식별 키워드를 탐지한다.
        try
        {
            using var r = await http.GetAsync("/eng/main_frame.html", ct);
            trace.Responded = true;
            if (r.IsSuccessStatusCode)
            {
                var body = await r.Content.ReadAsStringAsync(ct);
                if (LooksLikeCylarel(body)) return Vendor.Cylarel;
            }
        }
        catch (HttpRequestException ex) { trace.LastError = ex; }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested) { trace.LastError = ex; }

        return Vendor.Unknown;
    }

    private static bool LooksLikeCylarel(string body)
        => body.Contains("Web Image Monitor", StringComparison.OrdinalIgnoreCase) ||
           body.Contains("Cylarel Web Monitor", StringComparison.OrdinalIgnoreCase) ||
           body.Contains("웹 이미지 모니터",   StringComparison.Ordinal);
}
