using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PriraRix.Common.Http;

/// <summary>
/// Builds the HTTP User-Agent the PriraRix desktop client sends to
/// the admin server: "PriraRix/{version} ({os}; {arch})".
/// </summary>
public static class CylarelUserAgent
{
    private static string Build()
    {
        var asm = Assembly.GetEntryAssembly() ?? typeof(CylarelUserAgent).Assembly;
        var version = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                                ?.InformationalVersion
            ?? asm.GetName().Version?.ToString()
            ?? "0.0.0";

        // Drop build metadata after '+' and keep the token free of spaces.
        int plus = version.IndexOf('+');
        if (plus >= 0) version = version[..plus];
        version = version.Replace(' ', '_');

        string os = OperatingSystem.IsWindows() ? "WINDOWS"
                  : OperatingSystem.IsMacOS() ? "MACOS"
                  : "LINUX";
        string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "arm64"
            : "x64";

        return $"PriraRix/{version} ({os}; {arch})";
    }

    /// <summary>The User-Agent value built for this process.</summary>
    public static string Value { get; } = Build();

    /// <summary>
    /// Applies the Cylarel User-Agent to <paramref name="http" />, leaving any
    /// explicit UA the caller already set alone. Call once after constructing
    /// a long-lived HttpClient.
    /// </summary>
    public static HttpClient Apply(HttpClient http)
    {
        if (http.DefaultRequestHeaders.UserAgent.Count > 0) return http;
        try { http.DefaultRequestHeaders.UserAgent.ParseAdd(Value); }
        catch { http.DefaultRequestHeaders.UserAgent.ParseAdd("PriraRix"); }
        return http;
    }
}
