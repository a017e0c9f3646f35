using System;

namespace PriraRix.Snmp.Models;

/// <summary>
/// 프린터 기능 플래그
/// </summary>
[Flags]
public enum PrinterFunction : long
{
    None = 0,
    Printer = 1<< 0,
    Scanner = 1 << 1,
    Fax = 1 << 2,
    /// <summary>
    /// Copy is bit 3 here but bit 1 in KmFunction, so convert flag by flag, not by casting.
    /// </summary>
    Copy = 1 << 3,
    Restrict = 1 << 8,
    Storage = 1 << 9
}
