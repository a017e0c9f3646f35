using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PriraRix.Mfp.Core.Models;

namespace PriraRix.Mfp.Core.Vendors.Lexmark;

/// <summary>
/// Lexmark 임베디드 웹 서버 클라이언트. 호스트당 하나. MfpClient 와 같은 HTTP 스택
/// (같은 UA, 자동 리다이렉트 없음, verifySsl 이 아니면 모든 인증서 허용, 쿠키 유지).
/// </summary>
public sealed class LexmarkClient : IDisposable
{
    private readonly Uri _baseUri;
    private readonly HttpClient _http;

    public string Host => _baseUri.Host;
    public Uri BaseUri => _baseUri;
    public string Scheme { get; }

    public LexmarkClient(
        string host,
        string scheme = "http",
        TimeSpan? timeout = null,
        string userAgent = MfpClient.DefaultUserAgent,
        bool verifySsl = false)
    {
        Scheme = scheme;
        _baseUri = new Uri($"{scheme}://{host}");
        _http = MfpClient.CreateHttp(_baseUri, timeout, userAgent, verifySsl);
    }

    /// <summary>
    /// 세션 시작: <c>GET /</c> 로 세션 쿠키를 받고, Scan Center 설정 앱
    /// (<c>?action=main</c>)이 JSON 으로 답하는지 확인한다.
    /// </summary>
    public async Task BootstrapAsync(CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage probe = await _http.GetAsync("/", ct);
            if (!probe.IsSuccessStatusCode)
                throw new MfpException($"HTTP {(int)probe.StatusCode} GET /");
        }
        catch (HttpRequestException ex)
        {
            throw new MfpException("network error GET /: " + ex.Message, ex);
        }
        await GetJsonAsync(LexmarkAbbrService.MainPath, ct);
    }

    /// <summary><c>GET /auth/v1/info</c> — 현재 로그인 사용자와 장비 정보.</summary>
    public async Task<AuthInfo> WhoamiAsync(CancellationToken ct = default)
    {
        JsonNode info = await GetJsonAsync("/auth/v1/info", ct);
        string S(string key) => info[key]?.ToString() ?? "";
        return new AuthInfo(S("userName"), S("loginMode"), S("productName"), S("serialNumber"),
            string.Equals(S("scanEnabled"), "true", StringComparison.OrdinalIgnoreCase),
            S("clientIp"), S("hostIp"));
    }

    /// <summary>POST form-encoded fields; 응답 본문을 그대로 돌려준다.</summary>
    public async Task<byte[]> PostFormAsync(string path, IDictionary<string, string> fields, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new FormUrlEncodedContent(fields),
        };
        req.Headers.Referrer = new Uri(_baseUri, LexmarkAbbrService.MainPath);
        return await SendAsync(req, ct);
    }

    /// <summary>POST a JSON body, return parsed JSON.</summary>
    public async Task<JsonNode> PostJsonAsync(string path, JsonNode payload, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.Referrer = new Uri(_baseUri, LexmarkAbbrService.MainPath);
        return ParseJson(path, await SendAsync(req, ct));
    }

    /// <summary>GET a path, return parsed JSON.</summary>
    public async Task<JsonNode> GetJsonAsync(string path, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        return ParseJson(path, await SendAsync(req, ct));
    }

    private async Task<byte[]> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        req.Headers.Accept.ParseAdd("application/json");
        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new MfpException($"HTTP {(int)resp.StatusCode} {req.Method} {req.RequestUri}");
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    private static JsonNode ParseJson(string path, byte[] body)
    {
        string raw = Encoding.UTF8.GetString(body);
        try
        {
            return JsonNode.Parse(raw) ?? throw new MfpException("non-JSON response from " + path);
        }
        catch (JsonException ex)
        {
            if (raw.TrimStart().StartsWith('<'))
                throw new MfpException(MfpClient.HtmlInsteadOfJson + " from " + path, ex);
            throw new MfpException("non-JSON response from " + path + ": " + raw[..Math.Min(raw.Length, 200)], ex);
        }
    }

    public void Dispose() => _http.Dispose();
}
