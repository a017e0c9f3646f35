using PriraRix.Mfp.Core.Models;
using PriraRix.Mfp.Core.Vendors;
using PriraRix.Mfp.Core.Vendors.Lexmark;
using PriraRix.Mfp.Core.Vendors.Cylarel;

namespace PriraRix.Mfp.Core;

/// <summary>
/// Vendor-agnostic MFP session. Opens with auto-detection via VendorProbe (GET /wcd/common.xml for
/// KM, GET / for Lexmark) and exposes a thin whoami that internally dispatches to whichever vendor
/// client matched. Caller still has direct access to the concrete Km / Lexmark clients for
/// vendor-specific operations if needed.
/// </summary>
public sealed class MfpSession : IDisposable
{
    private readonly IDisposable _client;

    public Vendor Vendor { get; }
    public string Host { get; }
    public string Scheme { get; }

    /// <summary>Vendor-agnostic abbreviation-registration service. Dispatches by <see cref="Vendor"/>.</summary>
    public IAbbrService Abbr { get; }

    /// <summary>Set only when <c>Vendor == KonicaMinolta</c>. Use directly for KM-specific operations
    /// not covered by <see cref="Abbr"/>.</summary>
    public MfpClient? Km { get; }

    /// <summary>Set only when <c>Vendor == Lexmark</c>.</summary>
    public LexmarkClient? Lexmark { get; }

    /// <summary>Set only when <c>Vendor == Cylarel</c>.</summary>
    public CylarelClient? Cylarel { get; }

    private MfpSession(
        Vendor vendor,
        string host,
        string scheme,
        IAbbrService abbr,
        IDisposable client,
        MfpClient? km = null,
        LexmarkClient? lex = null,
        CylarelClient? cylarel = null)
    {
        Vendor = vendor;
        Host = host;
        Scheme = scheme;
        Abbr = abbr;
        _client = client;
        Km = km;
        Lexmark = lex;
        Cylarel = cylarel;
    }

    public static async Task<MfpSession> OpenAsync(
        string host,
        string scheme = "",
        TimeSpan? timeout = null,
        string? cylarelPassword = null,
        CancellationToken ct = default)
    {
        // Auto-detect vendor. Throws if no vendor matches.
        VendorProbe.ProbeResult detected = await VendorProbe.DetectDetailedAsync(host, scheme, timeout, ct);
        Vendor vendor = detected.Vendor;
        string detectedScheme = detected.Scheme;

        // Fast-fail when the probe got no HTTP response at all — the host is
        // unreachable on the network layer.
        string stripped = VendorProbe.SplitHost(host).Host;
        if (vendor == Vendor.Unknown && !detected.AnyResponse)
        {
            string message = $"no response from the MFP on http or https at '{host}'";
            throw detected.LastError is null
                ? new MfpException(message) { IsConnectionFailure = true }
                : new MfpException(message, detected.LastError) { IsConnectionFailure = true };
        }

        switch (vendor)
        {
            case Vendor.KonicaMinolta:
                return await OpenKmAsync(stripped, detectedScheme, timeout, ct);
            case Vendor.Lexmark:
                return await OpenLexmarkAsync(stripped, detectedScheme, timeout, ct);
            case Vendor.Cylarel:
                return await OpenCylarelAsync(stripped, detectedScheme, cylarelPassword, timeout, ct);
            default:
                throw new MfpException(
                    $"could not identify vendor at '{host}'; the host did not respond " +
                    "to the KM (/wcd/common.xml), Lexmark (/), or Cylarel 자사기 (Web Monitor) probe on http or https.");
        }
    }

    /// <summary>
    /// Open with a known vendor — skips VendorProbe, goes straight to the
    /// vendor-specific client construction. Used by callers that already know
    /// the MFP's family from external context.
    /// </summary>
    public static Task<MfpSession> OpenAsync(
        string host,
        Vendor vendor,
        string scheme = "http",
        TimeSpan? timeout = null,
        string? cylarelPassword = null,
        CancellationToken ct = default)
    {
        string stripped = VendorProbe.SplitHost(host).Host;
        return vendor switch
        {
            Vendor.KonicaMinolta => OpenKmAsync(stripped, scheme, timeout, ct),
            Vendor.Lexmark       => OpenLexmarkAsync(stripped, scheme, timeout, ct),
            Vendor.Cylarel        => OpenCylarelAsync(stripped, scheme, cylarelPassword, timeout, ct),
            _ => throw new MfpException($"unsupported vendor: {vendor}"),
        };
    }

    public Task<AuthInfo> WhoamiAsync(CancellationToken ct = default) => Vendor switch
    {
        Vendor.KonicaMinolta => Km!.WhoamiAsync(ct),
        Vendor.Lexmark       => Lexmark!.WhoamiAsync(ct),
        Vendor.Cylarel        => Cylarel!.WhoamiAsync(ct),
        _ => throw new MfpException($"whoami not supported for vendor {Vendor}"),
    };

    /// <summary>Build a KM session bypassing VendorProbe.</summary>
    private static async Task<MfpSession> OpenKmAsync(
        string host, string scheme, TimeSpan? timeout, CancellationToken ct)
    {
        var km = new MfpClient(host, scheme, timeout);
        try { await km.BootstrapAsync(ct); }
        catch { km.Dispose(); throw; }
        return new MfpSession(Vendor.KonicaMinolta, host, scheme, new AbbrService(km), km, km: km);
    }

    private static async Task<MfpSession> OpenLexmarkAsync(
        string host, string scheme, TimeSpan? timeout, CancellationToken ct)
    {
        var lex = new LexmarkClient(host, scheme, timeout);
        try { await lex.BootstrapAsync(ct); }
        catch { lex.Dispose(); throw; }
        return new MfpSession(Vendor.Lexmark, host, scheme, new LexmarkAbbrService(lex), lex, lex: lex);
    }

    private static async Task<MfpSession> OpenCylarelAsync(
        string host, string scheme, string? password, TimeSpan? timeout, CancellationToken ct)
    {
        var cylarel = new CylarelClient(host, scheme, timeout);
        try { await cylarel.BootstrapAsync(password, ct); }
        catch { cylarel.Dispose(); throw; }
        return new MfpSession(Vendor.Cylarel, host, scheme, new CylarelAbbrService(cylarel), cylarel, cylarel: cylarel);
    }

    public void Dispose() => _client.Dispose();
}
