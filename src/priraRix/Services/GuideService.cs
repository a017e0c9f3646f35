using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using PriraRix.Common;
using PriraRix.Common.Http;

namespace PriraRix.Client.DesktopApp.Services;

/// <summary>
/// CLIENT WEB 가이드 서비스 (사용 설명서 / 진단 가이드)
/// </summary>
public class GuideService
{
    private readonly HttpClient _http;

    public GuideService()
    {
        var baseUrl = AioBackendDefaults.Resolve();
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(8)
        };
        _http = CylarelUserAgent.Apply(_http);
    }

    /// <summary>
    /// 매칭 카스케이드 호출.
    /// 모델/SNMP 초기 진단/NPS 도움말 등 호출처에서 인자 전달.
    /// </summary>
    public async Task<GuideDetail?> ResolveAsync(
        string topic,
        string? manufacturer = null,
        string? modelName = null)
    {
        var path = "/api/public/guides/resolve"
                   + "?topic=" + Uri.EscapeDataString(topic);
        if (!string.IsNullOrWhiteSpace(manufacturer))
            path += "&manufacturer=" + Uri.EscapeDataString(manufacturer);
        if (!string.IsNullOrWhiteSpace(modelName))
            path += "&modelName=" + Uri.EscapeDataString(modelName);

        using var resp = await _http.GetAsync(path);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        var dto = await resp.Content.ReadFromJsonAsync<StdEnvelope<GuideDetail>>();
        return dto?.Content;
    }

    public string AbsoluteUrl(string path) => new Uri(_http.BaseAddress!, path).ToString();

    /// <summary>
    /// 가이드 단계 그림 등 네이티브 Avalonia Image 용 — 응답 bytes 를 그대로 Bitmap 으로 디코드해 돌려준다.
    /// 동일 url 캐시 + 동시 중복 호출 차단(inflight Task) 으로 빠른 갱신에 대응.
    /// null 반환 = 실패 (caller 는 빈 상태 또는 명시 fallback 유지).
    /// </summary>
    private readonly ConcurrentDictionary<string, Bitmap> _bitmapCache = new();
    private readonly ConcurrentDictionary<string, Task<Bitmap?>> _inflight = new();

    public async Task<Bitmap?> GetBitmapAsync(string absoluteUrl)
    {
        if (string.IsNullOrWhiteSpace(absoluteUrl)) return null;
        if (_bitmapCache.TryGetValue(absoluteUrl, out var cached)) return cached;

        // 같은 url 동시 호출은 한 번의 fetch 로 묶음 (가이드 단계를 빠르게 넘길 때
        // 백엔드 부하 + 디코드 경합 방지).
        var task = _inflight.GetOrAdd(absoluteUrl, FetchAsync);
        try
        {
            var bitmap = await task.ConfigureAwait(false);
            if (bitmap is not null) _bitmapCache[absoluteUrl] = bitmap;
            return bitmap;
        }
        finally
        {
            _inflight.TryRemove(absoluteUrl, out _);
        }
    }

    private async Task<Bitmap?> FetchAsync(string url)
    {
        try
        {
            var resolved = await PublicDownloadResolver.ResolveAsync(_http, url).ConfigureAwait(false);
            var bytes = await _http.GetByteArrayAsync(resolved.DownloadUrl).ConfigureAwait(false);
            using var stream = new System.IO.MemoryStream(bytes);
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>표준 응답 envelope</summary>
public class StdEnvelope<T>
{
    [JsonPropertyName("status")] public int Status { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("content")] public T? Content { get; set; }
}

/// <summary>가이드 상세 (step 포함)</summary>
public class GuideDetail
{
    [JsonPropertyName("guideInfoId")] public int GuideInfoId { get; set; }
    [JsonPropertyName("topic")] public string? Topic { get; set; }
    [JsonPropertyName("scopeKind")] public string? ScopeKind { get; set; }
    [JsonPropertyName("scopeValue")] public string? ScopeValue { get; set; }
    [JsonPropertyName("titleKo")] public string? TitleKo { get; set; }
    [JsonPropertyName("summaryKo")] public string? SummaryKo { get; set; }
    [JsonPropertyName("steps")] public List<GuideStepDto> Steps { get; set; } = new();
}

public class GuideStepDto
{
    [JsonPropertyName("stepOrder")] public int StepOrder { get; set; }
    [JsonPropertyName("titleKo")] public string? TitleKo { get; set; }
    [JsonPropertyName("descriptionKo")] public string? DescriptionKo { get; set; }
    [JsonPropertyName("mediaType")] public string? MediaType { get; set; }
    [JsonPropertyName("mediaUrl")] public string? MediaUrl { get; set; }
    [JsonPropertyName("youtubeUrl")] public string? YoutubeUrl { get; set; }
}
