/*
 * Turns a display name into a CUPS queue name made of letters, digits, '_' and '-'. A numeric
 * suffix is added when the name is held by another printer's queue or already reserved. The chosen
 * name is added to the reserved set so later calls in the same batch avoid it.
 */
using System.Text;

namespace PriraRix.Common.Printing;

/// <summary>CUPS 큐 이름 — printer-name-requested-requirement="words" 규칙</summary>
public static class CupsQueueNaming
{
    public static string Sanitize(string? name)
    {
        // Whitespace becomes '_', other symbols are dropped and edge underscores are trimmed, so
        // "HP 4F (Main)" becomes "HP_4F_Main".
        var sb = new StringBuilder((name ?? "").Length);
        foreach (var c in name ?? "")
        {
            if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                sb.Append(c);
            else if (char.IsWhiteSpace(c))
                sb.Append('_');
        }
        var s = sb.ToString().Trim('_');
        return string.IsNullOrEmpty(s) ? "CylarelPrinter" : s;
    }

    /// <summary>
    /// 표시 이름으로 큐 이름을 정하고, 다른 프린터와 겹치면 _2, _3…을 붙임.
    /// </summary>
    public static string Resolve(
        string displayName,
        IEnumerable<InstalledPrinter> existing,
        ISet<string>? reserved = null)
    {
        var disp = (displayName ?? "").Trim();
        var baseName = Sanitize(disp);
        var taken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in existing ?? Enumerable.Empty<InstalledPrinter>())
        {
            if (string.IsNullOrWhiteSpace(p.Name)) continue;
            taken[p.Name.Trim()] = p.DisplayLabel.Trim();
        }

        bool Free(string candidate)
        {
            if (reserved != null && reserved.Contains(candidate)) return false;
            if (!taken.TryGetValue(candidate, out var label)) return true;
            // A taken name still counts as free when its owner shows the same display label, so
            // reinstalling the same printer reuses its queue.
            return string.Equals(label, disp, StringComparison.OrdinalIgnoreCase);
        }

        var name = baseName;
        // Tries the base name, then _2, _3 and so on up to _999.
        for (var n = 2; !Free(name) && n < 1000; n++)
            name = $"{baseName}_{n}";

        reserved?.Add(name);
        return name;
    }
}
