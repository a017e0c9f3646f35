using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace PriraRix.Common;

/// <summary>Where a public download really is, with its size and SHA-256 when the backend gives them.</summary>
public sealed record ResolvedDownload(string? DownloadUrl, long? FileSizeBytes, string? FileHashSha256);

/// <summary>
/// Backend download links (driver zips, guide images, installers) point at a download meta endpoint that answers
/// <c>{status, code, content: {downloadUrl, fileSizeBytes, fileHashSha256}}</c>. A link that serves the file
/// itself resolves to itself. Relative links resolve against the HttpClient's BaseAddress; the result is absolute.
/// </summary>
public static class PublicDownloadResolver
{
    /// <summary>
    /// <paramref name="url"/> as an absolute http(s) URL: kept when it already is one, else joined to
    /// <paramref name="baseUrl"/> the way HttpClient joins a BaseAddress. (A "/path" is not taken as absolute,
    /// as Uri would on Unix, where it is a file path.)
    /// </summary>
    public static string EnsureAbsoluteHttpUrl(string baseUrl, string url)
    {
        if (IsAbsoluteHttp(url)) return url;
        if (!IsAbsoluteHttp(baseUrl))
            throw new ArgumentException("Base URL must be an absolute http(s) URL: " + baseUrl, nameof(baseUrl));
        return new Uri(new Uri(baseUrl), url).ToString();
    }

    public static async Task<ResolvedDownload> ResolveAsync(HttpClient http, string url, CancellationToken ct = default)
    {
        var absolute = IsAbsoluteHttp(url)
            ? url
            : EnsureAbsoluteHttpUrl(http.BaseAddress?.ToString()
                  ?? throw new InvalidOperationException("Relative download URL without a BaseAddress: " + url), url);

        using var resp = await http.GetAsync(absolute, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        if (resp.Content.Headers.ContentType?.MediaType is not ("application/json" or "text/json"))
            return new ResolvedDownload(absolute, resp.Content.Headers.ContentLength, null);

        var env = await resp.Content.ReadFromJsonAsync<Envelope>(ct).ConfigureAwait(false);
        var meta = env?.Content ?? throw new InvalidOperationException("Download meta without content: " + absolute);
        var direct = string.IsNullOrWhiteSpace(meta.DownloadUrl) ? null : EnsureAbsoluteHttpUrl(absolute, meta.DownloadUrl);
        return new ResolvedDownload(direct, meta.FileSizeBytes, meta.FileHashSha256);
    }

    private static bool IsAbsoluteHttp(string url) =>
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    private sealed class Envelope
    {
        [JsonPropertyName("content")] public Meta? Content { get; set; }
    }

    private sealed class Meta
    {
        [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("fileSizeBytes")] public long? FileSizeBytes { get; set; }
        [JsonPropertyName("fileHashSha256")] public string? FileHashSha256 { get; set; }
    }
}
