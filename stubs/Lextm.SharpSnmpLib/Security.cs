// Stand-in for Lextm.SharpSnmpLib (the NuGet package is not served here).
namespace Lextm.SharpSnmpLib.Security;

/// <summary>SNMP v3 users. v1/v2c parsing (all that is used here) needs none.</summary>
public sealed class UserRegistry
{
}
