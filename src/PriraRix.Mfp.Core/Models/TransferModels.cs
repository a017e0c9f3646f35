/*
 * Immutable records describing FTP and WebDAV transfer destinations; callers supply name and host,
 * and every other setting falls back to a default.
 */
namespace PriraRix.Mfp.Core.Models;

public sealed record FtpInput(string Name, string Host, int Port=21, string Folder="/", string User="",
 string Password="", bool Anonymous=false, bool Passive=false, bool Proxy=false, string SearchKey="Other", bool WellUse=false, string AddressKind="Public");

/// <summary>
/// Defaults to port 80 with Ssl off.
/// </summary>
public sealed record WebDavInput(string Name, string Host, int Port=80, string Folder="/", string User="",
 string Password="", bool Ssl=false, bool Proxy=false, string SearchKey="Other", bool WellUse=false, string AddressKind="Public");
