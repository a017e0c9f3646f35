namespace PriraRix.Snmp;

/// <summary>
/// Normalize sysName into the "manufacturer + model" portion by cutting at the
/// first whitespace-delimited token that looks like a serial number or firmware
/// version (long alphanumeric string, or a "v1.2.3"-style version with dots).
/// Mirrors python_old_version/snmp_task.py normalize_printer_model_from_sysname.
/// Each connection/collector layer matches the appropriate manufacturer prefix
/// before calling this; agnostic of vendor.
/// </summary>
public static class SysNameNormalizer
{
    // Length-threshold for the token-head strip: a token is treated as a
    // serial/firmware suffix if it's at least this long, all alphanumeric
    // and carries enough digits to be machine-generated. 12+ char tokens
    // on MFP sysName are essentially always serials.
    private const int MinSerialTokenLength = 12;

    public static string Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        // Trailing NULs are cut after the first Trim, and the text is trimmed again to drop any
        // spaces that sat before them. For example, "Model X \0" becomes "Model X".
        string trimmed = raw.Trim().TrimEnd('\0').Trim();
        string[] parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return string.Empty;

        // The loop starts at 1 so the first token is always kept, even when it looks like a
        // serial.
        for (int i = 1; i < parts.Length; i++)
        {
            if (LooksLikeSerialOrFirmware(parts[i]))
                return string.Join(' ', parts.Take(i));
        }
        // This returns the trimmed text, not a rejoin, so repeated inner spaces survive when
        // nothing is cut.
        return trimmed;
    }

    /// <summary>
    /// Determine if a whitespace-delimited token is a serial number, firmware
    /// version, or device-specific identifier rather than a model name.
    ///
    /// Threshold-based, plus a dot check (dots appear in version strings like
    /// "v1.2.3"). Model names like "SL-M7029ADW" are 11 chars, while
    /// serial-style tokens are 12+ digits/chars.
    /// </summary>
    private static bool LooksLikeSerialOrFirmware(string token)
    {
        if (token.Length == 0) return false;
        if (token.Contains('.')) return true;
        if (token.Length >= MinSerialTokenLength)
        {
            // All-alphanumeric AND at least a third of the characters are digits.
            int digitCount = 0;
            int alnumCount = 0;
            foreach (char c in token)
            {
                if (char.IsLetterOrDigit(c)) alnumCount++;
                if (char.IsDigit(c)) digitCount++;
            }
            // "ABCD12345678" has 12 chars and 8 digits: 24 >= 12, so it counts as a serial. A
            // hyphen fails the alphanumeric count, so the token is kept.
            if (alnumCount == token.Length && digitCount * 3 >= token.Length) return true;
        }
        return false;
    }
}
