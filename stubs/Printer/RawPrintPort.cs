// Part of the stand-in printer (stubs/Printer): stands in for a printer's raw print port
// (JetDirect / AppSocket, TCP 9100). Every connection's bytes are kept as one file in the spool folder.
using System.Net;
using System.Net.Sockets;

namespace PriraRix.Stubs.Printer;

public static class RawPrintPort
{
    private static int _jobs;

    public static async Task RunAsync(IPAddress bind, int port, string spoolDir, CancellationToken ct)
    {
        Directory.CreateDirectory(spoolDir);
        var listener = new TcpListener(bind, port);
        listener.Start();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(ct);
                _ = KeepAsync(client, spoolDir, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); }
    }

    private static async Task KeepAsync(TcpClient client, string spoolDir, CancellationToken ct)
    {
        using (client)
        {
            var from = client.Client.RemoteEndPoint;
            var path = Path.Combine(spoolDir, $"job-{DateTime.Now:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref _jobs)}.prn");
            long length;
            await using (var file = File.Create(path))
            {
                try { await client.GetStream().CopyToAsync(file, ct); }
                catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
                length = file.Length;
            }
            Console.WriteLine($"[raw] {length} bytes from {from} → {path}");
        }
    }
}
