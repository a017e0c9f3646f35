/*
 * Brings a local per-manufacturer cache of default driver ZIPs up to date with the list the
 * backend publishes for the current OS. SyncAsync fetches the list and keeps the rows whose cached
 * file is missing or fails its SHA-256 check. Each of those goes through DownloadWithRetryAsync,
 * which resolves the real link, streams it into a ".tmp" file via DownloadOnceAsync, verifies the
 * hash and then moves the file into place. A failure is tolerated while a usable cached file
 * remains; otherwise DriverSyncFatalException is thrown once the loop finishes. One static
 * HttpClient and one set of JSON options are shared by all calls.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriraRix.Common;
using PriraRix.Common.Http;

namespace PriraRix.Client.DesktopApp.Services;

/// <summary>GET /api/public/default-drivers?osType= 후 제조사별 ZIP을 로컬 캐시로 받는다.</summary>
public sealed class DefaultDriverSyncService
{
    /// <summary>
    /// Total attempts, including the first; with 4, the waits after attempts 1 to 3 are 1s, 2s and
    /// 4s, and the loop breaks after the fourth failure without waiting.
    /// </summary>
    private const int MaxAttempts = 4;

    public async Task SyncAsync(Action<string>? onProgress = null, CancellationToken ct = default)
    {
        // Holds manufacturers that ended with neither a fresh download nor an older cached file;
        // it is checked only after the outer try, so a failed list fetch never adds to it.
        var fatalMissing = new List<string>();
        try
        {
            var baseUrl = AioBackendDefaults.Resolve().TrimEnd('/');
            // Any platform other than Windows is reported to the server as MACOS.
            var os = OperatingSystem.IsWindows() ? "WINDOWS" : "MACOS";
            var metaUrl = $"{baseUrl}/api/public/default-drivers?osType={os}";
            var json = await Http.GetStringAsync(metaUrl, ct).ConfigureAwait(false);
            var env = JsonSerializer.Deserialize<Envelope<List<PublicDefaultDriver>>>(json, Web);
            // A null envelope or null content becomes an empty list, so nothing is downloaded and
            // nothing fatal is raised.
            var list = env?.Content ?? [];
            Directory.CreateDirectory(DefaultDriverPaths.CacheDir);

            // Rows without a manufacturer or URL are dropped entirely. HashMatches returns false
            // for a blank Sha256, so a row without a hash is downloaded again on every sync even
            // when its file exists.
            var pendingDownload = list.Where(row =>
                !string.IsNullOrWhiteSpace(row.Manufacturer)
                && !string.IsNullOrWhiteSpace(row.DownloadUrl)
                && (!File.Exists(DefaultDriverPaths.ForManufacturer(row.Manufacturer!))
                    || !HashMatches(DefaultDriverPaths.ForManufacturer(row.Manufacturer!), row.Sha256))).ToList();

            var needDownloadCount = pendingDownload.Count;
            var downloadIdx = 0;
            foreach (var row in pendingDownload)
            {
                downloadIdx++;
                var target = DefaultDriverPaths.ForManufacturer(row.Manufacturer!);
                // The counter appears only when there is more than one download, e.g. "(2/3)".
                var prefix = needDownloadCount > 1
                    ? $"기본 드라이버 받는 중 ({downloadIdx}/{needDownloadCount})"
                    : "기본 드라이버 받는 중";
                try
                {
                    var zipUrl = PublicDownloadResolver.EnsureAbsoluteHttpUrl(baseUrl, row.DownloadUrl);
                    // A missing SizeBytes is passed as 0, which lets the resolver's size or the
                    // Content-Length header supply the total instead.
                    await DownloadWithRetryAsync(zipUrl, target, row.SizeBytes ?? 0, row.Sha256, prefix, onProgress, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only the caller's cancellation escapes; an OperationCanceledException from
                    // another source falls into the generic catch and is treated as a download
                    // failure.
                    throw;
                }
                catch (Exception)
                {
                    // 이미 받아 둔 파일이 있으면 그대로 쓰고, 없을 때만 치명 실패로 집계.
                    if (!File.Exists(target))
                        fatalMissing.Add(row.Manufacturer!);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation also escapes from the list fetch, skipping the cache-presence check
            // below.
            throw;
        }
        catch
        {
            // 목록 조회 실패는 이번 동기화를 건너뜀 — 받아 둔 드라이버가 하나도 없으면 치명 실패.
            if (!Directory.Exists(DefaultDriverPaths.CacheDir) || !Directory.EnumerateFiles(DefaultDriverPaths.CacheDir, "*.zip").Any())
                throw new DriverSyncFatalException("기본 드라이버 목록을 받지 못했습니다.\n인터넷 연결을 확인한 뒤 다시 시도해 주세요.");
        }

        // Reached only after the list was processed; the failed manufacturers are joined with ", "
        // into one message.
        if (fatalMissing.Count > 0)
            throw new DriverSyncFatalException(
                "기본 드라이버를 받지 못했습니다 (" + string.Join(", ", fatalMissing) + ").\n인터넷 연결을 확인한 뒤 다시 시도해 주세요.");
    }

    /// <summary>
    /// Shared by the list request, every link resolution and every download.
    /// </summary>
    private static readonly HttpClient Http = CylarelUserAgent.Apply(new HttpClient { Timeout = TimeSpan.FromMinutes(5) });
    /// <summary>
    /// Web defaults match JSON names case-insensitively, which covers the camelCase properties
    /// below.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>연결 끊김·정체에 대비해 재시도. 받는 중에는 조각 파일(*.tmp)에 쓰고, 검증이 끝나면 정식 경로로 옮긴다.</summary>
    private async Task DownloadWithRetryAsync(
        string metaUrl, string target, long expectedTotal, string? sha256,
        string prefix, Action<string>? onProgress, CancellationToken ct)
    {
        // The temporary file sits next to the target, so the final File.Move is a rename within
        // one directory.
        var tmp = target + ".tmp";
        Exception? last = null;
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                // Only the first attempt shows 0%; later attempts are announced by the retry
                // message.
                if (attempt == 1) onProgress?.Invoke($"{prefix} 0%");
                // Resolution is repeated on every attempt, so each retry uses a freshly resolved
                // address.
                var resolved = await PublicDownloadResolver.ResolveAsync(Http, metaUrl, ct).ConfigureAwait(false);
                var dl = resolved.DownloadUrl
                         ?? throw new InvalidOperationException("다운로드 URL 없음: " + metaUrl);
                // The resolver's size wins over the list's size; a result of 0 lets
                // DownloadOnceAsync fall back to Content-Length.
                var total = resolved.FileSizeBytes ?? expectedTotal;
                // 해석 응답의 해시를 우선하고, 없으면 목록의 해시를 쓴다
                var expectHash = !string.IsNullOrWhiteSpace(resolved.FileHashSha256) ? resolved.FileHashSha256 : sha256;

                // Removes a partial file left by an earlier attempt or an earlier run.
                TryDelete(tmp);
                await DownloadOnceAsync(dl, tmp, total, prefix, onProgress, ct).ConfigureAwait(false);

                // With no expected hash from either source, the download is accepted without
                // verification.
                if (!string.IsNullOrWhiteSpace(expectHash) && !HashMatches(tmp, expectHash))
                {
                    TryDelete(tmp);
                    // The message contains "무결성", which the retry branch below matches to choose
                    // the user-facing reason.
                    throw new IOException("다운로드 무결성 검증 실패(해시 불일치)");
                }

                // 무결성 확인된 뒤에만 정식 캐시로 승격(원자적 교체)
                File.Move(tmp, target, overwrite: true);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Kept so that the final IOException can carry the last failure as its inner
                // exception.
                last = ex;
                // 실패 원인을 진단 로그 파일에 남김
                try
                {
                    var logDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".prirarix", "logs");
                    Directory.CreateDirectory(logDir);
                    var logFile = Path.Combine(logDir, "default-driver-sync.log");
                    File.AppendAllText(
                        logFile,
                        $"[{DateTime.Now:O}] attempt={attempt}/{MaxAttempts} target={target}\n{ex}\n\n");
                }
                catch
                {
                    // 진단 파일 실패가 동기화를 막지 않음
                }
                // No delay after the final attempt; control goes straight to cleanup and the final
                // throw.
                if (attempt >= MaxAttempts) break;
                // 지수 백오프: 1s, 2s, 4s
                var delayMs = 1000 * (int)Math.Pow(2, attempt - 1);
                var reason = ex is IOException io && io.Message.Contains("무결성", StringComparison.Ordinal)
                    ? "파일 검증 실패, 재시도 중"
                    : "연결이 끊겨 재시도 중";
                // The denominator counts retries rather than attempts, so a failed first attempt
                // shows "(1/3)".
                onProgress?.Invoke($"{prefix} — {reason} ({attempt}/{MaxAttempts - 1})…");
                try { await Task.Delay(delayMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            }
        }

        // Reached only when every attempt failed.
        TryDelete(tmp);
        throw new IOException($"드라이버 다운로드 실패(재시도 {MaxAttempts}회 초과)", last);
    }

    /// <summary>
    /// Streams one HTTP body into the temporary file and reports progress after each chunk when a
    /// total is known. A 20-second wait for a single read is turned into a retryable IOException.
    /// </summary>
    private static async Task DownloadOnceAsync(
        string url, string tmp, long expectedTotal, string prefix,
        Action<string>? onProgress, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather than
        // buffered in memory.
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // If expectedTotal is 0 and the response has no Content-Length, total stays 0 and no
        // progress is reported.
        var total = expectedTotal > 0 ? expectedTotal : (resp.Content.Headers.ContentLength ?? 0);

        var sw = Stopwatch.StartNew();
        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
        var buf = new byte[81920];
        long copied = 0;
        long session = 0;
        while (true)
        {
            // A new linked source is created for each read, so the 20-second window restarts after
            // every chunk while the caller's token still applies.
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readCts.CancelAfter(TimeSpan.FromSeconds(20));
            int read;
            try { read = await src.ReadAsync(buf, readCts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter separates the stall timer from caller cancellation; rethrowing as
                // IOException lets the retry loop treat a stall like a dropped connection.
                throw new IOException("다운로드 정체(20초간 데이터 없음) — 재시도");
            }
            // A zero-byte read marks the end of the stream.
            if (read <= 0) break;
            await dst.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);
            copied += read;
            session += read;
            if (total > 0)
                onProgress?.Invoke(DownloadEta.Label(prefix, copied, total, session, sw.Elapsed));
        }

    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed because callers use this only for cleanup before or after an
        // attempt.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* 임시 정리 실패는 무시 */ }
    }

    /// <summary>
    /// Returns false for a blank expected hash and for a missing or unreadable file. Both sides are
    /// lowercased and the expected value is trimmed, so case and surrounding spaces do not matter.
    /// </summary>
    private static bool HashMatches(string file, string? sha256)
    {
        if (string.IsNullOrWhiteSpace(sha256)) return false;
        try
        {
            using var fs = File.OpenRead(file);
            var hex = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            return hex == sha256.Trim().ToLowerInvariant();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>PriraRixApi StdResult&lt;T&gt; JSON.</summary>
    private sealed record Envelope<T>(
        [property: JsonPropertyName("status")] int Status,
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("content")] T? Content);

    /// <summary>
    /// Raised by SyncAsync only when some driver is unusable; its message is Korean text meant for
    /// the user.
    /// </summary>
    public sealed class DriverSyncFatalException : Exception
    {
        public DriverSyncFatalException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// DownloadUrl is declared non-null, but SyncAsync still filters out blank values before using
    /// it.
    /// </summary>
    private sealed record PublicDefaultDriver(
        [property: JsonPropertyName("manufacturer")] string? Manufacturer,
        [property: JsonPropertyName("osType")] string? OsType,
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
        [property: JsonPropertyName("sha256")] string? Sha256,
        [property: JsonPropertyName("sizeBytes")] long? SizeBytes,
        [property: JsonPropertyName("fileOriginalName")] string? FileOriginalName);
}
