using System.Net.Http.Json;
using System.Text.Json;
using PriraRix.Snmp.Models;

namespace PriraRix.Snmp.OidMapping;

/// <summary>
/// Fetches <see cref="OidMap"/> from the central OID-map service,
/// so supplies work for any model class and dimension without a per-model code change.
///
/// Two cache layers:
///   1. In-memory  — process-lifetime, keyed by model name.
///   2. Disk        — optional, keyed by model name, TTL-bounded. Lets the app
///      keep working offline when the service is unreachable and survive
/// restarts without re-fetching the same map. Pass <c>null</c> to disable.
/// </summary>
public sealed class OidMapClient : IDisposable
{
    public const string DefaultBaseUrl = "https://mobile-dev.vendor.example:20001";

    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly string? _cacheDir;
    private readonly TimeSpan _persistentTtl;
    private readonly Dictionary<string, OidMap> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    /// <summary>
    /// Build a client pointed at the OID-map service.
    /// </summary>
    /// <param name="baseUrl">Defaults to <see cref="DefaultBaseUrl"/>.</param>
    /// <param name="timeout">HTTP request timeout. Default 10s.</param>
    /// <param name="cacheDirectory">
    /// Optional directory for persistent disk cache. Each model map is saved as
    /// <c>{model}.json</c> under this directory. <c>null</c> disables disk
    /// caching (memory cache only). The directory is created on first write.
    /// </param>
    /// <param name="persistentCacheTtl">
    /// Maximum age for a disk-cached entry before it is considered stale.
    /// Default 7 days. Irrelevant when <paramref name="cacheDirectory"/> is <c>null</c>.
    /// </param>
    public OidMapClient(
        string baseUrl = DefaultBaseUrl,
        TimeSpan? timeout = null,
        string? cacheDirectory = null,
        TimeSpan? persistentCacheTtl = null)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout     = timeout ?? TimeSpan.FromSeconds(10),
        };
        ApplyUserAgent(_http);
        _ownsHttp      = true;
        _cacheDir      = cacheDirectory;
        _persistentTtl = persistentCacheTtl ?? TimeSpan.FromDays(7);
    }

    /// <summary>
    /// Identifies the client as "PriraRix/&lt;version&gt; (&lt;platform&gt;)", with the
    /// platform tag WINDOWS, MACOS or otherwise LINUX. Never overrides a User-Agent
    /// that is already set.
    /// </summary>
    private static void ApplyUserAgent(HttpClient http)
    {
        if (http.DefaultRequestHeaders.UserAgent.Count > 0)
            return;
        try
        {
            var version = (System.Reflection.Assembly.GetEntryAssembly()
                           ?? typeof(OidMapClient).Assembly)
                          .GetName().Version?.ToString() ?? "0.0.0";
            version            = version.Replace(' ', '_');
            var platform       = OperatingSystem.IsWindows() ? "WINDOWS"
                               : OperatingSystem.IsMacOS()   ? "MACOS"
                                                             : "LINUX";
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"PriraRix/{version} ({platform})");
        }
        catch
        {
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PriraRix");
        }
    }

    /// <summary>For tests / DI: supply your own HttpClient (e.g. MockHttpMessageHandler).</summary>
    public OidMapClient(HttpClient http)
    {
        _http      = http;
        _ownsHttp  = false;
    }

    /// <summary>
    /// Returns the OID map for the given model. Tries, in order:
    /// memory → disk (if not stale) → fetch from service → stale disk fallback.
    /// </summary>
    public async Task<OidMap> GetAsync(string modelName, bool forceRefresh = false, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(modelName))
            throw new ArgumentException("modelName is required", nameof(modelName));

        if (!forceRefresh)
        {
            lock (_gate) { if (_cache.TryGetValue(modelName, out var hit)) return hit; }

            if (TryReadDisk(modelName, out var disk, out var diskAt) &&
                DateTimeOffset.UtcNow - diskAt < _persistentTtl)
            {
                lock (_gate) { _cache[modelName] = disk!; }
                return disk!;
            }
        }

        var clean = modelName.Trim().TrimEnd('\0');
        var path  = "api/oid/maps?modelName=" + Uri.EscapeDataString(clean);

        // An unreachable or timed-out service or a non-success response falls back
        // to the disk copy even if stale: for OID resolution a structurally-correct
        // stale map beats a hard failure.
        ApiEnvelope<OidMap>? env;
        try
        {
            env = await _http.GetFromJsonAsync<ApiEnvelope<OidMap>>(path, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException ||
                                   ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            if (TryReadDisk(modelName, out var stale, out _))
            {
                lock (_gate) { _cache[modelName] = stale!; }
                return stale!;
            }
            throw new OidMapException(
                $"OID-map service unreachable ({_http.BaseAddress}{path}): {ex.Message}", ex);
        }
        catch (JsonException ex)
        {
            throw new OidMapException(
                $"OID-map service returned malformed JSON for '{clean}': {ex.Message}", ex);
        }

        if (env is null)
            throw new OidMapException($"OID-map service returned no body for '{clean}'");
        if (env.Status != 200 || env.Content is null)
            throw new OidMapException(
                $"OID-map service rejected lookup for '{clean}': status={env.Status} code={env.Code} {env.Message}");

        lock (_gate) { _cache[modelName] = env.Content; }
        TryWriteDisk(modelName, env.Content);
        return env.Content;
    }

    // --- Persistent (disk) cache ---

    private string? DiskPath(string modelName)
    {
        if (_cacheDir is null) return null;
        // Replace every non-alphanumeric char so a hostile value can't escape
        // the cache directory.
        var safe = new string(modelName.Trim().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        if (safe.Length == 0) safe = "_";
        if (safe.Length > 120) safe = safe[..120];
        return Path.Combine(_cacheDir, safe + ".json");
    }

    private bool TryReadDisk(string modelName, out OidMap? map, out DateTimeOffset fetchedAt)
    {
        map = null;
        fetchedAt = default;
        var path = DiskPath(modelName);
        if (path is null || !File.Exists(path)) return false;
        try
        {
            var json = File.ReadAllText(path);
            var entry = JsonSerializer.Deserialize<DiskEntry>(json, DiskJson);
            if (entry?.Map is null) return false;
            map = entry.Map;
            fetchedAt = entry.FetchedAt;
            return true;
        }
        catch { return false; } // corrupt/unreadable cache entry → treat as miss
    }

    private void TryWriteDisk(string modelName, OidMap map)
    {
        var path = DiskPath(modelName);
        if (path is null) return;
        try
        {
            Directory.CreateDirectory(_cacheDir!);
            var json = JsonSerializer.Serialize(
                new DiskEntry(DateTimeOffset.UtcNow, map),
                DiskJson);
            File.WriteAllText(path, json);
        }
        catch { /* persistent cache is best-effort */ }
    }

    private static readonly JsonSerializerOptions DiskJson =
        new(JsonSerializerDefaults.Web);

    private sealed record DiskEntry(DateTimeOffset FetchedAt, OidMap Map);

    /// <summary>Drop a specific model from the in-memory cache.</summary>
    public void Invalidate(string modelName)
    {
        lock (_gate) { _cache.Remove(modelName); }
    }

    /// <summary>Drop everything from the in-memory cache.</summary>
    public void InvalidateAll()
    {
        lock (_gate) { _cache.Clear(); }
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}

public sealed class OidMapException : Exception
{
    public OidMapException(string message) : base(message) { }
    public OidMapException(string message, Exception inner) : base(message, inner) { }
}
