using System.Net;
using System.Net.Sockets;
using PriraRix.Mfp.Core;
using PriraRix.Mfp.Core.Models;
using PriraRix.Mfp.Core.Vendors;
using PriraRix.Mfp.Core.Vendors.Lexmark;
using PriraRix.Stubs.Printer.Web;

namespace PriraRix.Tests.Mfp;

/// <summary>One stand-in printer web side per vendor, in-process on 127.0.0.1 with free ports.</summary>
public sealed class StandInPrinters : IAsyncLifetime
{
    public const string CylarelPassword = "cy-admin-7";
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Task> _running = new();
    public string Km = "", Lexmark = "", Cylarel = "", Unknown = "", KmHttps = "";

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private async Task<string> StartAsync(string vendor, string product, bool https = false)
    {
        int http = FreePort(), tls = https ? FreePort() : 0;
        _running.Add(PrinterWeb.RunAsync(IPAddress.Loopback,
            new PrinterWebProfile(vendor, vendor == "cylarel" ? CylarelPassword : "", product, "SN-" + vendor),
            http, tls, _stop.Token));
        for (int i = 0; i < 200; i++)
        {
            try { using var c = new TcpClient(); await c.ConnectAsync(IPAddress.Loopback, tls > 0 ? tls : http); break; }
            catch (SocketException) { await Task.Delay(100); }
        }
        if (https) KmHttps = $"https://127.0.0.1:{tls}";
        return $"127.0.0.1:{http}";
    }

    public async Task InitializeAsync()
    {
        Km = await StartAsync("km", "KONICA MINOLTA bizhub C300i", https: true);
        Lexmark = await StartAsync("lexmark", "Lexmark XC2235");
        Cylarel = await StartAsync("cylarel", "Cylarel A920WE");
        Unknown = await StartAsync("unknown", "Generic Laser");
    }

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        await Task.WhenAll(_running);
    }
}

public class MfpSessionTests(StandInPrinters printers) : IClassFixture<StandInPrinters>
{
    private static string ClosedPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return $"127.0.0.1:{port}";
    }

    [Fact]
    public async Task VendorProbeTellsEachVendorAndNoAnswerApart()
    {
        Assert.Equal((Vendor.KonicaMinolta, "http"), await VendorProbe.DetectAsync(printers.Km));
        Assert.Equal((Vendor.KonicaMinolta, "https"), await VendorProbe.DetectAsync(printers.KmHttps));
        Assert.Equal((Vendor.Lexmark, "http"), await VendorProbe.DetectAsync(printers.Lexmark));
        Assert.Equal((Vendor.Cylarel, "http"), await VendorProbe.DetectAsync(printers.Cylarel, "http"));

        var unknown = await VendorProbe.DetectDetailedAsync(printers.Unknown, "http");
        Assert.Equal((Vendor.Unknown, true), (unknown.Vendor, unknown.AnyResponse));
        var none = await VendorProbe.DetectDetailedAsync(ClosedPort());
        Assert.Equal((Vendor.Unknown, false), (none.Vendor, none.AnyResponse));
    }

    [Fact]
    public async Task SessionOpensPerVendorAndCylarelNeedsTheAdminPassword()
    {
        using (var km = await MfpSession.OpenAsync(printers.KmHttps))
        {
            var me = await km.WhoamiAsync();
            Assert.Equal(("https", "KONICA MINOLTA bizhub C300i", true), (km.Scheme, me.ProductName, me.IsPublic));
        }
        using (var lex = await MfpSession.OpenAsync(printers.Lexmark))
            Assert.Equal("Lexmark XC2235", (await lex.WhoamiAsync()).ProductName);

        foreach (var bad in new[] { null, "wrong" })
        {
            var ex = await Assert.ThrowsAsync<MfpException>(() => MfpSession.OpenAsync(printers.Cylarel, "", null, bad));
            Assert.True(ex.IsAuthFailure);
        }
        using var cy = await MfpSession.OpenAsync(printers.Cylarel, "", null, StandInPrinters.CylarelPassword);
        Assert.Equal((Vendor.Cylarel, "Cylarel A920WE"), (cy.Vendor, (await cy.WhoamiAsync()).ProductName));
    }

    [Theory]
    [InlineData("km")]
    [InlineData("cylarel")]
    public async Task WebDavAndFtpEntriesAreCreatedListedFoundUpdatedAndDeleted(string vendor)
    {
        using var s = await MfpSession.OpenAsync(vendor == "km" ? printers.Km : printers.Cylarel, "", null,
            StandInPrinters.CylarelPassword);
        await s.Abbr.CreateWebDavAsync(new WebDavInput("t-dav", "10.0.0.5", 8443, "/scans", "u", "p", Ssl: true));
        await s.Abbr.CreateFtpAsync(new FtpInput("t-ftp", "10.0.0.5", 2121, "/in", "u", "p", Passive: true));
        var names = (await s.Abbr.ListAllAsync()).Select(e => (e.Name, e.SendMode)).ToList();
        Assert.Contains(("t-dav", "WebDav"), names);
        Assert.Contains(("t-ftp", "Ftp"), names);

        var ftp = Assert.Single(await s.Abbr.FindByNameAsync("t-ftp"));
        await s.Abbr.UpdateFtpAsync(ftp, new FtpInput("t-ftp", "10.0.0.9", 2122, "/in2", "u2"));
        var updated = await s.Abbr.GetAsync(ftp.AbbrNo);
        Assert.Equal(("10.0.0.9", 2122, "u2", false), (updated.Ftp!.Host, updated.Ftp.Port, updated.Ftp.User, updated.Ftp.Passive));

        foreach (var e in (await s.Abbr.ListAllAsync()).Where(e => e.Name.StartsWith("t-")))
            await s.Abbr.DeleteAsync(e);
        Assert.Empty(await s.Abbr.FindByNameAsync("t-dav"));
        Assert.Empty(await s.Abbr.FindByNameAsync("t-ftp"));
    }

    [Fact]
    public async Task CylarelListKeepsNamesWithParenthesesAndRefusedDeleteThrows()
    {
        using var s = await MfpSession.OpenAsync(printers.Cylarel, "", null, StandInPrinters.CylarelPassword);
        await s.Abbr.CreateWebDavAsync(new WebDavInput("p-(1)", "10.0.0.5", 8443, "/scans", "u", "p", Ssl: true));
        await s.Abbr.CreateWebDavAsync(new WebDavInput("p-2", "10.0.0.6", 8443, "/scans", "u", "p", Ssl: true));
        var listed = (await s.Abbr.ListAllAsync()).Where(e => e.Name.StartsWith("p-")).Select(e => (e.Name, e.Other));
        Assert.Equal(new[] { ("p-(1)", "https://10.0.0.5"), ("p-2", "https://10.0.0.6") }, listed);
        var hit = Assert.Single(await s.Abbr.FindByNameAsync("p-(1)"));

        await s.Abbr.DeleteAsync(hit);
        await Assert.ThrowsAsync<MfpException>(() => s.Abbr.DeleteAsync(hit));
        await s.Abbr.DeleteAsync(Assert.Single(await s.Abbr.FindByNameAsync("p-2")));
    }

    [Fact]
    public async Task LexmarkFtpShortcutIsCreatedFoundUpdatedAndDeletedWithItsDestination()
    {
        using var s = await MfpSession.OpenAsync(printers.Lexmark);
        var lex = Assert.IsType<LexmarkAbbrService>(s.Abbr);
        await Assert.ThrowsAsync<MfpException>(() => s.Abbr.CreateWebDavAsync(new WebDavInput("x-dav", "10.0.0.5")));
        await s.Abbr.CreateFtpAsync(new FtpInput("x-ftp", "10.0.0.5", 21, "/in", "u", "p"));

        var hit = Assert.Single(await s.Abbr.FindByNameAsync("x-ftp"));
        var dest = Assert.Single(await lex.ListNetworkDestinationsAsync(), d => d.Name == "x-ftp");
        Assert.Equal(("Ftp", @"\\10.0.0.5\in"), (dest.Kind, dest.Address));
        await lex.UpdateNetworkDestinationAsync(dest.Guid, host: "10.0.0.9");
        await lex.UpdateNetworkDestinationAsync(dest.Guid, password: "p2");
        Assert.Contains("{\"name\":\"de_network_username\",\"value\":\"u\"}",
            (await lex.LoadNetworkDestinationForEditAsync(dest.Guid)).ToJsonString());
        await lex.UpdateShortcutAsync(hit.VendorGuid, shortcutNumber: 42);
        Assert.Equal(@"\\10.0.0.9\in", (await lex.ListNetworkDestinationsAsync()).Single(d => d.Guid == dest.Guid).Address);
        Assert.Equal(hit.VendorGuid, (await s.Abbr.GetAsync(42)).VendorGuid);

        await s.Abbr.DeleteAsync(hit);
        Assert.Empty(await s.Abbr.FindByNameAsync("x-ftp"));
        Assert.DoesNotContain(await lex.ListNetworkDestinationsAsync(), d => d.Name == "x-ftp");
    }

    [Fact]
    public async Task LexmarkSftpShortcutIsCreatedAndListed()
    {
        using var s = await MfpSession.OpenAsync(printers.Lexmark);
        var lex = (LexmarkAbbrService)s.Abbr;
        await lex.CreateNetworkShortcutAsync("x-sftp", "10.0.0.5", "/scan", LexmarkAbbrService.ConnectionTypeSftp,
            2222, "scanner", "pw");
        var entry = Assert.Single(await s.Abbr.ListAllAsync(), e => e.Name == "x-sftp");
        Assert.Contains("SFTP", entry.Other);
        var dest = Assert.Single(await lex.ListNetworkDestinationsAsync(), d => d.Name == "x-sftp");
        Assert.Equal(("Sftp", @"\\10.0.0.5\scan"), (dest.Kind, dest.Address));
    }

    [Fact]
    public async Task ErrorsAreClassifiedAsConnectionAuthOrAccessDenied()
    {
        var down = await Assert.ThrowsAsync<MfpException>(() => MfpSession.OpenAsync(ClosedPort()));
        Assert.Equal((true, false, false), (down.IsConnectionFailure, down.IsAuthFailure, down.IsAppAccessDenied));

        var wrong = await Assert.ThrowsAsync<MfpException>(() => MfpSession.OpenAsync(printers.Cylarel, Vendor.Cylarel, cylarelPassword: "nope"));
        Assert.Equal((false, true, false), (wrong.IsConnectionFailure, wrong.IsAuthFailure, wrong.IsAppAccessDenied));

        // A KM client that never logged in: the address-book API answers an Auth Nack.
        using var km = new MfpClient(printers.Km);
        var denied = await Assert.ThrowsAsync<MfpException>(() => new AbbrService(km).ListAllAsync());
        Assert.Equal((false, false, true), (denied.IsConnectionFailure, denied.IsAuthFailure, denied.IsAppAccessDenied));
    }
}
