// Stand-in for Lextm.SharpSnmpLib (the NuGet package is not served here): BER (X.690)
// encoding and decoding of SNMP v1/v2c messages (RFC 1157, RFC 3416).
using System.Net;
using Lextm.SharpSnmpLib.Messaging;

namespace Lextm.SharpSnmpLib;

internal static class Ber
{
    internal const byte IntegerTag = 0x02, OctetStringTag = 0x04, NullTag = 0x05, OidTag = 0x06, SequenceTag = 0x30,
        IpTag = 0x40, Counter32Tag = 0x41, Gauge32Tag = 0x42, TimeTicksTag = 0x43, Counter64Tag = 0x46,
        NoSuchObjectTag = 0x80, NoSuchInstanceTag = 0x81, EndOfMibViewTag = 0x82;

    internal const byte GetRequestPdu = 0xA0, GetNextRequestPdu = 0xA1, ResponsePdu = 0xA2, TrapV1Pdu = 0xA4;

    // ── encoding ──

    internal static byte[] EncodeMessage(MessageParts m)
    {
        var bindings = m.Pdu.Variables.Select(v => Tlv(SequenceTag, Encode(v.Id), Encode(v.Data)));
        var pdu = Tlv(m.Pdu.Tag,
            Encode(new Integer32(m.Pdu.RequestId)), Encode(m.Pdu.ErrorStatus), Encode(m.Pdu.ErrorIndex),
            Tlv(SequenceTag, bindings.ToArray()));
        return Tlv(SequenceTag, Encode(new Integer32((int)m.Version)), Encode(m.Community), pdu);
    }

    internal static byte[] Encode(ISnmpData data) => data switch
    {
        Integer32 i => Tlv(IntegerTag, Signed(i.ToInt32())),
        OctetString s => Tlv(OctetStringTag, s.GetRaw()),
        Null => Tlv(NullTag),
        ObjectIdentifier o => Tlv(OidTag, OidContent(o.Arcs)),
        IP ip => Tlv(IpTag, ip.GetRaw()),
        Counter32 c => Tlv(Counter32Tag, Unsigned(c.ToUInt32())),
        Gauge32 g => Tlv(Gauge32Tag, Unsigned(g.ToUInt32())),
        TimeTicks t => Tlv(TimeTicksTag, Unsigned(t.ToUInt32())),
        Counter64 c => Tlv(Counter64Tag, Unsigned(c.ToUInt64())),
        NoSuchObject => Tlv(NoSuchObjectTag),
        NoSuchInstance => Tlv(NoSuchInstanceTag),
        EndOfMibView => Tlv(EndOfMibViewTag),
        _ => throw new OperationException($"cannot encode {data.GetType().Name}"),
    };

    private static byte[] Tlv(byte tag, params byte[][] parts)
    {
        int length = parts.Sum(p => p.Length);
        var header = new List<byte> { tag };
        if (length < 0x80)
            header.Add((byte)length);
        else
        {
            var len = Unsigned((ulong)length).SkipWhile(b => b == 0).ToArray();
            header.Add((byte)(0x80 | len.Length));
            header.AddRange(len);
        }
        return header.Concat(parts.SelectMany(p => p)).ToArray();
    }

    /// <summary>Minimal two's-complement big-endian form.</summary>
    private static byte[] Signed(long value)
    {
        var bytes = new List<byte>();
        do
        {
            bytes.Insert(0, (byte)value);
            value >>= 8;
        } while (!(value == 0 && (bytes[0] & 0x80) == 0) && !(value == -1 && (bytes[0] & 0x80) != 0));
        return bytes.ToArray();
    }

    /// <summary>Unsigned value as a non-negative INTEGER (leading 0 when the top bit is set).</summary>
    private static byte[] Unsigned(ulong value)
    {
        var bytes = new List<byte>();
        do
        {
            bytes.Insert(0, (byte)value);
            value >>= 8;
        } while (value != 0);
        if ((bytes[0] & 0x80) != 0) bytes.Insert(0, 0);
        return bytes.ToArray();
    }

    private static byte[] OidContent(uint[] arcs)
    {
        var bytes = new List<byte>();
        Base128(bytes, arcs[0] * 40UL + arcs[1]);
        for (int i = 2; i < arcs.Length; i++) Base128(bytes, arcs[i]);
        return bytes.ToArray();
    }

    private static void Base128(List<byte> into, ulong value)
    {
        int at = into.Count;
        into.Add((byte)(value & 0x7F));
        while ((value >>= 7) != 0) into.Insert(at, (byte)(0x80 | (value & 0x7F)));
    }

    // ── decoding ──

    internal static List<ISnmpMessage> DecodeMessages(byte[] buffer)
    {
        var list = new List<ISnmpMessage>();
        int pos = 0;
        while (pos < buffer.Length)
        {
            var body = Read(buffer, ref pos, SequenceTag);
            int p = 0;
            var version = (VersionCode)ReadInteger(body, ref p);
            if (version != VersionCode.V1 && version != VersionCode.V2)
                throw new OperationException($"unsupported SNMP version {(int)version}");
            var community = new OctetString(Read(body, ref p, OctetStringTag));
            var pdu = DecodePdu(body, ref p);
            var parts = new MessageParts(version, community, pdu);
            list.Add(pdu.Tag switch
            {
                GetRequestPdu => new GetRequestMessage(parts),
                GetNextRequestPdu => new GetNextRequestMessage(parts),
                _ => new SnmpMessage(parts),
            });
        }
        return list;
    }

    private static SnmpPdu DecodePdu(byte[] body, ref int p)
    {
        byte tag = p < body.Length ? body[p] : (byte)0;
        if (tag < GetRequestPdu || tag > 0xA8 || tag == TrapV1Pdu)
            throw new OperationException($"unsupported PDU type 0x{tag:X2}");
        var content = Read(body, ref p, tag);
        int q = 0;
        int requestId = (int)ReadInteger(content, ref q);
        int errorStatus = (int)ReadInteger(content, ref q);
        int errorIndex = (int)ReadInteger(content, ref q);
        var list = Read(content, ref q, SequenceTag);
        var variables = new List<Variable>();
        int r = 0;
        while (r < list.Length)
        {
            var binding = Read(list, ref r, SequenceTag);
            int b = 0;
            var id = (ObjectIdentifier)ReadData(binding, ref b);
            variables.Add(new Variable(id, ReadData(binding, ref b)));
        }
        return new SnmpPdu(tag, requestId, errorStatus, errorIndex, variables);
    }

    private static long ReadInteger(byte[] buffer, ref int pos) => SignedValue(Read(buffer, ref pos, IntegerTag));

    private static ISnmpData ReadData(byte[] buffer, ref int pos)
    {
        byte tag = pos < buffer.Length ? buffer[pos] : (byte)0;
        var c = Read(buffer, ref pos, tag);
        return tag switch
        {
            IntegerTag => new Integer32((int)SignedValue(c)),
            OctetStringTag => new OctetString(c),
            NullTag => new Null(),
            OidTag => DecodeOid(c),
            IpTag when c.Length == 4 => new IP(c),
            Counter32Tag => new Counter32((uint)UnsignedValue(c)),
            Gauge32Tag => new Gauge32((uint)UnsignedValue(c)),
            TimeTicksTag => new TimeTicks((uint)UnsignedValue(c)),
            Counter64Tag => new Counter64(UnsignedValue(c)),
            NoSuchObjectTag => new NoSuchObject(),
            NoSuchInstanceTag => new NoSuchInstance(),
            EndOfMibViewTag => new EndOfMibView(),
            _ => throw new OperationException($"unsupported value type 0x{tag:X2}"),
        };
    }

    /// <summary>Reads one TLV with the expected tag and returns its content.</summary>
    private static byte[] Read(byte[] buffer, ref int pos, byte expectedTag)
    {
        if (pos + 2 > buffer.Length || buffer[pos] != expectedTag)
            throw new OperationException($"malformed BER: expected tag 0x{expectedTag:X2} at {pos}");
        pos++;
        int length = buffer[pos++];
        if (length >= 0x80)
        {
            int n = length & 0x7F;
            if (n == 0 || n > 4 || pos + n > buffer.Length)
                throw new OperationException("malformed BER: bad length");
            length = 0;
            for (int i = 0; i < n; i++) length = (length << 8) | buffer[pos++];
        }
        if (length < 0 || pos + length > buffer.Length)
            throw new OperationException("malformed BER: length past the end");
        var content = buffer.AsSpan(pos, length).ToArray();
        pos += length;
        return content;
    }

    private static long SignedValue(byte[] c)
    {
        if (c.Length is 0 or > 8) throw new OperationException("malformed BER: bad integer");
        long v = (sbyte)c[0];
        for (int i = 1; i < c.Length; i++) v = (v << 8) | c[i];
        return v;
    }

    private static ulong UnsignedValue(byte[] c)
    {
        if (c.Length == 0 || c.Length > 9 || (c.Length == 9 && c[0] != 0))
            throw new OperationException("malformed BER: bad unsigned integer");
        ulong v = 0;
        foreach (var b in c) v = (v << 8) | b;
        return v;
    }

    private static ObjectIdentifier DecodeOid(byte[] c)
    {
        var subs = new List<ulong>();
        ulong cur = 0;
        foreach (var b in c)
        {
            cur = (cur << 7) | (uint)(b & 0x7F);
            if ((b & 0x80) == 0) { subs.Add(cur); cur = 0; }
        }
        if (subs.Count == 0 || (c[^1] & 0x80) != 0) throw new OperationException("malformed BER: bad OID");
        var first = subs[0];
        var arcs = new List<uint> { (uint)Math.Min(first / 40, 2), (uint)(first - Math.Min(first / 40, 2) * 40) };
        arcs.AddRange(subs.Skip(1).Select(s => (uint)s));
        try { return new ObjectIdentifier(arcs.ToArray()); }
        catch (ArgumentException ex) { throw new OperationException("malformed BER: " + ex.Message); }
    }
}
