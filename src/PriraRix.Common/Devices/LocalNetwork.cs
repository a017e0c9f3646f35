/*
 * Answers local-network questions about a device's IPv4 address: which local address shares its
 * subnet or is the one the OS routes through, whether an address belongs to this machine, which
 * default gateways exist, and whether a host, or any host on the local /24 ranges, accepts TCP on
 * given ports. Every interface scan skips interfaces that are down or loopback, and swallows
 * enumeration and socket errors, so it returns null, false or whatever it had collected.
 * LocalIpToReach builds on LanIpForSubnet. Both reachability probes share TryTcpConnectAsync,
 * which races a connect against a delay and passes any losing connect to ObserveConnectTask. No
 * state is kept between calls.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PriraRix.Common.Devices;

/// <summary>
/// Local-network helpers: picks the laptop address an MFP can reach and runs
/// quick TCP reachability probes.
/// </summary>
public static class LocalNetwork
{
    /// <summary>
    /// The local IPv4 address on the same subnet as <paramref name="mfpIp" />,
    /// or null when no active interface shares it.
    /// </summary>
    public static string? LanIpForSubnet(string mfpIp)
    {
        // Host names and IPv6 text yield null, because the subnet test below is only meaningful
        // for IPv4.
        if (!IPAddress.TryParse(mfpIp, out var target) || target.AddressFamily != AddressFamily.InterNetwork)
            return null;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var local = unicast.Address;
                    if (IPAddress.IsLoopback(local)) continue;
                    var mask = unicast.IPv4Mask;
                    if (mask is not null && !object.Equals(mask, IPAddress.Any) && SameSubnet(local, target, mask))
                        return local.ToString();
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>True when <paramref name="ip" /> is an IPv4 address of an active local interface.</summary>
    public static bool HasLocalIpv4(string ip)
    {
        // Only an exact IPv4 match counts, so any unparsable or IPv6 text returns false at once.
        if (!IPAddress.TryParse(ip, out var wanted) || wanted.AddressFamily != AddressFamily.InterNetwork)
            return false;
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork
                        && unicast.Address.Equals(wanted))
                        return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// The local IPv4 address used to reach <paramref name="mfpIp" />: the
    /// same-subnet address when there is one, otherwise the address the OS
    /// routes through (loopback, link-local and 0.0.0.0 excluded).
    /// </summary>
    public static string? LocalIpToReach(string mfpIp)
    {
        if (!IPAddress.TryParse(mfpIp, out var target) || target.AddressFamily != AddressFamily.InterNetwork)
            return null;

        var sameSubnet = LanIpForSubnet(mfpIp);
        // A same-subnet address is preferred over the routed one, because the device can reach the
        // laptop directly on that subnet.
        if (!string.IsNullOrWhiteSpace(sameSubnet)) return sameSubnet;

        try
        {
            // A UDP "connect" sends nothing; it only makes the OS pick the route.
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(target, 9);
            if (socket.LocalEndPoint is IPEndPoint endPoint
                && endPoint.AddressFamily == AddressFamily.InterNetwork)
            {
                var local = endPoint.Address;
                var bytes = local.GetAddressBytes();
                // 169.254.x.x is the IPv4 link-local range; such an address is rejected like
                // loopback and 0.0.0.0.
                bool linkLocal = bytes[0] == 169 && bytes[1] == 254;
                if (!IPAddress.IsLoopback(local) && !linkLocal && !local.Equals(IPAddress.Any))
                    return local.ToString();
            }
        }
        catch { }
        // Reached when routing failed or gave an excluded address; the result is null unless a
        // same-subnet address has appeared since the first lookup.
        return LanIpForSubnet(mfpIp);
    }

    /// <summary>
    /// Probes every host of each local /24 IPv4 subnet on <paramref name="ports" />
    /// and returns true as soon as any one accepts a TCP connection.
    /// </summary>
    public static async Task<bool> AnyLanReachableAsync(
        int[] ports, int perHostTimeoutMs = 500, CancellationToken ct = default)
    {
        var subnets = new List<(byte[] Bytes, int Self)>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
                        continue;
                    var bytes = address.GetAddressBytes();
                    if (bytes[0] == 169 && bytes[1] == 254) continue;
                    // The last octet is kept so the sweep can skip this machine. Every address is
                    // treated as a /24 whatever its real mask is.
                    subnets.Add((bytes, bytes[3]));
                }
            }
        }
        catch { }
        // With no usable IPv4 address, nothing is probed and the result is false.
        if (subnets.Count == 0) return false;

        using var found = new CancellationTokenSource();
        // The linked token ends all pending probes either when the caller cancels or when the
        // first probe succeeds and cancels found.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, found.Token);
        // At most 80 probes hold the gate at once; the others wait on it.
        var gate = new SemaphoreSlim(80);
        bool ok = false;
        var probes = new List<Task>();

        foreach (var (bytes, self) in subnets)
        {
            for (int host = 1; host <= 254; host++)
            {
                if (host == self) continue;
                var candidate = (byte[])bytes.Clone();
                candidate[3] = (byte)host;
                string ip = new IPAddress(candidate).ToString();

                // A probe whose token is already cancelled before it starts ends as a cancelled
                // task; WhenAll then throws, and that is caught below.
                probes.Add(Task.Run(async () =>
                {
                    if (linked.IsCancellationRequested) return;
                    // If the wait is cancelled, the probe returns without ever entering the
                    // finally block, so it never releases a slot it did not take.
                    try { await gate.WaitAsync(linked.Token).ConfigureAwait(false); }
                    catch { return; }
                    try
                    {
                        foreach (int port in ports)
                        {
                            if (linked.IsCancellationRequested) return;
                            try
                            {
                                using var client = new TcpClient();
                                var connect = client.ConnectAsync(ip, port);
                                // The delay shares the linked token, so a cancellation wakes it
                                // early; the race then ends on the delay and counts as a failure.
                                var timeout = Task.Delay(perHostTimeoutMs, linked.Token);
                                if (await TryTcpConnectAsync(client, connect, timeout).ConfigureAwait(false))
                                {
                                    // ok is set before Cancel, so the result is already true when
                                    // the other probes start to stop.
                                    ok = true;
                                    found.Cancel();
                                    return;
                                }
                            }
                            catch { }
                        }
                    }
                    finally
                    {
                        gate.Release();
                    }
                }, linked.Token));
            }
        }

        try { await Task.WhenAll(probes).ConfigureAwait(false); }
        catch { }
        // False means every probe failed, timed out or was cancelled.
        return ok;
    }

    // Keeps a connect that lost the race against its timeout from surfacing
    // as an unobserved task exception.
    private static void ObserveConnectTask(Task connect)
    {
        // Reading Exception on a faulted task marks it observed, so a late failure is not raised
        // as unobserved.
        if (connect.IsCompleted)
        {
            if (connect.IsFaulted) _ = connect.Exception;
            return;
        }
        // The connect is still running, so its exception is read by a continuation that runs only
        // if it faults.
        connect.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private static async Task<bool> TryTcpConnectAsync(TcpClient client, Task connect, Task timeoutTask)
    {
        var first = await Task.WhenAny(connect, timeoutTask).ConfigureAwait(false);
        // The connect finished first: awaiting it rethrows any failure, which is swallowed, and
        // client.Connected decides the result.
        if (first == connect)
        {
            try { await connect.ConfigureAwait(false); }
            catch { }
            return client.Connected;
        }
        // The timeout won the race, so the still-pending connect is handed off instead of being
        // awaited.
        ObserveConnectTask(connect);
        return false;
    }

    private static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask)
    {
        var aBytes = a.GetAddressBytes();
        var bBytes = b.GetAddressBytes();
        var maskBytes = mask.GetAddressBytes();
        // Different byte lengths, such as IPv4 against IPv6, never count as the same subnet.
        if (aBytes.Length != bBytes.Length || aBytes.Length != maskBytes.Length) return false;
        for (int i = 0; i < aBytes.Length; i++)
        {
            if ((aBytes[i] & maskBytes[i]) != (bBytes[i] & maskBytes[i])) return false;
        }
        return true;
    }

    /// <summary>Distinct IPv4 default gateways of the active interfaces.</summary>
    public static List<string> GatewayIps()
    {
        var gateways = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var gateway in nic.GetIPProperties().GatewayAddresses)
                {
                    var address = gateway?.Address;
                    if (address is null || address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string text = address.ToString();
                    if (text != "0.0.0.0" && !gateways.Contains(text))
                        gateways.Add(text);
                }
            }
        }
        catch { }
        return gateways;
    }

    /// <summary>True when <paramref name="host" /> accepts a TCP connection on any of <paramref name="ports" />.</summary>
    public static async Task<bool> ReachableAsync(string host, int[] ports, int timeoutMs = 1200)
    {
        // Blank hosts return false without trying a connection.
        if (string.IsNullOrWhiteSpace(host)) return false;
        // Ports are tried in order and the first success returns. Each port gets its own
        // timeoutMs, so a fully unreachable host takes up to ports.Length × timeoutMs.
        foreach (int port in ports)
        {
            try
            {
                using var client = new TcpClient();
                var connect = client.ConnectAsync(host, port);
                if (await TryTcpConnectAsync(client, connect, Task.Delay(timeoutMs)).ConfigureAwait(false))
                    return true;
            }
            catch { }
        }
        return false;
    }
}
