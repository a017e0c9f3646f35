// Stand-in printer: stands in for one network printer, bound to one address given on the command line.
// SNMP v1/v2c agent (SnmpAgent, values from the data file), raw print port 9100 that keeps what it
// receives (RawPrintPort), and the vendor's web API on http/https (Web/, PrinterWeb).
//   dotnet run --project stubs/Printer -- --bind <ip> --data stubs/Printer/data/<model>.json
//     [--snmp-port 161] [--http-port 80] [--https-port 443] [--raw-port 9100] [--spool <folder>]
using System.Net;
using System.Runtime.InteropServices;
using PriraRix.Stubs.Printer;
using PriraRix.Stubs.Printer.Web;

var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (int i = 0; i + 1 < args.Length; i += 2)
    opts[args[i].TrimStart('-')] = args[i + 1];
string Opt(string name, string fallback) => opts.TryGetValue(name, out var v) ? v : fallback;

if (!opts.TryGetValue("data", out var dataPath))
{
    Console.Error.WriteLine("usage: Printer --bind <ip> --data <model>.json [--snmp-port 161] [--http-port 80] " +
                            "[--https-port 443] [--raw-port 9100] [--spool <folder>]");
    return 2;
}
var bind = IPAddress.Parse(Opt("bind", "127.0.0.1"));
int snmpPort = int.Parse(Opt("snmp-port", "161"));
int httpPort = int.Parse(Opt("http-port", "80"));
int httpsPort = int.Parse(Opt("https-port", "443"));
int rawPort = int.Parse(Opt("raw-port", "9100"));
var spool = Opt("spool", Path.Combine(Path.GetTempPath(), $"prirarix-printer-{bind}", "spool"));

using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; cts.Cancel(); });

using var snmp = new SnmpAgent(bind, snmpPort, dataPath);
Console.WriteLine($"[printer] {Path.GetFileName(dataPath)} on {bind}: snmp udp/{snmp.Port}" +
                  (snmp.BroadcastAddress is { } b ? $" (+ broadcast {b})" : "") + $", raw tcp/{rawPort} → {spool}");

var parts = new[]
{
    snmp.RunAsync(cts.Token),
    RawPrintPort.RunAsync(bind, rawPort, spool, cts.Token),
    // ── web side (stubs/Printer/Web) ──
    PrinterWeb.RunAsync(bind, dataPath, httpPort, httpsPort, cts.Token),
};
await Task.WhenAny(parts);   // one part ending (or failing) ends the printer
cts.Cancel();
try { await Task.WhenAll(parts); }
catch (Exception ex) { Console.Error.WriteLine($"[printer] {ex.Message}"); return 1; }
return 0;
