// Part of the stand-in printer (stubs/Printer): its web side. Stands in for the embedded web
// server of a multifunction printer — Konica Minolta (Web Connection /wcd/...), Lexmark
// (Embedded Web Server, Scan Center /esf/prtappauth/ssa/config) or Cylarel (Web Monitor,
// /cgi-bin/...). Serves http and https (a self-made certificate created at start) and keeps the
// scan address book in memory; every change is printed to the console.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PriraRix.Stubs.Printer.Web;

/// <summary>What the web side needs from a printer data file.</summary>
public sealed record PrinterWebProfile(string Vendor, string AdminPassword, string ProductName, string Serial)
{
    private const string HrDeviceDescr = "1.3.6.1.2.1.25.3.2.1.3.1";
    private const string SysDescr = "1.3.6.1.2.1.1.1.0";

    /// <summary>Reads vendor, adminPassword, serial and the model name (hrDeviceDescr) from a data file.</summary>
    public static PrinterWebProfile FromFile(string dataPath)
    {
        var root = JsonNode.Parse(File.ReadAllText(dataPath)) ?? new JsonObject();
        string? Snmp(string oid) => root["snmp"]?[oid]?["value"]?.ToString();
        return new PrinterWebProfile(
            (root["vendor"]?.ToString() ?? "unknown").ToLowerInvariant(),
            root["adminPassword"]?.ToString() ?? "",
            Snmp(HrDeviceDescr) ?? Snmp(SysDescr) ?? "Printer",
            root["serial"]?.ToString() ?? "");
    }
}

public static class PrinterWeb
{
    /// <summary>Serve the vendor web API of the printer described by <paramref name="dataPath"/> until cancelled.</summary>
    public static Task RunAsync(IPAddress bind, string dataPath, int httpPort, int httpsPort, CancellationToken ct) =>
        RunAsync(bind, PrinterWebProfile.FromFile(dataPath), httpPort, httpsPort, ct);

    public static async Task RunAsync(IPAddress bind, PrinterWebProfile profile, int httpPort, int httpsPort, CancellationToken ct)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        using var cert = httpsPort > 0 ? SelfSignedCertificate(bind) : null;
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            if (httpPort > 0) k.Listen(bind, httpPort);
            if (cert is not null) k.Listen(bind, httpsPort, l => l.UseHttps(cert));
        });
        var app = builder.Build();
        switch (profile.Vendor)
        {
            case "km": new KmWeb(profile).Map(app); break;
            case "lexmark": new LexmarkWeb(profile).Map(app); break;
            case "cylarel": new CylarelWeb(profile).Map(app); break;
            default:
                // A printer whose web page none of the probes recognise.
                app.MapGet("/", () => Results.Content(
                    $"<html><head><title>{Html(profile.ProductName)}</title></head><body>Printer status: Ready</body></html>",
                    "text/html"));
                break;
        }
        await app.StartAsync(ct);
        Console.WriteLine($"[web] {profile.Vendor} '{profile.ProductName}' on {bind} http:{httpPort} https:{httpsPort}");
        await app.WaitForShutdownAsync(ct); // cancelled, or the process got SIGTERM / Ctrl+C
        await app.DisposeAsync();
    }

    /// <summary>RSA self-signed certificate for the bound address, made fresh at every start.</summary>
    private static X509Certificate2 SelfSignedCertificate(IPAddress bind)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN={bind}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(bind);
        req.CertificateExtensions.Add(san.Build());
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    // ---- helpers shared by the vendor pages ----

    internal static string Html(string s) => WebUtility.HtmlEncode(s);

    /// <summary>JavaScript single-quoted string body: \ ' and ; are backslash-escaped.</summary>
    internal static string Js(string s) => s.Replace(@"\", @"\\").Replace("'", @"\'").Replace(";", @"\;");

    internal static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    internal static string ClientIp(HttpContext ctx) => ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "";

    internal static string HostIp(HttpContext ctx) => ctx.Connection.LocalIpAddress?.MapToIPv4().ToString() ?? "";

    internal static void Log(string vendor, string message) => Console.WriteLine($"[web {vendor}] {message}");
}
