// Part of the stand-in printer (stubs/Printer): Konica Minolta "Web Connection" (/wcd/...).
// Public-user login (ID cookie), common.xml / top.xml, the address-book JSON API
// (AppReqGetAbbr), abbr.xml, and scan.cgi writes with their progress reply — on an address book
// kept in memory.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PriraRix.Stubs.Printer.Web;

internal sealed class KmWeb
{
    private sealed class Entry
    {
        public int No;
        public string Name = "", AddressKind = "Public", SearchKey = "Other", Mode = "";
        public bool WellUse;
        public string Host = "", Folder = "", User = "", Password = "";
        public int Port;
        public bool Anonymous, Passive, Proxy, Ssl;
    }

    /// <summary>Per login: the h_token its writes must carry and the result of its last finished job.</summary>
    private sealed class Session
    {
        public string Token = PrinterWeb.NewId();
        public XElement? FinishedJob;
    }

    private const string Xml = "text/xml; charset=utf-8";
    private readonly PrinterWebProfile _p;
    private readonly SortedDictionary<int, Entry> _book = new();
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    public KmWeb(PrinterWebProfile profile) => _p = profile;

    public void Map(WebApplication app)
    {
        app.MapGet("/", () => Results.Redirect("/wcd/index.html"));
        app.MapGet("/wcd/index.html", () => Results.Content(
            $"<html><head><title>Web Connection - {PrinterWeb.Html(_p.ProductName)}</title></head><body></body></html>", "text/html"));
        app.MapGet("/wcd/common.xml", Common);
        app.MapGet("/wcd/top.xml", () => Results.Content(new XElement("MFP",
            new XElement("Service", new XElement("Setting",
                new XElement("AuthSetting",
                    new XElement("AuthMode", new XElement("AuthType", "None")),
                    new XElement("TrackMode", new XElement("TrackType", "None"))),
                new XElement("PswcForm", "HtmlFlash")))).ToString(), Xml));
        app.MapPost("/wcd/ulogin.cgi", (Delegate)Login);
        app.MapPost("/wcd/api/AppReqGetAbbr", (Delegate)GetAbbr);
        app.MapGet("/wcd/abbr.xml", AbbrXml);
        app.MapPost("/wcd/scan.cgi", (Delegate)Scan);
        app.MapPost("/wcd/progress", Progress);
    }

    private Session? SessionOf(HttpContext ctx) =>
        ctx.Request.Cookies.TryGetValue("ID", out var id) && _sessions.TryGetValue(id, out var s) ? s : null;

    private IResult Common(HttpContext ctx)
    {
        bool loggedIn = SessionOf(ctx) is not null;
        return Results.Content(new XElement("MFP",
            new XElement("AuthUserName", loggedIn ? "Public" : ""),
            new XElement("LoginMode", loggedIn ? "PublicUser" : ""),
            new XElement("ScanFunctionEnable", "true"),
            new XElement("ReqClientAddr", PrinterWeb.ClientIp(ctx)),
            new XElement("ReqHostIpAddr", PrinterWeb.HostIp(ctx)),
            new XElement("System",
                new XElement("ProductName", _p.ProductName),
                new XElement("SerialNumber", _p.Serial))).ToString(), Xml);
    }

    private async Task<IResult> Login(HttpContext ctx)
    {
        var form = await ctx.Request.ReadFormAsync();
        if (form["func"] != "PSL_LP0_TOP" || form["publicuser"] != "true")
            return Results.Content("<html><body>Login failed</body></html>", "text/html");
        string id = PrinterWeb.NewId();
        _sessions[id] = new Session();
        ctx.Response.Cookies.Append("ID", id, new CookieOptions { Path = "/" });
        PrinterWeb.Log("km", $"public user logged in from {PrinterWeb.ClientIp(ctx)}");
        return Results.Content("<html><body><script>location.href='/wcd/spa_main.html';</script></body></html>", "text/html");
    }

    private async Task<IResult> GetAbbr(HttpContext ctx)
    {
        var s = SessionOf(ctx);
        if (s is null)
            return Results.Json(new JsonObject { ["MFP"] = new JsonObject { ["Result"] = Result("Nack", "AuthError", "login required") } });
        var req = await JsonNode.ParseAsync(ctx.Request.Body);
        var range = req?["AbbrListCondition"]?["ObtainCondition"]?["OffsetRange"];
        int start = Math.Max(1, (int?)range?["Start"] ?? 1), length = Math.Max(1, (int?)range?["Length"] ?? 50);
        var rows = new JsonArray();
        lock (_book)
            foreach (var e in _book.Values.Skip(start - 1).Take(length)) rows.Add(ToJson(e));
        return Results.Json(new JsonObject
        {
            ["MFP"] = new JsonObject
            {
                ["Result"] = Result("Ack", "", ""),
                ["Token"] = s.Token,
                ["AbbrList"] = new JsonObject { ["ArraySize"] = rows.Count, ["Abbr"] = rows },
            },
        });
    }

    private IResult AbbrXml(HttpContext ctx)
    {
        if (SessionOf(ctx) is null)
            return Results.Content("<html><body>Login required</body></html>", "text/html");
        XElement list;
        lock (_book) list = new XElement("AbbrList", _book.Values.Select(e => ToXml(ToJson(e), "Abbr")));
        return Results.Content(new XElement("MFP", new XElement("Service", new XElement("Setting",
            new XElement("Address", list)))).ToString(), Xml);
    }

    private async Task<IResult> Scan(HttpContext ctx)
    {
        var s = SessionOf(ctx);
        var f = await ctx.Request.ReadFormAsync();
        string Get(string k) => f[k].ToString();
        if (s is null) return Nack("AuthError", "login required");
        if (Get("h_token") != s.Token) return Nack("InvalidToken", "h_token does not match the session");

        string func = Get("func");
        lock (_book)
        {
            if (func == "PSL_C_ABR_DEL")
            {
                if (!int.TryParse(Get("C_ABR_H_NUM"), out int del) || !_book.Remove(del))
                    return Nack("NotFound", $"abbr {Get("C_ABR_H_NUM")} does not exist");
                PrinterWeb.Log("km", $"deleted #{del}");
            }
            else if (func is "PSL_C_A_FTP_PTR" or "PSL_C_A_DAV_PTR")
            {
                bool create = Get("H_NUM") == "new";
                Entry e;
                if (create)
                {
                    e = new Entry { No = Enumerable.Range(1, 2000).First(n => !_book.ContainsKey(n)) };
                }
                else if (!int.TryParse(Get("H_NUM"), out int no) || !_book.TryGetValue(no, out e!))
                {
                    return Nack("NotFound", $"abbr {Get("H_NUM")} does not exist");
                }
                if (string.IsNullOrWhiteSpace(Get("T_NAM"))) return Nack("InvalidName", "name is empty");
                if (string.IsNullOrWhiteSpace(Get("T_HOS"))) return Nack("InvalidHost", "host is empty");
                bool ftp = func == "PSL_C_A_FTP_PTR";
                e.Name = Get("T_NAM");
                e.AddressKind = Get("H_AKI") is { Length: > 0 } k ? k : "Public";
                e.SearchKey = Get("S_SER");
                e.WellUse = Get("C_WEL") == "on";
                e.Mode = ftp ? "Ftp" : "WebDav";
                e.Host = Get("T_HOS");
                e.Folder = Get("T_DIR");
                e.User = Get("T_LOG");
                e.Port = int.TryParse(Get("T_POR"), out int port) ? port : (ftp ? 21 : 80);
                e.Password = Get("P_PAS");
                e.Anonymous = ftp && Get("S_ANO") == "true";
                e.Passive = ftp && Get("S_PAS") == "true";
                e.Proxy = ftp ? Get("S_PRX") == "true" : Get("S_PRX") == "On";
                e.Ssl = !ftp && Get("S_SSL") == "On";
                _book[e.No] = e;
                PrinterWeb.Log("km", $"{(create ? "created" : "updated")} #{e.No} '{e.Name}' {e.Mode} {e.Host}:{e.Port}{e.Folder} user={e.User}");
            }
            else
            {
                return Nack("InvalidFunc", "unknown func " + func);
            }
        }
        // The job is done; the page asks the browser to poll /wcd/progress for its result.
        s.FinishedJob = new XElement("MFP", new XElement("Result", new XElement("ResultInfo", "Ack")),
            new XElement("RedirectUrl", "void"));
        return Results.Content(new XElement("MFP", new XElement("Redirect", "progress"),
            new XElement("RedirectUrl", "progress")).ToString(), Xml);
    }

    /// <summary>Hands out the finished job once; with no job pending the device answers HTTP 500.</summary>
    private IResult Progress(HttpContext ctx)
    {
        var s = SessionOf(ctx);
        var job = s?.FinishedJob;
        if (s is null || job is null) return Results.StatusCode(500);
        s.FinishedJob = null;
        return Results.Content(job.ToString(), Xml);
    }

    private static IResult Nack(string details, string description) =>
        Results.Content(new XElement("MFP", new XElement("Result",
            new XElement("ResultInfo", "Nack"),
            new XElement("ErrorDetails", details),
            new XElement("ErrorDescription", description))).ToString(), Xml);

    private static JsonObject Result(string info, string details, string description) => new()
    {
        ["ResultInfo"] = info, ["ErrorDetails"] = details, ["ErrorDescription"] = description,
    };

    private static string B(bool b) => b ? "true" : "false";

    private static JsonObject ToJson(Entry e)
    {
        var mode = e.Mode == "Ftp"
            ? new JsonObject
            {
                ["Address"] = e.Host, ["PortNo"] = e.Port.ToString(), ["User"] = e.User, ["Folder"] = e.Folder,
                ["Anonymous"] = B(e.Anonymous), ["Passive"] = B(e.Passive), ["Proxy"] = B(e.Proxy),
                ["PasswordExist"] = B(e.Password.Length > 0),
            }
            : new JsonObject
            {
                ["Address"] = e.Host, ["PortNo"] = e.Port.ToString(), ["User"] = e.User, ["Folder"] = e.Folder,
                ["Ssl"] = B(e.Ssl), ["Proxy"] = B(e.Proxy), ["PasswordExist"] = B(e.Password.Length > 0),
            };
        return new JsonObject
        {
            ["AbbrNo"] = e.No.ToString(),
            ["Name"] = e.Name,
            ["AddressKind"] = e.AddressKind,
            ["SearchKey"] = e.SearchKey,
            ["WellUse"] = B(e.WellUse),
            ["Furigana"] = "",
            ["Language"] = "Other",
            ["SendConfiguration"] = new JsonObject
            {
                ["AddressInfo"] = new JsonObject
                {
                    ["SendMode"] = e.Mode,
                    [e.Mode == "Ftp" ? "FtpServerMode" : "WebDavMode"] = mode,
                },
            },
        };
    }

    /// <summary>The same row as XML (abbr.xml carries the JSON API's fields as elements).</summary>
    private static XElement ToXml(JsonNode node, string name) => node is JsonObject o
        ? new XElement(name, o.Select(kv => ToXml(kv.Value!, kv.Key)))
        : new XElement(name, node.ToString());
}
