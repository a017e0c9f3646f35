using System.Text;
using System.Xml.Linq;

namespace PriraRix.Mfp.Core;

/// <summary>
/// Drives KM redirect / progress polling loops.
///
/// An XML response can carry a <c>&lt;RedirectUrl&gt;</c> element telling the
/// UI to navigate. Notable values:
///   "void"     — returned as-is
///   "progress" / "waitmsg" — keep polling /wcd/progress; an HTTP 500 from it
///                signals completion and is reported as "completed"
///   a path     — fetched from /wcd/ directly
///
/// Without <c>RedirectUrl</c>, a <c>&lt;Redirect&gt;</c> value other than
/// "progress" / "waitmsg" is returned as the final redirect.
/// </summary>
public static class RedirectPoller
{
    public static async Task<(byte[] body, string? finalRedirect)> DriveAsync(
        MfpClient client,
        byte[] body,
        int maxPolls = 80,
        int intervalMs = 150,
        CancellationToken ct = default)
    {
        int iter = 0;
        while (iter < maxPolls)
        {
            XDocument doc;
            try
            {
                doc = XDocument.Parse(Encoding.UTF8.GetString(body));
            }
            catch (System.Xml.XmlException)
            {
                // not XML — probably final HTML, return as-is
                return (body, null);
            }

            string redirect = (doc.Descendants("RedirectUrl").FirstOrDefault()?.Value ?? "").Trim();
            if (string.IsNullOrEmpty(redirect))
            {
                // Device may also signal a path under <Redirect>
                string plainRedirect = (doc.Descendants("Redirect").FirstOrDefault()?.Value ?? "").Trim();
                if (!string.IsNullOrEmpty(plainRedirect)
                    && plainRedirect != "progress"
                    && plainRedirect != "waitmsg")
                {
                    return (body, plainRedirect);
                }
                return (body, null);
            }

            if (redirect == "void")
            {
                return (body, redirect);
            }

            if (redirect == "progress" || redirect == "waitmsg")
            {
                await Task.Delay(intervalMs, ct);
                try
                {
                    body = await client.PostFormAsync(
                        "/wcd/progress",
                        new Dictionary<string, string>(),
                        ct);
                }
                catch (MfpException ex) when (ex.Message.Contains("HTTP 500"))
                {
                    return (body, "completed");
                }
            }
            else
            {
                body = await client.RequestAsync(
                    "/wcd/" + redirect,
                    referer: "/wcd/spa_main.html",
                    ct: ct);
                return (body, redirect);
            }

            iter++;
        }
        throw new MfpException("MFP polling exceeded max iterations waiting for completion");
    }
}

/// <summary>
/// The 10 search-button keys, in display order.
/// </summary>
public static class SearchKeys
{
    public const string Abc = "Abc";
    public const string Def = "Def";
    public const string Ghi = "Ghi";
    public const string Jkl = "Jkl";
    public const string Mno = "Mno";
    public const string Pqrs = "Pqrs";
    public const string Tuv = "Tuv";
    public const string Wxyz = "Wxyz";
    public const string Etc = "Etc";
    public const string Other = "Other";

    /// <summary>Display order.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Abc, Def, Ghi, Jkl, Mno, Pqrs, Tuv, Wxyz, Etc, Other,
    };

    /// <summary>Human-readable tab name for buttons and error messages.</summary>
    public static readonly IReadOnlyDictionary<string, string> Labels =
        new Dictionary<string, string>
        {
            [Abc] = "ABC",
            [Def] = "DEF",
            [Ghi] = "GHI",
            [Jkl] = "JKL",
            [Mno] = "MNO",
            [Pqrs] = "PQRS",
            [Tuv] = "TUV",
            [Wxyz] = "WXYZ",
            [Etc] = "기호/기타",
            [Other] = "etc",
        };

    /// <summary>True when <paramref name="key"/> is one of the 10 canonical keys.</summary>
    public static bool IsValid(string key) => All.Contains(key);

    /// <summary>Returns a valid key, defaulting to <see cref="Other"/> for anything else.</summary>
    public static string Coerce(string? key) =>
        string.IsNullOrEmpty(key) || !All.Contains(key) ? Other : key;
}
