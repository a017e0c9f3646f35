/*
 * Evaluates a colon-separated chain of OIDs and operators against an SNMP client, folding each
 * fetched value into one running string result. A token starting with a digit is fetched through
 * ResolveOneAsync, scaled by an optional '*N' suffix, then merged by Combine using the latest
 * operator token; any other token becomes the current operator. A failed or empty fetch yields "",
 * which Combine ignores, so it leaves the result unchanged.
 */
using PriraRix.Snmp.Snmp;

namespace PriraRix.Snmp;

/// <summary>
/// OID expression evaluator: supports a colon-separated chain of OIDs joined
/// with operators: <c>+  -  /  |  *N</c>.
///
/// ':' segments are split on '*' (treating the right operand as a multiplier N),
/// and '|' acts as a "first non-empty" sentinel.
/// </summary>
public static class OidExpression
{
    public static async Task<string> EvaluateAsync(string expression, SnmpClient snmp, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(expression)) return "";

        var parts = expression.Split(':');
        var current = "";
        var op = "";

        foreach (var raw in parts)
        {
            if (string.IsNullOrEmpty(raw)) continue;

            if (!LooksLikeOid(raw))
            {
                // '|' has special semantics: stop at first non-empty value
                if (raw == "|" && !string.IsNullOrEmpty(current)) break;
                // The operator stays in force for each following OID until another operator token
                // replaces it; before any operator, the first value is simply stored.
                op = raw;
                continue;
            }

            var (oid, multiplier) = SplitMultiplier(raw);
            var value = await ResolveOneAsync(snmp, oid, ct).ConfigureAwait(false);

            // Example: "1.3.6*8" returning "10" gives "80"; a non-numeric value is kept unscaled.
            if (multiplier is { } m && long.TryParse(value, out var asLong))
                value = (asLong * m).ToString();

            Combine(ref current, op, value);
        }

        return current;
    }

    private static bool LooksLikeOid(string token)
        => token.Length > 0 && token[0] >= '0' && token[0] <= '9';

    private static (string Oid, long? Multiplier) SplitMultiplier(string token)
    {
        var star = token.IndexOf('*');
        if (star < 0) return (token, null);
        var left = token[..star];
        // If the text after '*' is not a number, the multiplier is dropped but the suffix is still
        // cut from the OID.
        return long.TryParse(token[(star + 1)..], out var n) ? (left, n) : (left, null);
    }

    private static async Task<string> ResolveOneAsync(SnmpClient snmp, string oid, CancellationToken ct)
    {
        try
        {
            var v = await snmp.GetAsync(oid, ct).ConfigureAwait(false);
            if (v is null || v.Value is SnmpException) return "";
            return v.Value.AsString();
        }
        catch (SnmpProtocolException) { return ""; }
    }

    private static void Combine(ref string current, string op, string incoming)
    {
        if (string.IsNullOrEmpty(incoming)) return;

        switch (op)
        {
            case "+":
                current = (AsLong(current) + AsLong(incoming)).ToString();
                break;
            case "-":
                current = (AsLong(current) - AsLong(incoming)).ToString();
                break;
            case "/":
                var divisor = AsLong(incoming);
                // Division yields a percentage: current 50 and incoming 200 give 50*100/200 = 25;
                // a zero divisor gives 0.
                current = (divisor == 0 ? 0 : AsLong(current) * 100L / divisor).ToString();
                break;
            case "|":
                // already handled in the loop; default-replace as fallback
                current = incoming;
                break;
            default:
                current = incoming;
                break;
        }
    }

    /// <summary>
    /// Non-numeric text counts as 0 in every arithmetic operator.
    /// </summary>
    private static long AsLong(string s) => long.TryParse(s, out var n) ? n : 0;
}
