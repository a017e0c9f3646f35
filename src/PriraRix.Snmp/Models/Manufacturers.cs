/*
 * Holds upper-case manufacturer codes as public const strings; C# copies const values into calling
 * assemblies at build time, so changing one needs those callers rebuilt.
 */
namespace PriraRix.Snmp.Models;

public static class Manufacturers
{
    public const string Cylarel = "CYLAREL";
    public const string Km = "KM";
    public const string Ricoh = "RICOH";
    public const string Brother = "BROTHER";
    public const string Canon = "CANON";
    public const string Dell = "DELL";
    public const string Hp = "HP";
    public const string Kyocera = "KYOCERA";
    public const string Lg = "LG";
    /// <summary>
    /// Only this value differs from its member name written in upper case.
    /// </summary>
    public const string Lexmark = "LXK";
    public const string Muratec = "MURATEC";
    public const string Nrg = "NRG";
    public const string Oki = "OKI";
    public const string Xerox = "XEROX";
    public const string Generic = "GENERIC";
}
