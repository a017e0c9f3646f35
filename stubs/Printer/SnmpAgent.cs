// Part of the stand-in printer (stubs/Printer): stands in for a network printer's SNMP v1/v2c agent.
// Answers GET and GET-NEXT from the "snmp" table of its data file, echoes the request-id, reports
// noSuchName (v1) / noSuchObject, endOfMibView (v2c) for what it does not hold, and also answers
// requests sent to the subnet broadcast address of its bound address.
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace PriraRix.Stubs.Printer;

public sealed class SnmpAgent : IDisposable
{
    private const int NoSuchName = 2;

    private readonly SortedDictionary<ObjectIdentifier, ISnmpData> _table;
    private readonly Socket _unicast;
    private readonly Socket? _broadcast;

    /// <summary>Binds <paramref name="bind"/>:<paramref name="port"/> (0 = any free port) and its broadcast address.</summary>
    public SnmpAgent(IPAddress bind, int port, string dataPath)
    {
        _table = LoadTable(dataPath);
        _unicast = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _unicast.Bind(new IPEndPoint(bind, port));
        Port = ((IPEndPoint)_unicast.LocalEndPoint!).Port;

        BroadcastAddress = BroadcastOf(bind);
        if (BroadcastAddress != null)
        {
            // several stand-in printers share the lab subnet: each one hears the broadcast
            _broadcast = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _broadcast.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _broadcast.Bind(new IPEndPoint(BroadcastAddress, Port));
        }
    }

    public int Port { get; }
    public IPAddress? BroadcastAddress { get; }

    public Task RunAsync(CancellationToken ct) =>
        Task.WhenAll(ServeAsync(_unicast, ct), _broadcast is null ? Task.CompletedTask : ServeAsync(_broadcast, ct));

    private async Task ServeAsync(Socket socket, CancellationToken ct)
    {
        var buffer = new byte[65535];
        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult r;
            try { r = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }

            var reply = Answer(buffer.AsSpan(0, r.ReceivedBytes).ToArray(), out var what);
            if (reply == null) continue;
            Console.WriteLine($"[snmp] {r.RemoteEndPoint} {what}");
            // the answer always leaves from the printer's own address
            try { await _unicast.SendToAsync(reply, SocketFlags.None, r.RemoteEndPoint, ct); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { }
        }
    }

    private byte[]? Answer(byte[] datagram, out string what)
    {
        what = "";
        IList<ISnmpMessage> messages;
        try { messages = MessageFactory.ParseMessages(datagram, new UserRegistry()); }
        catch (OperationException) { return null; }
        if (messages.Count == 0) return null;

        var request = messages[0].Parts();
        var pdu = request.Pdu;
        bool isGet = pdu.Tag == Ber.GetRequestPdu;
        if (!isGet && pdu.Tag != Ber.GetNextRequestPdu) return null;
        bool v1 = request.Version == VersionCode.V1;

        var answers = new List<Variable>();
        int status = 0, index = 0;
        for (int i = 0; i < pdu.Variables.Count; i++)
        {
            var id = pdu.Variables[i].Id;
            var found = isGet
                ? (_table.TryGetValue(id, out var value) ? new Variable(id, value) : null)
                : _table.Where(kv => kv.Key.CompareTo(id) > 0).Select(kv => new Variable(kv.Key, kv.Value)).FirstOrDefault();
            if (found == null && v1)
            {
                // v1: the whole request fails; its bindings come back unchanged
                status = NoSuchName;
                index = i + 1;
                answers = pdu.Variables.ToList();
                break;
            }
            answers.Add(found ?? new Variable(id, isGet ? new NoSuchObject() : new EndOfMibView()));
        }

        what = $"{(v1 ? "v1" : "v2c")} {(isGet ? "GET" : "GET-NEXT")} {string.Join(", ", pdu.Variables.Select(v => v.Id))}"
               + (status != 0 ? " → noSuchName" : "");
        var response = new SnmpPdu(Ber.ResponsePdu, pdu.RequestId, status, index, answers);
        return Ber.EncodeMessage(new MessageParts(request.Version, request.Community, response));
    }

    /// <summary>"snmp": { "&lt;oid&gt;": { "type": "string|hex|integer|counter32|gauge32|timeticks|counter64|oid|ipaddress", "value": ... } }</summary>
    private static SortedDictionary<ObjectIdentifier, ISnmpData> LoadTable(string dataPath)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(dataPath));
        var table = new SortedDictionary<ObjectIdentifier, ISnmpData>();
        if (!doc.RootElement.TryGetProperty("snmp", out var snmp)) return table;
        foreach (var entry in snmp.EnumerateObject())
        {
            var type = entry.Value.GetProperty("type").GetString();
            var v = entry.Value.GetProperty("value");
            var text = v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText();
            var inv = CultureInfo.InvariantCulture;
            table[new ObjectIdentifier(entry.Name)] = type switch
            {
                "string" => new OctetString(text),
                "hex" => new OctetString(Convert.FromHexString(text.Replace(":", "").Replace(" ", ""))),
                "integer" => new Integer32(int.Parse(text, inv)),
                "counter32" => new Counter32(uint.Parse(text, inv)),
                "gauge32" => new Gauge32(uint.Parse(text, inv)),
                "timeticks" => new TimeTicks(uint.Parse(text, inv)),
                "counter64" => new Counter64(ulong.Parse(text, inv)),
                "oid" => new ObjectIdentifier(text),
                "ipaddress" => new IP(IPAddress.Parse(text).GetAddressBytes()),
                _ => throw new InvalidDataException($"{dataPath}: {entry.Name} has unknown type '{type}'"),
            };
        }
        return table;
    }

    /// <summary>Directed broadcast address of the interface that holds <paramref name="bind"/> (null for 0.0.0.0 / none).</summary>
    private static IPAddress? BroadcastOf(IPAddress bind)
    {
        if (bind.Equals(IPAddress.Any)) return null; // a wildcard socket hears broadcasts already
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        foreach (var u in nic.GetIPProperties().UnicastAddresses)
        {
            if (!u.Address.Equals(bind) || u.IPv4Mask is null) continue;
            var a = bind.GetAddressBytes();
            var m = u.IPv4Mask.GetAddressBytes();
            var b = new IPAddress(a.Select((x, i) => (byte)(x | ~m[i])).ToArray());
            return b.Equals(bind) ? null : b;
        }
        return null;
    }

    public void Dispose()
    {
        _unicast.Dispose();
        _broadcast?.Dispose();
    }
}
