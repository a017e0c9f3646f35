using System.Net;
using System.Text.RegularExpressions;
using PriraRix.Mfp.Core.Models;

namespace PriraRix.Mfp.Core.Vendors.Cylarel;

/// <summary>
/// 자사기(Cylarel) Web Monitor 클라이언트. 호스트당 하나. 관리자 비밀번호로 로그인한
/// 세션 쿠키를 들고 CGI 를 호출한다. CGI 응답은 결과 함수 호출이 든 HTML/JS 다
/// (예: <c>login_result(0)</c>, <c>add_user_result(0)</c>; 0 = 성공).
/// </summary>
public sealed class CylarelClient : IDisposable
{
    public const string LoginPath = "/cgi-bin/login.cgi";
    public const string SystemInfoPath = "/cgi-bin/system_info.cgi";
    private const string LoginReferer = "/eng/login.html";

    private readonly Uri _baseUri;
    private readonly HttpClient _http;

    public string Host => _baseUri.Host;
    public Uri BaseUri => _baseUri;
    public string Scheme { get; }

    public CylarelClient(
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
    /// 관리자 로그인. 비밀번호가 없거나 틀리면 <see cref="MfpException.IsAuthFailure"/> 로 던진다
    /// (마법사·에이전트가 이 표시를 보고 비밀번호를 다시 묻는다).
    /// </summary>
    public async Task BootstrapAsync(string? password, CancellationToken ct = default)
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

        if (string.IsNullOrEmpty(password))
            throw new MfpException("자사기 관리자 비밀번호가 필요합니다.") { IsAuthFailure = true };

        string body = await PostCgiAsync(LoginPath, new Dictionary<string, string>
        {
            ["type"] = "login",
            ["tb_user_id"] = "admin",
            ["tb_password"] = password,
        }, LoginReferer, ct);
        int? code = ParseResultCode(body, "login_result");
        if (code is null)
            throw new MfpException("자사기 로그인 응답을 해석할 수 없습니다.");
        if (code.Value != 0)
            throw new MfpException($"자사기 관리자 비밀번호가 올바르지 않습니다 (login_result({code.Value})).") { IsAuthFailure = true };
    }

    /// <summary>로그인 사용자·장비 정보: system_info.cgi 의 <c>print_value('user','mode','product','serial','scan','client','host')</c>.</summary>
    public async Task<AuthInfo> WhoamiAsync(CancellationToken ct = default)
    {
        string body = await PostCgiAsync(SystemInfoPath, new Dictionary<string, string> { ["type"] = "info" },
            "/eng/main_frame.html", ct);
        var m = Regex.Match(body, @"print_value\((.*?)\);", RegexOptions.Singleline);
        if (!m.Success) throw new MfpException("자사기 system_info 응답에 print_value 가 없습니다.");
        var args = Regex.Matches(m.Groups[1].Value, @"'((?:[^'\\]|\\.)*)'")
            .Select(x => Regex.Replace(x.Groups[1].Value, @"\\(.)", "$1")).ToList();
        string Col(int i) => i < args.Count ? args[i] : "";
        return new AuthInfo(Col(0), Col(1), Col(2), Col(3), Col(4) == "1", Col(5), Col(6));
    }

    /// <summary>CGI 폼 POST. 세션이 끊겨 401 이 오면 인증 실패로 던진다.</summary>
    public async Task<string> PostCgiAsync(string path, IDictionary<string, string> fields, string referer,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new FormUrlEncodedContent(fields),
        };
        req.Headers.Referrer = new Uri(_baseUri, referer);

        using HttpResponseMessage resp = await _http.SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new MfpException($"자사기 관리자 세션이 없습니다 (HTTP 401 POST {path}).") { IsAuthFailure = true };
        if (!resp.IsSuccessStatusCode)
            throw new MfpException($"HTTP {(int)resp.StatusCode} POST {path}");
        return await resp.Content.ReadAsStringAsync(ct);
    }

    /// <summary>응답 스크립트의 <c>funcName(N)</c> 에서 N 을 읽는다. 없으면 null.</summary>
    public static int? ParseResultCode(string body, string funcName)
    {
        var m = Regex.Match(body, Regex.Escape(funcName) + @"\(\s*'?(-?\d+)'?\s*\)");
        return m.Success && int.TryParse(m.Groups[1].Value, out int code) ? code : null;
    }

    public void Dispose() => _http.Dispose();
}
