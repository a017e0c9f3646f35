// Stand-in for Lextm.SharpSnmpLib (the NuGet package is not served here): the v1/v2c
// messages, request ids, parsing and the async request/response exchange PriraRix.Snmp calls.
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

/// <summary>An SNMP message (v1/v2c here).</summary>
public interface ISnmpMessage
{
}

internal sealed record SnmpPdu(byte Tag, int RequestId, int Status, int Index, IList<Variable> Variables) : ISnmpPdu
{
    public Integer32 ErrorStatus { get; } = new(Status);
    public Integer32 ErrorIndex { get; } = new(Index);
}

internal sealed record MessageParts(VersionCode Version, OctetString Community, SnmpPdu Pdu);

internal interface IHasParts
{
    MessageParts Parts { get; }
}

public sealed class GetRequestMessage : ISnmpMessage, IHasParts
{
    public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        : this(new MessageParts(version, community, new SnmpPdu(Ber.GetRequestPdu, requestId, 0, 0, variables))) { }
    internal GetRequestMessage(MessageParts parts) => Parts = parts;
    MessageParts IHasParts.Parts => Parts;
    private MessageParts Parts { get; }
}

public sealed class GetNextRequestMessage : ISnmpMessage, IHasParts
{
    public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        : this(new MessageParts(version, community, new SnmpPdu(Ber.GetNextRequestPdu, requestId, 0, 0, variables))) { }
    internal GetNextRequestMessage(MessageParts parts) => Parts = parts;
    MessageParts IHasParts.Parts => Parts;
    private MessageParts Parts { get; }
}

/// <summary>Any other decoded message (Response, ...).</summary>
internal sealed class SnmpMessage(MessageParts parts) : ISnmpMessage, IHasParts
{
    public MessageParts Parts { get; } = parts;
}

public static class Messenger
{
    private static int _requestId = Random.Shared.Next(1, 0x10000000);

    /// <summary>A fresh request id for each call.</summary>
    public static int NextRequestId => Interlocked.Increment(ref _requestId) & 0x7FFFFFFF;
}

public static class MessageFactory
{
    /// <summary>Decodes the v1/v2c messages in <paramref name="buffer"/> (v3 is not supported here).</summary>
    public static IList<ISnmpMessage> ParseMessages(byte[] buffer, UserRegistry registry)
        => Ber.DecodeMessages(buffer);
}

/// <summary>No response arrived in time.</summary>
public sealed class TimeoutException : OperationException
{
    public TimeoutException(string message) : base(message) { }
}

public static class SnmpMessageExtension
{
    internal static MessageParts Parts(this ISnmpMessage message)
        => message is IHasParts p ? p.Parts : throw new ArgumentException("unsupported message", nameof(message));

    public static byte[] ToBytes(this ISnmpMessage message) => Ber.EncodeMessage(message.Parts());

    public static ISnmpPdu Pdu(this ISnmpMessage message) => message.Parts().Pdu;

    /// <summary>
    /// Sends <paramref name="request"/> to <paramref name="receiver"/> over <paramref name="udpSocket"/> and
    /// waits for the Response that carries the same request id. Other datagrams are ignored.
    /// Cancelling <paramref name="token"/> ends the wait (OperationCanceledException).
    /// </summary>
    public static async Task<ISnmpMessage> GetResponseAsync(this ISnmpMessage request, IPEndPoint receiver,
        Socket udpSocket, CancellationToken token)
    {
        var requestId = request.Parts().Pdu.RequestId;
        var anyAddress = receiver.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
        if (udpSocket.LocalEndPoint is null) udpSocket.Bind(new IPEndPoint(anyAddress, 0));

        await udpSocket.SendToAsync(request.ToBytes(), SocketFlags.None, receiver, token).ConfigureAwait(false);

        var buffer = new byte[65535];
        while (true)
        {
            var received = await udpSocket.ReceiveFromAsync(buffer, SocketFlags.None,
                new IPEndPoint(anyAddress, 0), token).ConfigureAwait(false);
            IList<ISnmpMessage> messages;
            try { messages = Ber.DecodeMessages(buffer.AsSpan(0, received.ReceivedBytes).ToArray()); }
            catch (OperationException) { continue; } // not an SNMP v1/v2c message: not ours
            var reply = messages.FirstOrDefault(m =>
                m.Parts().Pdu.Tag == Ber.ResponsePdu && m.Parts().Pdu.RequestId == requestId);
            if (reply != null) return reply;
        }
    }
}
