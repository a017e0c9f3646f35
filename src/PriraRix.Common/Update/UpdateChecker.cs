using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using PriraRix.Common.Http;

namespace PriraRix.Common.Update;

/// <summary>A newer release than the running one, as the backend describes it.</summary>
public sealed class UpdateCheckResult
{
    public UpdateCheckResult(string currentVersion, string latestVersion, bool isMandatory, string? releasePageUrl,
        string? download, long? assetSize, string? releaseNotes, string? assetName)
    {
        CurrentVersion = currentVersion;
        LatestVersion = latestVersion;
        Mandatory = isMandatory;
        ReleasePageUrl = releasePageUrl;
        Download = download;
        AssetSize = assetSize;
        ReleaseNotes = releaseNotes;
        AssetName = assetName;
    }

    public string CurrentVersion { get; }
    public string LatestVersion { get; }
    public bool Mandatory { get; }
    public string? ReleaseNotes { get; }
    internal string? ReleasePageUrl { get; }
    /// <summary>Absolute download (meta) URL of the installer.</summary>
    internal string? Download { get; }
    internal long? AssetSize { get; }
    internal string? AssetName { get; }
}

/// <summary>
/// Asks the backend for the latest release of this program (by assembly name) for this OS / architecture:
/// <c>GET /api/public/updates/latest?app=&amp;osType=&amp;architecture=&amp;currentVersion=</c>,
/// envelope <c>{status, code, content, message}</c>. The backend is <see cref="AioBackendDefaults.Resolve"/>
/// unless a base URL is given.
/// </summary>
public static class UpdateChecker
{
    private const string LatestPath = "/api/public/updates/latest";

    internal static readonly HttpClient Http = CylarelUserAgent.Apply(new HttpClient { Timeout = TimeSpan.FromSeconds(15) });

    /// <summary>Version of the running program (informational version without build metadata).</summary>
    public static string CurrentVersion(Assembly? assembly = null)
    {
        var asm = assembly ?? Assembly.GetEntryAssembly() ?? typeof(UpdateChecker).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plus = info.IndexOf('+');
            return plus >= 0 ? info[..plus] : info;
        }
        var v = asm.GetName().Version;
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
    }

    /// <returns>The newer release, or null when the running version is the latest (or the backend has none).</returns>
    public static async Task<UpdateCheckResult?> CheckAsync(Assembly? assembly = null, string? baseUrl = null, CancellationToken ct = default)
    {
        var asm = assembly ?? Assembly.GetEntryAssembly() ?? typeof(UpdateChecker).Assembly;
        var current = CurrentVersion(asm);
        var root = baseUrl ?? AioBackendDefaults.Resolve();
        var url = PublicDownloadResolver.EnsureAbsoluteHttpUrl(root, LatestPath
            + "?app=" + Uri.EscapeDataString(AppName(asm))
            + "&osType=" + OsType + "&architecture=" + Architecture
            + "&currentVersion=" + Uri.EscapeDataString(current));

        using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null; // no release for this program / OS
        resp.EnsureSuccessStatusCode();
        var latest = (await resp.Content.ReadFromJsonAsync<Envelope>(ct).ConfigureAwait(false))?.Content;
        if (latest is null || string.IsNullOrWhiteSpace(latest.LatestVersion)) return null;
        if (!IsNewer(latest.LatestVersion, current)) return null;

        var download = string.IsNullOrWhiteSpace(latest.DownloadUrl) ? null : PublicDownloadResolver.EnsureAbsoluteHttpUrl(root, latest.DownloadUrl);
        return new UpdateCheckResult(current, latest.LatestVersion, isMandatory: latest.Mandatory,
            releasePageUrl: latest.ReleasePageUrl, download: download, assetSize: latest.AssetSize,
            releaseNotes: latest.ReleaseNotes, assetName: latest.AssetName);
    }

    internal static string AppName(Assembly asm) => asm.GetName().Name ?? "unknown";

    internal static string OsType => OperatingSystem.IsWindows() ? "WINDOWS" : OperatingSystem.IsMacOS() ? "MACOS" : "LINUX";

    internal static string Architecture => RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";

    // "1.2" == "1.2.0" == "1.2.0.0"; pre-release / build suffixes ("-beta", "+abc") are ignored.
    private static bool IsNewer(string latest, string current)
    {
        var l = Parse(latest);
        var c = Parse(current);
        return l is not null && (c is null || l > c);
    }

    private static Version? Parse(string s)
    {
        var cut = s.IndexOfAny(['-', '+', ' ']);
        var core = (cut >= 0 ? s[..cut] : s).Trim().TrimStart('v', 'V');
        if (!core.Contains('.')) core += ".0";
        return Version.TryParse(core, out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
    }

    private sealed class Envelope
    {
        [JsonPropertyName("content")] public Latest? Content { get; set; }
    }

    private sealed class Latest
    {
        [JsonPropertyName("latestVersion")] public string? LatestVersion { get; set; }
        [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
        [JsonPropertyName("releasePageUrl")] public string? ReleasePageUrl { get; set; }
        [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("assetSize")] public long? AssetSize { get; set; }
        [JsonPropertyName("assetName")] public string? AssetName { get; set; }
        [JsonPropertyName("releaseNotes")] public string? ReleaseNotes { get; set; }
    }
}
