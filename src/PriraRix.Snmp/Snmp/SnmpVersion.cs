namespace PriraRix.Snmp.Snmp;

/// <summary>
/// SNMP 버전
/// </summary>
public enum SnmpVersion
{
    V1 = 0,
    V2c = 1,
    /// <summary>
    /// Jumps to 3, not 2, because the values follow the SNMP message version field.
    /// </summary>
    V3 = 3
}
