using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using PriraRix.Mfp.Core.Models;

namespace PriraRix.Mfp.Core;

/// <summary>
/// Konica Minolta ajax client. One instance per MFP host. Holds the session
/// cookie and a permissive HTTP stack (8s default timeout, no auto-redirect).
/// </summary>
public sealed class MfpClient : IDisposable
{
    public const string DefaultUserAgent =
        "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/537.36";

    public const string HtmlInsteadOfJson = "HTML page instead of JSON";

    private readonly CookieContainer _cookies = new();
    private readonly Uri _baseUri;
    private readonly HttpClient _http;

    public string Host => _baseUri.Host;
    public Uri BaseUri => _baseUri;
    public CookieContainer Cookies => _cookies;
    public string Scheme { get; }

    public MfpClient(
        string host,
        string scheme = "http",
        TimeSpan? timeout = null,
        string userAgent = DefaultUserAgent,
        bool verifySsl = false)
    {
        Scheme = scheme;
        _baseUri = new Uri($"{scheme}://{host}");

        var handler = new HttpClientHandler
        {
            CookieContainer = _cookies,
            UseCookies = true,
            AllowAutoRedirect = false,
        };
        if (scheme == "https")
        {
            MfpSslContext.Apply(handler, verifySsl);
        }
        _http = new HttpClient(handler)
        {
            BaseAddress = _baseUri,
            Timeout = timeout ?? TimeSpan.FromSeconds(8),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        _http.DefaultRequestHeaders.AcceptLanguage.ParseAdd("ko,en-US;q=0.7,en;q=0.3");
    }

    /// <summary>
    /// The same HTTP stack for the other vendors' clients (Lexmark, Cylarel): own cookies, no automatic
    /// redirects, any certificate unless <paramref name="verifySsl"/>, this UA and Accept-Language.
    /// </summary>
    internal static HttpClient CreateHttp(Uri baseUri, TimeSpan? timeout, string userAgent, bool verifySsl)
    {
        var handler = new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            UseCookies = true,
            AllowAutoRedirect = false,
        };
        if (baseUri.Scheme == "https")
        {
            MfpSslContext.Apply(handler, verifySsl);
        }
        var http = new HttpClient(handler)
        {
            BaseAddress = baseUri,
            Timeout = timeout ?? TimeSpan.FromSeconds(8),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        http.DefaultRequestHeaders.AcceptLanguage.ParseAdd("ko,en-US;q=0.7,en;q=0.3");
        return http;
    }

    /// <summary>
    /// Establish an MFP session. After <c>/wcd/index.html</c> returns we check
    /// for the <c>ID</c> cookie; if it's missing, we fire a Public login
    /// (<c>POST /wcd/ulogin.cgi</c> with func=PSL_LP0_TOP, Mode=User,
    /// publicuser=true) with PswcForm/AuthType/TrackType read live from top.xml.
    /// </summary>
    public async Task<string> BootstrapAsync(CancellationToken ct = default)
    {
        // An HTTP 500 or a network error on /wcd/index.html is retried with
        // backoff. Other HTTP failures surface immediately; after 4 attempts
        // (~3.4s) the last error is thrown.
        int[] delaysMs = [0, 400, 1000, 2000];
        MfpException? lastError = null;
        foreach (int wait in delaysMs)
        {
            if (wait > 0) await Task.Delay(wait, ct);
            try
            {
                using HttpResponseMessage probe = await _http.GetAsync("/wcd/index.html", ct);
                if (probe.StatusCode == HttpStatusCode.InternalServerError)
                {
                    lastError = new MfpException("HTTP 500 GET /wcd/index.html");
                    continue;
                }
                if (!probe.IsSuccessStatusCode)
                {
                    // Other HTTP errors are not retried: stop and let the
                    // caller see the cause.
                    throw new MfpException($"HTTP {(int)probe.StatusCode} GET /wcd/index.html");
                }
                lastError = null;
                break;
            }
            catch (HttpRequestException ex)
            {
                lastError = new MfpException("network error GET /wcd/index.html: " + ex.Message, ex);
                // fall through to next iteration
            }
        }
        if (lastError is not null) throw lastError;

        // Read ID cookie. Empty after bootstrap = login required.
        string? idCookie = _cookies.GetAllCookies()
            .FirstOrDefault(c => c.Name == "ID")?.Value;

        if (string.IsNullOrEmpty(idCookie))
        {
            await PublicLoginAsync(ct);
            // re-read; if still empty, the device rejected automatic access
            idCookie = _cookies.GetAllCookies()
                .FirstOrDefault(c => c.Name == "ID")?.Value;
            if (string.IsNullOrEmpty(idCookie))
                throw new MfpException(
                    "복합기에는 연결됐지만 접속이 허용되지 않았습니다. 복합기 관리자 설정에서 웹 접속(Web Connection)과 공유 사용자 접근 허용을 확인해 주세요.")
                {
                    IsAppAccessDenied = true,
                };
        }
        SetCookie("vm", "Html");
        SetCookie("selno", "Auto");
        SetCookie("uatype", "NN");
        SetCookie("pf", "PC");
        return idCookie!;
    }

    /// <summary>
    /// Anonymous Public-user login. AuthType / TrackType / PswcForm are pulled
    /// from <c>/wcd/top.xml</c>; defaults are used when it can't be read.
    /// </summary>
    private async Task PublicLoginAsync(CancellationToken ct)
    {
        // Read tracking config from top.xml so the form shape matches the
        // device's settings.
        string authType = "";
        string trackType = "None";
        string pswcForm = "HtmlFlash";
        try
        {
            byte[] topBytes = await RequestAsync("/wcd/top.xml", "/wcd/index.html", ct);
            var topDoc = XDocument.Parse(Encoding.UTF8.GetString(topBytes));
            XElement? root = topDoc.Root;
            if (root is not null)
            {
                authType = Xp(root, "Service/Setting/AuthSetting/AuthMode/AuthType") ?? "";
                trackType = Xp(root, "Service/Setting/AuthSetting/TrackMode/TrackType") ?? "None";
                pswcForm = Xp(root, "Service/Setting/PswcForm") ?? "HtmlFlash";
            }
        }
        catch (MfpException) { /* fall through with defaults */ }
        catch (System.Xml.XmlException) { /* fall through with defaults */ }

        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["func"] = "PSL_LP0_TOP",
            ["AuthType"] = authType,
            ["TrackType"] = trackType,
            ["PswcForm"] = pswcForm,
            ["Mode"] = "User",
            ["publicuser"] = "true",
            ["username"] = "",
            ["password"] = "",
        });

        using var req = new HttpRequestMessage(HttpMethod.Post, "/wcd/ulogin.cgi")
        {
            Content = form,
        };
        req.Headers.Referrer = new Uri(_baseUri, "/wcd/top.xml");

        try
        {
            using HttpResponseMessage resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
                throw new MfpException($"HTTP {(int)resp.StatusCode} POST /wcd/ulogin.cgi (Public login)");
            // Drain the response body even though it isn't parsed.
            await resp.Content.ReadAsByteArrayAsync(ct);
        }
        catch (HttpRequestException ex)
        {
            throw new MfpException("network error during Public login: " + ex.Message, ex);
        }
    }

    private void SetCookie(string name, string value)
    {
        _cookies.Add(_baseUri, new Cookie(name, value, "/", _baseUri.Host));
    }

    /// <summary>
    /// GET a path, optionally with a Referer relative to the device root.
    /// </summary>
    public async Task<byte[]> RequestAsync(string path, string? referer = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        if (referer is not null) req.Headers.Referrer = new Uri(_baseUri, referer);

        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new MfpException($"HTTP {(int)resp.StatusCode} GET {path}");
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// POST form-encoded fields.
    /// </summary>
    public async Task<byte[]> PostFormAsync(
        string path,
        IDictionary<string, string> fields,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new FormUrlEncodedContent(fields),
        };
        req.Headers.Referrer = new Uri(_baseUri, "/wcd/spa_main.html");

        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new MfpException($"HTTP {(int)resp.StatusCode} POST {path}");
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// POST a JSON envelope, return parsed JSON. Throws MfpException if the
    /// response is HTML or not JSON, or carries a Nack inside the KM
    /// <c>MFP.Result</c> wrapper.
    /// </summary>
    public async Task<JsonNode> PostJsonAsync(
        string path,
        JsonNode payload,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.Referrer = new Uri(_baseUri, "/wcd/spa_main.html");

        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new MfpException($"HTTP {(int)resp.StatusCode} POST {path}");

        string raw = await resp.Content.ReadAsStringAsync(ct);
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(raw);
        }
        catch (JsonException ex)
        {
            // Distinguish HTML refusal page from raw garbage
            if (raw.TrimStart().StartsWith('<'))
                throw new MfpException(HtmlInsteadOfJson + " from " + path, ex);
            throw new MfpException("non-JSON response from " + path + ": " + raw[..Math.Min(raw.Length, 200)], ex);
        }

        if (root is null)
            throw new MfpException("non-JSON response from " + path + ": " + raw[..Math.Min(raw.Length, 200)]);

        JsonNode? result = root["MFP"]?["Result"];
        if (result?["ResultInfo"]?.ToString() == "Nack")
        {
            string errDetails = $"{result["ErrorDetails"]} {result["ErrorDescription"]}".Trim();
            // An authentication-related Nack is surfaced as app-access-denied.
            // "OutOfTiming" Nacks are excluded and reported as a plain rejection.
            if (errDetails.Contains("Auth", StringComparison.OrdinalIgnoreCase)
                && !errDetails.Contains("OutOfTiming", StringComparison.OrdinalIgnoreCase))
            {
                throw new MfpException(
                    "복합기가 주소록 요청을 거부했습니다(인증 오류). 공유 사용자의 주소록 편집 권한을 확인해 주세요. (상세: " + errDetails + ")")
                {
                    IsAppAccessDenied = true,
                };
            }
            throw new MfpException("MFP rejected " + path + ": " + errDetails);
        }

        return root;
    }

    /// <summary>
    /// Read AuthUserName / LoginMode / ScanFunctionEnable / SerialNumber / Product
    /// from a single GET to /wcd/common.xml.
    /// </summary>
    public async Task<AuthInfo> WhoamiAsync(CancellationToken ct = default)
    {
        byte[] body = await RequestAsync("/wcd/common.xml", "/wcd/index.html", ct);
        var doc = XDocument.Parse(Encoding.UTF8.GetString(body));
        XElement root = doc.Root ?? throw new MfpException("empty common.xml");

        // Detect error wrapper: <Function>err</Function> under the root
        if (string.Equals(root.Element("Function")?.Value, "err", StringComparison.Ordinal))
        {
            string? msg = root.Element("Message")?.Element("Item")?.Value;
            throw new MfpException($"MFP error from /wcd/common.xml: {msg}");
        }

        return new AuthInfo(
            Xp(root, "AuthUserName") ?? "",
            Xp(root, "LoginMode") ?? "",
            Xp(root, "System/ProductName") ?? "",
            Xp(root, "System/SerialNumber") ?? "",
            string.Equals(Xp(root, "ScanFunctionEnable"), "true", StringComparison.OrdinalIgnoreCase),
            Xp(root, "ReqClientAddr") ?? "",
            Xp(root, "ReqHostIpAddr") ?? "");
    }

    private static string? Xp(XElement root, string path)
    {
        XElement? node = root;
        foreach (string seg in path.Split('/'))
        {
            node = node?.Element(seg);
            if (node is null) return null;
        }
        return node?.Value?.Trim();
    }

    public void Dispose() => _http.Dispose();
}
