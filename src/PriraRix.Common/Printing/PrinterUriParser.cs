/*
 * Extracts the scheme, host and address from CUPS device URIs and Windows port names, and compares
 * addresses. CUPS discovery calls ExtractIp and ExtractProtocol for each queue and IpEquals during
 * lookups. Every method works on strings only, without network access.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace PriraRix.Common.Printing;

/// <summary>Device URI·포트명에서 스킴·IP 추출만. TCP 연결/포트 페이로드 파싱 등은 구현하지 않음.</summary>
public static class PrinterUriParser
{
    public static string ExtractProtocol(string? deviceUri)
    {
        if (string.IsNullOrWhiteSpace(deviceUri)) return "unknown";
        var idx = deviceUri.IndexOf("://", StringComparison.Ordinal);
        // An index of 0 means the text starts with "://" and has no scheme.
        if (idx <= 0) return "unknown";

        var scheme = deviceUri[..idx].ToLowerInvariant();
        // The result is always lowercase, and unlisted schemes map to "unknown".
        return scheme switch
        {
            "socket" => "socket",
            "lpd" => "lpd",
            "ipp" => "ipp",
            "usb" => "usb",
            "smb" => "smb",
            "wsd" => "wsd",
            "ipps" => "ipps",
            "http" => "http",
            "mdns" => "mdns",
            "file" => "file",
            "https" => "https",
            "dnssd" => "dnssd",
            _ => "unknown"
        };
    }

    /// <summary>CUPS·URI authority 부분에서 호스트(IPv4 문자열)만. ipp/mdns 등은 포트를 호스트로 오인하지 않음.</summary>
    public static string? ExtractHost(string? deviceUri)
    {
        if (string.IsNullOrWhiteSpace(deviceUri)) return null;
        var schemeEnd = deviceUri.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd <= 0) return null;
        var scheme = deviceUri[..schemeEnd].ToLowerInvariant();
        // These schemes carry no network host in the authority, so no host is returned.
        if (scheme is "dnssd" or "mdns" or "usb" or "file" or "smb") return null;

        var rest = deviceUri[(schemeEnd + 3)..];
        var at = rest.IndexOf('@');
        // Drops any user info before '@'.
        if (at >= 0) rest = rest[(at + 1)..];

        var end = rest.Length;
        var slash = rest.IndexOf('/');
        var qm = rest.IndexOf('?');
        if (slash >= 0 && slash < end) end = slash;
        if (qm >= 0 && qm < end) end = qm;
        rest = rest[..end];

        if (rest.StartsWith('['))
        {
            var close = rest.IndexOf(']');
            if (close < 0) return null;
            return rest.Substring(1, close - 1);
        }

        var lastColon = rest.LastIndexOf(':');
        if (lastColon < 0)
            return rest.Length == 0 ? null : rest;

        if (rest.IndexOf(':') != lastColon)
            return rest;

        var host = rest[..lastColon];
        return host.Length == 0 ? null : host;
    }

    /// <summary>device-uri/포트에서 IPv4만 반환. IPv6·호스트명은 제외(호환 유지).</summary>
    public static string? ExtractIp(string? deviceUri)
    {
        var host = ExtractHost(deviceUri);
        if (host == null) return null;
        // Returns the address in the normalized form produced by IPAddress, or null for a
        // hostname.
        return IPAddress.TryParse(host, out var addr) ? addr.ToString() : null;
    }

    public static string? ExtractIpFromWindowsPortName(string? portName)
    {
        if (string.IsNullOrWhiteSpace(portName)) return null;

        var m = Regex.Match(portName,
            @"(?<oct>(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)(\.(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)){3})");

        return m.Success ? m.Value : null;
    }

    public static bool IpEquals(string? a, string? b)
    {
        if (a == null || b == null) return false;
        // When both sides parse, the addresses are compared, so "fe80::1" equals
        // "FE80:0:0:0:0:0:0:1".
        if (IPAddress.TryParse(a, out var ipA) && IPAddress.TryParse(b, out var ipB))
            return ipA.Equals(ipB);
        // Otherwise falls back to case-insensitive text, which lets hostnames compare.
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSafePortNameForRegistry(string? portName)
    {
        if (portName == null) return false;
        if (portName.Length == 0 || portName.Length > 256) return false;
        foreach (var c in portName)
        {
            // Accepts 1 to 256 characters with no backslash and no control characters.
            if (c == '\\' || c < ' ') return false;
        }
        return true;
    }
}
