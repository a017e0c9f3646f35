/*
 * Asks the backend which driver matches a device model and downloads that driver's ZIP into a
 * per-user cache. GetInfoAsync builds the query and unwraps the StdEnvelope content.
 * DownloadOrCacheAsync takes a DriverCandidate and names its cache file after the last segment of
 * the download URL. It reuses that file when the hash matches; otherwise it resolves the link,
 * streams to ".part", verifies SHA-256 and moves the file into place. The remaining classes are
 * the JSON shapes of the info response.
 */
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using PriraRix.Common;
using PriraRix.Common.Http;

namespace PriraRix.Client.DesktopApp.Services;

/// <summary>
/// AIO-BE Public API 연동 — GET /api/public/drivers/info 응답의 downloadUrl 에서 최신 드라이버를 직접 받는다.
/// </summary>
public class DriverApiService
{
    /// <summary>
    /// Carries the backend BaseAddress, so the relative path built in GetInfoAsync resolves against
    /// it.
    /// </summary>
    private readonly HttpClient _http;

    public string CacheDir { get; }

    public DriverApiService()
    {
        // 공통 백엔드 주소를 사용한다.
        var backend = AioBackendDefaults.Resolve();
        _http = CylarelUserAgent.Apply(new HttpClient
        {
            BaseAddress = new Uri(backend),
            Timeout = TimeSpan.FromMinutes(10) // 드라이버 ZIP 이 클 수 있어 넉넉하게
        });
        // SpecialFolderOption.Create makes the base folder if it is missing, and the next line
        // creates the drivers subfolder, so downloads can write here straight away.
        CacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "PriraRix", "drivers");
        Directory.CreateDirectory(CacheDir);
    }

    /// <summary>모델명 → AIO-BE 드라이버 정보(모델 매칭 결과). 공개 API.</summary>
    public async Task<DriverInfoResponse?> GetInfoAsync(
        string modelName, string osType, string architecture, string? osVersion = null,
        CancellationToken ct = default)
    {
        // Every value is escaped, so a model name containing spaces or "&" cannot break the query
        // string.
        var url =
            $"/api/public/drivers/info?modelName={Uri.EscapeDataString(modelName)}&osType={Uri.EscapeDataString(osType)}&architecture={Uri.EscapeDataString(architecture)}";
        if (!string.IsNullOrWhiteSpace(osVersion))
            url += $"&osVersion={Uri.EscapeDataString(osVersion)}";

        using var resp = await _http.GetAsync(url, ct);
        // A non-success status throws HttpRequestException rather than returning null.
        resp.EnsureSuccessStatusCode();
        var wrapper = await resp.Content.ReadFromJsonAsync<StdEnvelope<DriverInfoResponse>>(ct);
        // Null when the body is JSON null or has no content field.
        return wrapper?.Content;
    }

    /// <summary>
    /// 드라이버 파일을 받는다.
    /// 1) 같은 링크 코드의 캐시가 있고 해시가 맞으면 재사용.
    /// 2) 없으면 downloadUrl 을 해석해 실제 주소에서 받은 뒤 SHA-256 을 검증하고 캐시로 옮긴다.
    /// </summary>
    public async Task<string> DownloadOrCacheAsync(
        DriverCandidate candidate,
        Action<double>? progress = null,
        CancellationToken ct = default)
    {
        // Candidates whose URLs share a last segment share one cache file. When the segment is
        // unusable, a new GUID is used on every call, so that download never hits the cache.
        var linkCode = ExtractLinkCode(candidate.DownloadUrl);
        var cached = Path.Combine(CacheDir, linkCode + ".zip");

        if (File.Exists(cached))
        {
            // Without an expected hash, any existing file is reused as is; with one, the hex
            // comparison ignores case.
            var ok = string.IsNullOrEmpty(candidate.FileHashSha256)
                || string.Equals(await ComputeSha256HexAsync(cached, ct).ConfigureAwait(false), candidate.FileHashSha256, StringComparison.OrdinalIgnoreCase);
            if (ok)
            {
                progress?.Invoke(1.0);
                return cached; // 캐시 적중(검증 성공)
            }
            File.Delete(cached); // 해시 불일치(손상·변조) → 재다운로드
        }

        // The ".part" file sits beside the cache entry, so the final move is a rename in one
        // directory.
        var tmp = cached + ".part";
        try
        {
            var resolved = await PublicDownloadResolver.ResolveAsync(_http, candidate.DownloadUrl, ct).ConfigureAwait(false);
            using var resp = await _http.GetAsync(resolved.DownloadUrl!, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            // FileSizeBytes가 없으면 HTTP Content-Length를 사용.
            var total = candidate.FileSizeBytes ?? resp.Content.Headers.ContentLength ?? -1;
            // Both streams are disposed before hashing and moving, so the file handle is closed by
            // then.
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(tmp))
            {
                var buffer = new byte[81920];
                long copied = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    copied += read;
                    // Clamping keeps progress within 0..1 when the body exceeds the declared size,
                    // e.g. 50 MB received against 40 MB declared reports 1.0.
                    if (total > 0) progress?.Invoke(Math.Clamp((double)copied / total, 0, 1));
                }
            }

            // A missing hash skips verification, so the file is cached unchecked.
            if (!string.IsNullOrEmpty(candidate.FileHashSha256))
            {
                var actual = await ComputeSha256HexAsync(tmp, ct).ConfigureAwait(false);
                if (!string.Equals(actual, candidate.FileHashSha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tmp);
                    throw new IOException(
                        $"드라이버 파일 무결성 검증 실패 (SHA-256). expected={candidate.FileHashSha256}, got={actual}");
                }
            }

            // overwrite lets the move succeed even when a file already exists at the cache path.
            File.Move(tmp, cached, overwrite: true);
            progress?.Invoke(1.0);
            return cached;
        }
        catch
        {
            // Also runs on cancellation; the original exception is rethrown unchanged after
            // cleanup.
            if (File.Exists(tmp))
                File.Delete(tmp); // 실패 시 불완전 파일 정리(공급망 오설치 방지)
            throw;
        }
    }

    // URL 의 마지막 경로 조각(쿼리 제외)을 캐시 파일명으로 쓴다. 없거나 파일명으로 쓸 수 없으면 임의 GUID.
    private static string ExtractLinkCode(string downloadUrl)
    {
        // Example: ".../d/abc123?x=1" gives "abc123"; an empty URL or one ending in "/" gives a
        // GUID.
        var slash = downloadUrl.LastIndexOf('/');
        if (slash < 0 || slash >= downloadUrl.Length - 1)
            return Guid.NewGuid().ToString("N");

        var tail = downloadUrl[(slash + 1)..];
        var q = tail.IndexOf('?');
        var code = q > 0 ? tail[..q] : tail;
        if (!IsPlainFileName(code))
            return Guid.NewGuid().ToString("N");
        return code;
    }

    /// <summary>
    /// Separators and ':' are checked explicitly because Path.GetInvalidFileNameChars differs by
    /// platform; on Unix it does not list '\\' or ':'.
    /// </summary>
    private static bool IsPlainFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..")
            return false;
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return false;
        return name.IndexOf('\\') < 0 && name.IndexOf('/') < 0 && name.IndexOf(':') < 0;
    }

    private static async Task<string> ComputeSha256HexAsync(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(fs, ct).ConfigureAwait(false);
        // Lowercase hex; callers compare it case-insensitively anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

/// <summary>
/// Content payload of the info endpoint; MatchedModel and Driver are nullable, so callers must
/// handle either being absent.
/// </summary>
public class DriverInfoResponse
{
    [JsonPropertyName("requestedModelName")]
    public string RequestedModelName { get; set; }

    [JsonPropertyName("matchedModel")]
    public MatchedModel? MatchedModel { get; set; }

    [JsonPropertyName("driver")]
    public DriverCandidate? Driver { get; set; }
}

public class MatchedModel
{
    [JsonPropertyName("modelId")]
    public int? ModelId { get; set; }

    [JsonPropertyName("modelName")]
    public string? ModelName { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("manufacturer")]
    public string? Manufacturer { get; set; }
}

/// <summary>
/// String properties default to "" when the JSON omits them; an empty DownloadUrl makes
/// ExtractLinkCode fall back to a GUID cache name.
/// </summary>
public class DriverCandidate
{
    [JsonPropertyName("driverInfoId")]
    public string DriverInfoId { get; set; } = "";

    [JsonPropertyName("driverName")]
    public string DriverName { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    /// <summary>
    /// 파일 크기(bytes). 진행률 계산에 사용하며, 없으면 HTTP Content-Length 를 쓴다.
    /// </summary>
    [JsonPropertyName("fileSizeBytes")]
    public long? FileSizeBytes { get; set; }

    /// <summary>
    /// 파일의 SHA-256 (hex).
    /// null 이면 서버가 해시를 제공하지 않는 레거시 경로 — 설치 시 검증 생략.
    /// </summary>
    [JsonPropertyName("fileHashSha256")]
    public string? FileHashSha256 { get; set; }

    [JsonPropertyName("osType")]
    public string OsType { get; set; } = "";

    [JsonPropertyName("architecture")]
    public string Architecture { get; set; } = "";

    [JsonPropertyName("fileOriginalName")]
    public string FileOriginalName { get; set; } = "";

    /// <summary>
    /// 다운로드 메타 URL. 마지막 경로 조각이 로컬 캐시 파일명으로 쓰인다.
    /// </summary>
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";
}
