// Part of the stand-in printer (stubs/Printer): Cylarel Web Monitor. Admin login with the
// password fixed in the data file (adminPassword), system_info.cgi, and the address book CGI
// (/cgi-bin/address_book.cgi: list / user_search / userreg / user_add / user_edit / user_del)
// answering with the script calls the web pages run: var col_N = new Array(...),
// print_value(...), add_user_result(N) / edit_user_result(N) / del_user_result(N).
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PriraRix.Stubs.Printer.Web;

internal sealed class CylarelWeb
{
    private const string SessionCookie = "cysid";
    private const int MaxEntries = 2000;

    private sealed class Entry
    {
        public int RegNo;
        public string Name = "", Email = "", Fax = "";
        public string NfServer = "", NfPath = "", NfPort = "", NfId = "", NfPwd = "";
        public string FtpServer = "", FtpPath = "", FtpPort = "", FtpMode = "0", FtpId = "", FtpPwd = "";
        public string DavServer = "", DavPath = "", DavPort = "", DavId = "", DavPwd = "";
    }

    private readonly PrinterWebProfile _p;
    private readonly SortedDictionary<int, Entry> _book = new();
    private readonly ConcurrentDictionary<string, bool> _sessions = new();

    public CylarelWeb(PrinterWebProfile profile) => _p = profile;

    public void Map(WebApplication app)
    {
        string title = "Cylarel Web Monitor - " + PrinterWeb.Html(_p.ProductName);
        app.MapGet("/", () => Page($"<title>{title}</title></head><frameset><frame src=\"/eng/main_frame.html\"></frameset>"));
        app.MapGet("/eng/main_frame.html", () => Page($"<title>{title}</title></head><body><h1>{title}</h1></body>"));
        app.MapGet("/eng/login.html", () => Page(
            "<title>Cylarel Web Monitor</title></head><body><form method=\"post\" action=\"/cgi-bin/login.cgi\">" +
            "<input type=\"hidden\" name=\"type\" value=\"login\"><input name=\"tb_user_id\">" +
            "<input type=\"password\" name=\"tb_password\"></form></body>"));
        app.MapPost("/cgi-bin/login.cgi", (Delegate)Login);
        app.MapPost("/cgi-bin/system_info.cgi", (HttpContext ctx) => !LoggedIn(ctx) ? Results.StatusCode(401)
            : Script($"print_value({Args("admin", "Admin", _p.ProductName, _p.Serial, "1", PrinterWeb.ClientIp(ctx), PrinterWeb.HostIp(ctx))});"));
        app.MapPost("/cgi-bin/address_book.cgi", (Delegate)AddressBook);
    }

    private static IResult Page(string rest) =>
        Results.Content("<html><head><meta charset=\"utf-8\">" + rest + "</html>", "text/html; charset=utf-8");

    private static IResult Script(string js) => Page("</head><body><script type=\"text/javascript\">\n" + js + "\n</script></body>");

    /// <summary>print_value arguments: quoted, with \ ' and ; escaped.</summary>
    private static string Args(params string[] values) => string.Join(",", values.Select(v => "'" + PrinterWeb.Js(v) + "'"));

    /// <summary>new Array(...) items: quoted, with \ and ' escaped.</summary>
    private static string Items(IEnumerable<string> values) =>
        string.Join(",", values.Select(v => "'" + v.Replace(@"\", @"\\").Replace("'", @"\'") + "'"));

    private bool LoggedIn(HttpContext ctx) =>
        ctx.Request.Cookies.TryGetValue(SessionCookie, out var id) && _sessions.ContainsKey(id);

    private async Task<IResult> Login(HttpContext ctx)
    {
        var f = await ctx.Request.ReadFormAsync();
        bool ok = f["type"] == "login" && _p.AdminPassword.Length > 0 && f["tb_password"] == _p.AdminPassword;
        PrinterWeb.Log("cylarel", $"admin login from {PrinterWeb.ClientIp(ctx)}: {(ok ? "ok" : "wrong password")}");
        if (!ok) return Script("login_result(1);");
        string id = PrinterWeb.NewId();
        _sessions[id] = true;
        ctx.Response.Cookies.Append(SessionCookie, id, new CookieOptions { Path = "/", HttpOnly = true });
        return Script("login_result(0);");
    }

    private async Task<IResult> AddressBook(HttpContext ctx)
    {
        if (!LoggedIn(ctx)) return Results.StatusCode(401);
        var f = await ctx.Request.ReadFormAsync();
        string Get(string k) => f[k].ToString();
        lock (_book)
        {
            switch (Get("type"))
            {
                case "list": return List(Get);
                case "user_search":
                case "userreg":
                    int.TryParse(Get("type") == "userreg" ? Get("regnono") : Get("val_select"), out int sel);
                    return _book.TryGetValue(sel, out var found)
                        ? Script($"print_value({Detail(found)});")
                        : Script("no_user_result(1);");
                case "user_add":
                    if (Get("tb_name").Trim().Length == 0) return Script("add_user_result(2);");
                    if (_book.Count >= MaxEntries) return Script("add_user_result(3);");
                    int no = int.TryParse(Get("tb_speed_dial_no"), out int want) && want > 0 ? want
                        : Enumerable.Range(1, MaxEntries).First(n => !_book.ContainsKey(n));
                    if (_book.ContainsKey(no)) return Script("add_user_result(4);");
                    var added = new Entry { RegNo = no };
                    Fill(added, Get, true);
                    _book[no] = added;
                    PrinterWeb.Log("cylarel", $"added #{no} {Describe(added)}");
                    return Script("add_user_result(0);");
                case "user_edit":
                    if (!int.TryParse(Get("val_reg_no"), out int regNo) || !_book.TryGetValue(regNo, out var edited))
                        return Script("edit_user_result(4);");
                    if (Get("tb_name").Trim().Length == 0) return Script("edit_user_result(2);");
                    Fill(edited, Get, false);
                    PrinterWeb.Log("cylarel", $"edited #{regNo} {Describe(edited)}");
                    return Script("edit_user_result(0);");
                case "user_del":
                    if (!int.TryParse(Get("val_select"), out int del) || !_book.Remove(del, out var gone))
                        return Script("del_user_result(1);");
                    PrinterWeb.Log("cylarel", $"deleted #{del} '{gone.Name}'");
                    return Script("del_user_result(0);");
                default:
                    return Results.BadRequest();
            }
        }
    }

    /// <summary>List page: total via value_print, then one JS array per column (col_1 = number, col_2 = name, ...).</summary>
    private IResult List(Func<string, string> get)
    {
        IEnumerable<Entry> rows = _book.Values;
        if (get("sb_search") == "name")
            rows = rows.Where(e => e.Name.Contains(get("tb_search_word"), StringComparison.OrdinalIgnoreCase));
        if (get("sb_sort_by") == "name") rows = rows.OrderBy(e => e.Name, StringComparer.Ordinal);
        if (get("sb_sort_type") == "DESC") rows = rows.Reverse();
        var all = rows.ToList();
        int start = int.TryParse(get("val_user_start"), out int s) && s > 0 ? s : 1;
        int count = int.TryParse(get("sb_user_num"), out int c) && c > 0 ? c : 10;
        var page = all.Skip(start - 1).Take(count).ToList();

        var js = new StringBuilder();
        js.Append($"value_print('{all.Count}','{start}');\n");
        void Col(int n, Func<Entry, string> pick) =>
            js.Append($"var col_{n} = new Array({Items(page.Select(pick))});\n");
        Col(1, e => e.RegNo.ToString());
        Col(2, e => e.Name);
        Col(7, e => e.Fax);
        Col(8, e => e.Email);
        Col(9, e => e.NfServer.Length > 0 ? @"\\" + e.NfServer + @"\" + e.NfPath : "");
        Col(10, e => e.FtpServer);
        Col(13, e => e.DavServer);
        return Script(js.ToString());
    }

    /// <summary>print_value arguments of one entry (passwords are shown masked).</summary>
    private static string Detail(Entry e)
    {
        static string Mask(string pwd) => pwd.Length > 0 ? "********" : "";
        return Args(
            e.Name, "", "0", "0", "0", "0", "0", "0", "0", e.Email, e.Fax, e.RegNo.ToString(), "", "", "", "", "",
            e.NfServer, e.NfPort, e.NfPath, e.NfId, Mask(e.NfPwd),
            e.FtpServer, e.FtpPath, e.FtpPort, e.FtpId, Mask(e.FtpPwd),
            e.DavServer, e.DavPath, e.DavPort, e.DavId, Mask(e.DavPwd),
            e.FtpMode);
    }

    /// <summary>Copy a user_add / user_edit form into an entry. On edit a password changes only with change_*_pwd=1.</summary>
    private static void Fill(Entry e, Func<string, string> get, bool add)
    {
        string Pwd(string field, string change, string old) => add || get(change) == "1" ? get(field) : old;
        e.Name = get("tb_name");
        e.Email = get("tb_email_addr");
        e.Fax = get("tb_fax_num");
        e.NfServer = get("tb_nf_server"); e.NfPath = get("tb_nf_path"); e.NfPort = get("tb_nf_port_num");
        e.NfId = get("tb_nf_id"); e.NfPwd = Pwd("tb_nf_pwd", "change_nf_pwd", e.NfPwd);
        e.FtpServer = get("tb_ftp_server"); e.FtpPath = get("tb_ftp_path"); e.FtpPort = get("tb_ftp_port_num");
        e.FtpMode = get("sb_ftp_mode"); e.FtpId = get("tb_ftp_id"); e.FtpPwd = Pwd("tb_ftp_pwd", "change_ftp_pwd", e.FtpPwd);
        e.DavServer = get("tb_webdav_server"); e.DavPath = get("tb_webdav_path"); e.DavPort = get("tb_webdav_port_num");
        e.DavId = get("tb_webdav_id"); e.DavPwd = Pwd("tb_webdav_pwd", "change_webdav_pwd", e.DavPwd);
    }

    private static string Describe(Entry e) =>
        $"'{e.Name}' " + (e.DavServer.Length > 0 ? $"WebDAV {e.DavServer}:{e.DavPort}{e.DavPath} user={e.DavId}"
            : e.FtpServer.Length > 0 ? $"FTP {e.FtpServer}:{e.FtpPort}{e.FtpPath} user={e.FtpId}"
            : e.NfServer.Length > 0 ? $@"SMB \\{e.NfServer}\{e.NfPath}" : "(no destination)");
}
