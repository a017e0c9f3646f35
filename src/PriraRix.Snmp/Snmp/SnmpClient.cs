using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace PriraRix.Snmp.Snmp;

/// <summary>
/// Async SNMP client backed by SharpSnmpLib, exposing typed SnmpValue results
/// instead of leaking the SharpSnmpLib ISnmpData type into application code.
/// Supports SNMP v1 and v2c GET / GET-NEXT / WALK; v3 is not implemented.
/// </summary>
public sealed class SnmpClient : IDisposable
{
    private readonly IPEndPoint _endpoint;
    private readonly VersionCode _version;
    private readonly OctetString _community;

    public string TargetIp { get; }
    public int Port { get; }
    public SnmpVersion Version { get; }
    public string Community { get; }
    public TimeSpan Timeout { get; }
    public int Retries { get; }

    public SnmpClient(
        string targetIp,
        int port = 161,
        SnmpVersion version = SnmpVersion.V1,
        string community = "public",
        TimeSpan? timeout = null,
        int retries = 1)
    {
        if (version == SnmpVersion.V3)
            throw new NotSupportedException(
                "SNMP v3 is not implemented in SnmpClient. Use SharpSnmpLib's v3 message types directly when needed.");

        TargetIp = targetIp;
        Port = port;
        Version = version;
        Community = community;
        Timeout = timeout ?? TimeSpan.FromSeconds(2);
        Retries = Math.Max(0, retries);

        _endpoint = new IPEndPoint(IPAddress.Parse(targetIp), port);
        _version = version == SnmpVersion.V1 ? VersionCode.V1 : VersionCode.V2;
        _community = new OctetString(community);
    }

    /// <summary>
    /// Single GET against <paramref name="oid"/>. Returns null on
    /// noSuchName, an empty response, or when all retries time out.
    /// </summary>
    public Task<SnmpVarBind?> GetAsync(string oid, CancellationToken ct = default)
        => SingleAsync(oid, isNext: false, ct);

    /// <summary>
    /// Single GET-NEXT. Returns null on noSuchName, an empty response, or
    /// when all retries time out.
    /// </summary>
    public Task<SnmpVarBind?> GetNextAsync(string oid, CancellationToken ct = default)
        => SingleAsync(oid, isNext: true, ct);

    /// <summary>
    /// Walks the subtree under <paramref name="rootOid"/>, yielding each
    /// (OID, value) pair until a returned OID falls outside the subtree or
    /// equals the previous OID (loop guard).
    /// </summary>
    public async IAsyncEnumerable<SnmpVarBind> WalkAsync(
        string rootOid,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        string currentOid = rootOid;
        string? previous = null;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var vb = await GetNextAsync(currentOid, ct).ConfigureAwait(false);
            if (vb is null) yield break;
            if (vb.Value is SnmpException) yield break; // exception value (e.g. end of MIB view) ends the walk
            if (!IsChildOf(vb.Oid, rootOid)) yield break;
            if (vb.Oid == previous) yield break;        // loop guard

            yield return vb;
            previous = vb.Oid;
            currentOid = vb.Oid;
        }
    }

    private async Task<SnmpVarBind?> SingleAsync(string oid, bool isNext, CancellationToken ct)
    {
        ObjectIdentifier objectId;
        try { objectId = new ObjectIdentifier(oid); }
        catch (ArgumentException ex) { throw new SnmpProtocolException($"invalid OID '{oid}': {ex.Message}", ex); }

        var variables = new List<Variable> { new Variable(objectId) };
        int attempt = 0;

        while (attempt <= Retries)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                int requestId = Messenger.NextRequestId;
                ISnmpMessage request = isNext
                    ? new GetNextRequestMessage(requestId, _version, _community, variables)
                    : new GetRequestMessage(requestId, _version, _community, variables);

                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(Timeout);

                using var socket = new Socket(_endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

                var response = await request.GetResponseAsync(_endpoint, socket, timeoutCts.Token).ConfigureAwait(false);
                var pdu = response.Pdu();

                if (pdu.ErrorStatus.ToInt32() != 0)
                {
                    if (pdu.ErrorStatus.ToInt32() == 2) // noSuchName — return null per docstring
                        return null;
                    throw new SnmpProtocolException(
                        pdu.ErrorStatus.ToInt32(),
                        pdu.ErrorIndex.ToInt32(),
                        $"SNMP agent error status={pdu.ErrorStatus.ToInt32()} index={pdu.ErrorIndex.ToInt32()}");
                }

                if (pdu.Variables.Count == 0) return null;
                var v = pdu.Variables[0];
                return new SnmpVarBind(v.Id.ToString(), Convert(v.Data));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && attempt < Retries)
            {
                // Per-attempt Timeout fired; retry under budget.
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return null; // Retries exhausted
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException) when (attempt < Retries)
            {
                // retry
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
                return null; // Retries exhausted
            }
            catch (SocketException ex)
            {
                throw new SnmpProtocolException($"SNMP network error to {TargetIp}:{Port}: {ex.Message}", ex);
            }
            catch (OperationException ex)
            {
                throw new SnmpProtocolException($"SNMP operation failed to {TargetIp}:{Port}: {ex.Message}", ex);
            }

            attempt++;
        }

        return null;
    }

    private static SnmpValue Convert(ISnmpData data) =>
        data switch
        {
            Integer32 i => new SnmpInt(i.ToInt32()),
            OctetString s => new SnmpOctetString(s.GetRaw()),
            ObjectIdentifier o => new SnmpOid(o.ToString()!),
            IP ip => new SnmpIpAddress(ip.ToString()),
            Counter32 c32 => new SnmpCounter32(c32.ToUInt32()),
            Gauge32 g => new SnmpGauge32(g.ToUInt32()),
            TimeTicks tt => new SnmpTimeTicks(tt.ToUInt32()),
            Counter64 c64 => new SnmpCounter64(c64.ToUInt64()),
            Null => new SnmpNull(),
            NoSuchObject => SnmpException.NoSuchObject,
            NoSuchInstance => SnmpException.NoSuchInstance,
            EndOfMibView => SnmpException.EndOfMibView,
            _ => new SnmpOctetString(Array.Empty<byte>())
        };

    public static bool IsChildOf(string candidate, string root)
    {
        if (candidate == root) return true;
        return candidate.StartsWith(root + ".", StringComparison.Ordinal);
    }

    public void Dispose()
    {
        // Each request opens its own ephemeral socket — nothing to dispose — kept
        // for IDisposable callers.
    }
}
