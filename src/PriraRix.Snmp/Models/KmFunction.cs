/*
 * Combinable bit flags for device functions, with fax variants starting at bit eight.
 */
using System;

namespace PriraRix.Snmp.Models;

[Flags]
internal enum KmFunction : Int64
{
    None = 0,
    Printer = 1 << 0,
    Copy = 1 << 1,
    Scanner = 1 << 2,
    Fax = 1 << 3,
    IFax = 1 << 8,
    SipFax = 1 << 9,
    IpFax = 1 << 10,
}
