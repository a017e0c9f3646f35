using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace PriraRix.Snmp.Snmp;

/// <summary>
/// Asynchronous SNMP broadcast discovery: sends a GetRequest for
/// <see cref="HrDeviceDescrOid"/> to a broadcast address on UDP/161 and streams
/// responses via IAsyncEnumerable as they arrive.
/// </summary>
public sealed class SnmpDiscovery
{
    /// <summary>Optional broadcast addresses to send to. If empty, the address
    /// passed to <see cref="DiscoverAsync"/> is used (default 255.255.255.255).</summary>
    public IReadOnlyList<IPAddress>? BroadcastAddresses { get; init; }

    public const string HrDeviceDescrOid = "1.3.6.1.2.1.25.3.2.1.3.1";

    public SnmpVersion Version { get; init; }
    public string Community { get; init; } = "public";
    public int Port { get; init; } = 161;
    public TimeSpan ListenTimeout { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>Optional diagnostic sink for per-message tracing (null = quiet).</summary>
    public Action<string>? OnDebug { get; init; }

    /// <summary>Number of times to send the discovery packet over the same socket,
    /// spaced by <see cref="SendRetryInterval"/>. Each responder is reported once.</summary>
    public int SendRetries { get; init; } = 3;

    /// <summary>Delay between successive discovery sends (see <see cref="SendRetries"/>).</summary>
    public TimeSpan SendRetryInterval { get; init; } = TimeSpan.FromMilliseconds(800);

    /// <summary>Discover hosts on the given subnet (e.g. <c>192.168.10.255</c>
    /// or <c>255.255.255.255</c>).
    /// If <paramref name="broadcastAddress"/> is null, uses 255.255.255.255.
    /// </summary>
    public async IAsyncEnumerable<DiscoveredHost> DiscoverAsync(
        IPAddress? broadcastAddress = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (Version == SnmpVersion.V3)
            throw new NotSupportedException(
                "SnmpDiscovery does not support v3 (USM). Use v1 or v2c.");

        broadcastAddress ??= IPAddress.Broadcast;

        var ver = Version == SnmpVersion.V1 ? VersionCode.V1 : VersionCode.V2;
        var comm = new OctetString(Community);

        var req = new GetRequestMessage(
            Messenger.NextRequestId, ver, comm,
            new List<Variable> { new(new ObjectIdentifier(HrDeviceDescrOid)) });
        var payload = req.ToBytes();

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        udp.EnableBroadcast = true;
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
        // Enlarge the receive buffer so bursts of responses are not dropped.
        try { udp.Client.ReceiveBufferSize = 1024 * 1024; } catch { /* best effort */ }

        var localPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;

        var dests = BroadcastAddresses is { Count: > 0 }
            ? BroadcastAddresses
            : new[] { broadcastAddress };

        OnDebug?.Invoke($"local bind = 0.0.0.0:{localPort}, broadcast targets = {string.Join(", ", dests)} :{Port}, payload = {payload.Length}B");

        // Send rounds run in the background while responses are collected below.
        int rounds = Math.Max(1, SendRetries);
        _ = Task.Run(async () =>
        {
            for (int round = 0; round < rounds; round++)
            {
                if (ct.IsCancellationRequested) break;
                if (round > 0)
                {
                    try { await Task.Delay(SendRetryInterval, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
                OnDebug?.Invoke($"--- send round {round + 1}/{rounds} ---");
                foreach (var addr in dests)
                {
                    var targetEp = new IPEndPoint(addr, Port);
                    try
                    {
                        var bytesSent = await udp.SendAsync(payload, payload.Length, targetEp).ConfigureAwait(false);
                        OnDebug?.Invoke($"  → sent {bytesSent}B to {targetEp}");
                    }
                    catch (SocketException se)
                    {
                        OnDebug?.Invoke($"  → send to {targetEp} failed: {se.SocketErrorCode} — {se.Message}");
                    }
                    catch (ObjectDisposedException) { return; } // the caller stopped listening
                }
            }
        }, ct);

        OnDebug?.Invoke($"listening up to {ListenTimeout.TotalSeconds:F1}s for responses ({rounds} send rounds × {dests.Count} destinations)...");

        var seen = new HashSet<IPAddress>();
        var registry = new UserRegistry();
        var start = DateTime.UtcNow;

        while (!ct.IsCancellationRequested)
        {
            var remaining = ListenTimeout - (DateTime.UtcNow - start);
            if (remaining <= TimeSpan.Zero) break;

            UdpReceiveResult recv;
            try
            {
                using var rcvCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                rcvCts.CancelAfter(remaining);
                recv = await udp.ReceiveAsync(rcvCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (SocketException se)
            {
                OnDebug?.Invoke($"socket error during receive: {se.SocketErrorCode} — {se.Message}");
                break;
            }

            if (seen.Contains(recv.RemoteEndPoint.Address)) continue;

            string? sysName;
            try
            {
                var msg = MessageFactory.ParseMessages(recv.Buffer, registry).FirstOrDefault();
                if (msg == null) continue;
                var pdu = msg.Pdu();
                if (pdu.ErrorStatus.ToInt32() != 0) continue;

                if (OnDebug != null)
                {
                    foreach (var v in pdu.Variables)
                        OnDebug($"resp {recv.RemoteEndPoint.Address}: {v.Id} = '{v.Data}' [{v.Data?.GetType().Name}]");
                }

                var wanted = pdu.Variables.FirstOrDefault(v => v.Id.ToString() == HrDeviceDescrOid);
                if (wanted == null && OnDebug != null)
                    OnDebug($"resp {recv.RemoteEndPoint.Address}: ⚠️ 요청 OID ({HrDeviceDescrOid}) 가 응답에 없음 — 첫 VarBind fallback");
                wanted ??= pdu.Variables.FirstOrDefault();
                sysName = wanted?.Data?.ToString() ?? "";
            }
            catch { continue; }

            seen.Add(recv.RemoteEndPoint.Address);
            yield return new DiscoveredHost(
                recv.RemoteEndPoint.Address,
                sysName,
                DateTime.UtcNow - start);
        }
    }

    /// <summary>Collects all results up to the listen timeout.</summary>
    public async Task<List<DiscoveredHost>> DiscoverAllAsync(
        IPAddress? broadcastAddress = null,
        CancellationToken ct = default)
    {
        var list = new List<DiscoveredHost>();
        await foreach (var h in DiscoverAsync(broadcastAddress, ct).ConfigureAwait(false))
            list.Add(h);
        return list;
    }
}

/// <summary>A device that answered an SNMP discovery broadcast.</summary>
public sealed record DiscoveredHost(
    IPAddress IpAddress,
    string SysName,
    TimeSpan ResponseTime);
