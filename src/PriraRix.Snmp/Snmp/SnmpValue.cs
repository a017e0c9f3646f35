using System.Globalization;
using System.Text;

namespace PriraRix.Snmp.Snmp;

/// <summary>One (OID, value) pair returned by <see cref="SnmpClient"/>.</summary>
public sealed record SnmpVarBind(string Oid, SnmpValue Value);

/// <summary>
/// Typed SNMP value. <see cref="AsString"/> gives numbers as invariant decimal
/// (OidExpression parses them with long.TryParse) and octet strings as text.
/// </summary>
public abstract record SnmpValue
{
    public abstract string AsString();
}

public sealed record SnmpInt(int Value) : SnmpValue
{
    public override string AsString() => Value.ToString(CultureInfo.InvariantCulture);
}

public sealed record SnmpOctetString(byte[] Value) : SnmpValue
{
    public override string AsString() => Encoding.UTF8.GetString(Value);
}

public sealed record SnmpOid(string Value) : SnmpValue
{
    public override string AsString() => Value;
}

public sealed record SnmpIpAddress(string Value) : SnmpValue
{
    public override string AsString() => Value;
}

public sealed record SnmpCounter32(uint Value) : SnmpValue
{
    public override string AsString() => Value.ToString(CultureInfo.InvariantCulture);
}

public sealed record SnmpGauge32(uint Value) : SnmpValue
{
    public override string AsString() => Value.ToString(CultureInfo.InvariantCulture);
}

public sealed record SnmpTimeTicks(uint Value) : SnmpValue
{
    public override string AsString() => Value.ToString(CultureInfo.InvariantCulture);
}

public sealed record SnmpCounter64(ulong Value) : SnmpValue
{
    public override string AsString() => Value.ToString(CultureInfo.InvariantCulture);
}

public sealed record SnmpNull : SnmpValue
{
    public override string AsString() => "";
}

/// <summary>
/// v2c exception value in a response (noSuchObject / noSuchInstance / endOfMibView) —
/// a value, not a System.Exception. Carries no text.
/// </summary>
public sealed record SnmpException : SnmpValue
{
    public static readonly SnmpException NoSuchObject = new("noSuchObject");
    public static readonly SnmpException NoSuchInstance = new("noSuchInstance");
    public static readonly SnmpException EndOfMibView = new("endOfMibView");

    private SnmpException(string name) => Name = name;

    public string Name { get; }

    public override string AsString() => "";
}
