// Stand-in for Lextm.SharpSnmpLib (the NuGet package is not served here): the SNMP data
// types PriraRix.Snmp pattern-matches, with only the members it calls. BER in Ber.cs.
using System.Globalization;
using System.Net;
using System.Text;

namespace Lextm.SharpSnmpLib;

/// <summary>SNMP protocol version as carried in the message header.</summary>
public enum VersionCode
{
    V1 = 0,
    V2 = 1,
    V3 = 3,
}

/// <summary>Any SNMP value; <c>ToString()</c> gives its text.</summary>
public interface ISnmpData
{
}

public sealed class Integer32 : ISnmpData
{
    private readonly int _value;
    internal Integer32(int value) => _value = value;
    public int ToInt32() => _value;
    public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
}

public sealed class OctetString : ISnmpData
{
    private readonly byte[] _raw;
    public OctetString(string text) => _raw = Encoding.UTF8.GetBytes(text);
    internal OctetString(byte[] raw) => _raw = raw;
    public byte[] GetRaw() => _raw;
    public override string ToString() => Encoding.UTF8.GetString(_raw);
}

public sealed class IP : ISnmpData
{
    private readonly IPAddress _address;
    internal IP(byte[] raw) => _address = new IPAddress(raw);
    internal byte[] GetRaw() => _address.GetAddressBytes();
    public override string ToString() => _address.ToString();
}

/// <summary>Base of the unsigned 32-bit application types (Counter32, Gauge32, TimeTicks).</summary>
public abstract class Unsigned32 : ISnmpData
{
    private readonly uint _value;
    private protected Unsigned32(uint value) => _value = value;
    public uint ToUInt32() => _value;
    public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
}

public sealed class Counter32 : Unsigned32 { internal Counter32(uint value) : base(value) { } }
public sealed class Gauge32 : Unsigned32 { internal Gauge32(uint value) : base(value) { } }
public sealed class TimeTicks : Unsigned32 { internal TimeTicks(uint value) : base(value) { } }

public sealed class Counter64 : ISnmpData
{
    private readonly ulong _value;
    internal Counter64(ulong value) => _value = value;
    public ulong ToUInt64() => _value;
    public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
}

public sealed class Null : ISnmpData
{
    public override string ToString() => "Null";
}

public sealed class NoSuchObject : ISnmpData
{
    public override string ToString() => "NoSuchObject";
}

public sealed class NoSuchInstance : ISnmpData
{
    public override string ToString() => "NoSuchInstance";
}

public sealed class EndOfMibView : ISnmpData
{
    public override string ToString() => "EndOfMibView";
}

/// <summary>Dotted object identifier, e.g. <c>1.3.6.1.2.1.1.5.0</c>.</summary>
public sealed class ObjectIdentifier : ISnmpData, IComparable<ObjectIdentifier>
{
    internal uint[] Arcs { get; }

    public ObjectIdentifier(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var parts = text.Trim().TrimStart('.').Split('.');
        var arcs = new uint[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!uint.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out arcs[i]))
                throw new ArgumentException($"'{text}' is not a valid object identifier", nameof(text));
        }
        Arcs = Validate(arcs, text);
    }

    internal ObjectIdentifier(uint[] arcs) => Arcs = Validate(arcs, "");

    private static uint[] Validate(uint[] arcs, string text)
    {
        if (arcs.Length < 2 || arcs[0] > 2 || (arcs[0] < 2 && arcs[1] >= 40))
            throw new ArgumentException($"'{text}' is not a valid object identifier", nameof(text));
        return arcs;
    }

    /// <summary>Lexicographic order of the arcs (the order GET-NEXT walks).</summary>
    public int CompareTo(ObjectIdentifier? other)
    {
        if (other is null) return 1;
        for (int i = 0; i < Math.Min(Arcs.Length, other.Arcs.Length); i++)
            if (Arcs[i] != other.Arcs[i]) return Arcs[i].CompareTo(other.Arcs[i]);
        return Arcs.Length.CompareTo(other.Arcs.Length);
    }

    public override string ToString() => string.Join('.', Arcs);
}

/// <summary>One variable binding: an OID and its value (<see cref="Null"/> in requests).</summary>
public sealed class Variable
{
    public Variable(ObjectIdentifier id) : this(id, new Null()) { }
    internal Variable(ObjectIdentifier id, ISnmpData data)
    {
        Id = id;
        Data = data;
    }

    public ObjectIdentifier Id { get; }
    public ISnmpData Data { get; }
}

/// <summary>The PDU of a v1/v2c message.</summary>
public interface ISnmpPdu
{
    Integer32 ErrorStatus { get; }
    Integer32 ErrorIndex { get; }
    IList<Variable> Variables { get; }
}

/// <summary>A message could not be sent, received or decoded.</summary>
public class OperationException : Exception
{
    public OperationException(string message) : base(message) { }
}
