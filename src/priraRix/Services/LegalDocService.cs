/*
 * Fetches a legal document's plain text from the backend through one HttpClient built in the
 * constructor, with the resolved base address, an eight-second timeout and the user agent from
 * CylarelUserAgent.Apply.
 */
using System.Net.Http;
using System.Threading.Tasks;
using PriraRix.Common;
using PriraRix.Common.Http;

namespace PriraRix.Client.DesktopApp.Services;

/// <summary>
/// 법적 문서(약관·동의) 조회 — 환경범위 baseUrl + apply(http) UA 고정
/// </summary>
public class LegalDocService
{
    private readonly HttpClient _http;

    public LegalDocService()
    {
        var baseUrl = AioBackendDefaults.Resolve();
        _http = new HttpClient
        {
            BaseAddress = new System.Uri(baseUrl),
            Timeout = System.TimeSpan.FromSeconds(8)
        };
        _http = CylarelUserAgent.Apply(_http);
    }

    public async Task<string?> GetMarkdownAsync(string docType)
    {
        using var resp = await _http.GetAsync($"/api/legal/{docType}");
        // Any non-success status, including not found, throws here rather than returning null.
        resp.EnsureSuccessStatusCode();
        // 백엔드가 평문 반환
        return await resp.Content.ReadAsStringAsync();
    }
}
