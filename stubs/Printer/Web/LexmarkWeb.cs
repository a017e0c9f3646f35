// Part of the stand-in printer (stubs/Printer): Lexmark Embedded Web Server with the Scan Center
// app (/esf/prtappauth/ssa/config, actions main / profile / destination). Shortcuts (workflow
// profiles) and network destinations live in memory; forms go out as {name, value} trees with a
// pageInfo.saveURL and come back as JSON-valued form fields (previousData / newData / ...).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PriraRix.Stubs.Printer.Web;

internal sealed class LexmarkWeb
{
    private const string ConfigPath = "/esf/prtappauth/ssa/config";
    private static readonly string[] TypeLabels = ["SMB", "FTP", "SFTP"];

    private sealed class Dest
    {
        public string Guid = "", Name = "", Address = "", AuthOption = "0", User = "", Password = "", Domain = "";
        public int Type = 1, Port = 21;
        public bool Passive = true, IndexFile;
    }

    private sealed class Shortcut
    {
        public string Guid = "", Name = "";
        public int Number;
        public bool DisplayInPanel, StartScanOnLaunch, ConfirmEtask = true, ConfirmPrint = true;
        public List<string> Dests = new();
    }

    private readonly PrinterWebProfile _p;
    private readonly object _gate = new();
    private readonly List<Dest> _dests = new();
    private readonly Dictionary<string, Shortcut> _shortcuts = new();
    private readonly Dictionary<string, Shortcut> _drafts = new();

    public LexmarkWeb(PrinterWebProfile profile) => _p = profile;

    public void Map(WebApplication app)
    {
        app.Use((ctx, next) => { ctx.Response.Headers.Server = "Lexmark_Web_Server"; return next(ctx); });
        app.MapGet("/", () => Results.Content(
            $"<html><head><title>Lexmark {PrinterWeb.Html(_p.ProductName)}</title></head>" +
            "<body><div id=\"ews-app\">Embedded Web Server</div></body></html>", "text/html"));
        app.MapGet("/auth/v1/info", (HttpContext ctx) => Results.Json(new JsonObject
        {
            ["userName"] = "", ["loginMode"] = "Guest", ["productName"] = _p.ProductName,
            ["serialNumber"] = _p.Serial, ["scanEnabled"] = true,
            ["clientIp"] = PrinterWeb.ClientIp(ctx), ["hostIp"] = PrinterWeb.HostIp(ctx),
        }));
        app.MapMethods(ConfigPath, ["GET", "POST"], (Delegate)Config);
    }

    private async Task<IResult> Config(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        string action = q["action"].ToString();
        if (HttpMethods.IsGet(ctx.Request.Method))
            lock (_gate) return action == "main" ? Json(Main()) : Results.NotFound();

        IFormCollection form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
        JsonNode? F(string key) => form[key].ToString() is { Length: > 0 } v ? JsonNode.Parse(v) : null;
        lock (_gate)
        {
            JsonObject reply = (action, q["de_network"].ToString()) switch
            {
                ("profile", "add") => new JsonObject { ["settings"] = new JsonArray(DestTable()) },
                ("profile", _) when q["shortcuttabledata"] == "yes" => ShortcutTable(),
                ("profile", _) when q["delete"] == "yes" => DeleteShortcuts(F("wfguids")),
                ("profile", _) when q["edit"] == "yes" => _shortcuts.TryGetValue(q["wfuid"].ToString(), out var sc)
                    ? ProfileForm(sc) : Error("shortcut not found"),
                ("profile", _) when q["save"] == "yes" => SaveProfile(q["wfuid"].ToString(), F("newData")),
                ("profile", _) => AddProfile(),
                ("destination", "add") => NewDestForm(F("previousData"), F("dataHasChanged")),
                ("destination", "edit") => _dests.Find(d => d.Guid == form["wfuid"].ToString()) is { } ed
                    ? DestForm(ed, ConfigPath + "?action=destination&de_network=save&wfuid=" + ed.Guid)
                    : Error("destination not found"),
                ("destination", "save") => SaveDest(q["wfuid"].ToString(),
                    q["fromshortcut"] == "true" ? q["profile"].ToString() : null, F("newData")),
                ("destination", "delete") => DeleteDests(F("wfguids")),
                _ => Error("unknown request"),
            };
            return Json(reply);
        }
    }

    private static IResult Json(JsonObject o) => Results.Content(o.ToJsonString(), "application/json");

    private static JsonObject Error(string description) => new() { ["status"] = "error", ["description"] = description };

    private static JsonObject Success() => new() { ["status"] = "success", ["description"] = "" };

    private static JsonObject Item(string name, JsonNode? value) => new() { ["name"] = name, ["value"] = value };

    /// <summary>Every {name, value} pair with a scalar value in a form tree.</summary>
    private static Dictionary<string, string> Values(JsonNode? node, Dictionary<string, string>? acc = null)
    {
        acc ??= new();
        if (node is JsonArray arr) foreach (var i in arr) Values(i, acc);
        if (node is JsonObject obj)
        {
            foreach (var kv in obj) Values(kv.Value, acc);
            if (obj["name"]?.ToString() is { Length: > 0 } n && obj["value"] is JsonValue v) acc[n] = v.ToString();
        }
        return acc;
    }

    // ---- shortcuts (workflow profiles) ----

    private JsonObject AddProfile()
    {
        var sc = new Shortcut { Guid = Guid.NewGuid().ToString() };
        _drafts[sc.Guid] = sc;
        return ProfileForm(sc);
    }

    private JsonObject ProfileForm(Shortcut sc) => new()
    {
        ["wfguid"] = sc.Guid,
        ["pageInfo"] = new JsonObject
        {
            ["title"] = "Shortcut", ["saveURL"] = ConfigPath + "?action=profile&save=yes&wfuid=" + sc.Guid,
        },
        ["settings"] = new JsonArray(
            new JsonObject
            {
                ["displayType"] = "group", ["name"] = "wf_workflow",
                ["items"] = new JsonArray(
                    Item("wf_workflow_name", sc.Name),
                    Item("wf_workflow_number", sc.Number.ToString()),
                    Item("wf_workflow_displayInPanel", sc.DisplayInPanel),
                    Item("wf_workflow_startScanOnLaunch", sc.StartScanOnLaunch),
                    Item("tf_confirm_etask", sc.ConfirmEtask),
                    Item("tf_confirm_print", sc.ConfirmPrint)),
            },
            DestTable(sc.Dests)),
    };

    private JsonObject SaveProfile(string guid, JsonNode? newData)
    {
        bool draft = _drafts.TryGetValue(guid, out var sc);
        if (!draft && !_shortcuts.TryGetValue(guid, out sc)) return Error("shortcut not found");
        var v = Values(newData?["settings"]);
        string name = v.GetValueOrDefault("wf_workflow_name", sc!.Name);
        if (string.IsNullOrWhiteSpace(name)) return Error("shortcut name is required");
        int number = int.TryParse(v.GetValueOrDefault("wf_workflow_number"), out int n) ? n : sc.Number;
        if (number == 0) number = sc.Number > 0 ? sc.Number : Enumerable.Range(1, 99999).First(x => _shortcuts.Values.All(s => s.Number != x));
        if (_shortcuts.Values.Any(s => s.Guid != guid && s.Number == number)) return Error($"shortcut number {number} is in use");
        if (sc.Dests.Count == 0 || sc.Dests.Any(g => _dests.All(d => d.Guid != g)))
            return Error("#0 FOREIGN KEY constraint failed: shortcut has no valid destination");
        sc.Name = name;
        sc.Number = number;
        sc.DisplayInPanel = v.GetValueOrDefault("wf_workflow_displayInPanel") == "true";
        sc.StartScanOnLaunch = v.GetValueOrDefault("wf_workflow_startScanOnLaunch") == "true";
        sc.ConfirmEtask = v.GetValueOrDefault("tf_confirm_etask") == "true";
        sc.ConfirmPrint = v.GetValueOrDefault("tf_confirm_print") == "true";
        _drafts.Remove(guid);
        _shortcuts[guid] = sc;
        PrinterWeb.Log("lexmark", $"{(draft ? "created" : "updated")} shortcut #{number} '{name}' → {string.Join(", ", sc.Dests.Select(DestText))}");
        var ok = Success();
        ok["wfguid"] = guid;
        ok["shortcutNumber"] = number;
        return ok;
    }

    private JsonObject DeleteShortcuts(JsonNode? guids)
    {
        foreach (var g in (guids as JsonArray ?? new JsonArray()).Select(x => x?.ToString() ?? ""))
        {
            if (!_shortcuts.Remove(g, out var sc)) return Error($"shortcut {g} not found");
            PrinterWeb.Log("lexmark", $"deleted shortcut #{sc.Number} '{sc.Name}'");
        }
        return Success();
    }

    private JsonObject ShortcutTable() => new()
    {
        ["responseData"] = new JsonObject
        {
            ["tableData"] = new JsonArray(_shortcuts.Values.OrderBy(s => s.Number).Select(s => (JsonNode)new JsonObject
            {
                ["wfguid"] = s.Guid,
                ["shortcutnum"] = new JsonObject { ["value"] = "#" + s.Number },
                ["name"] = new JsonObject { ["value"] = s.Name },
                ["destinations"] = new JsonArray(s.Dests.Select((g, i) => (JsonNode)new JsonObject
                {
                    ["count"] = (i + 1).ToString(),
                    ["value"] = _dests.Find(d => d.Guid == g) is { } d ? TypeLabels[d.Type] : "",
                }).ToArray()),
                ["searchData"] = s.Name + " " + string.Join(" ", s.Dests.Select(DestText)),
            }).ToArray()),
        },
    };

    // ---- network destinations ----

    private JsonObject NewDestForm(JsonNode? previousData, JsonNode? changed)
    {
        string guid = previousData?["wfguid"]?.ToString() ?? "";
        if (!_drafts.TryGetValue(guid, out var sc) && !_shortcuts.TryGetValue(guid, out sc))
            return Error("no shortcut in progress");
        foreach (var c in changed?["page"] as JsonArray ?? new JsonArray())
            if (c?["id"]?.ToString() == "wf_workflow_name") sc.Name = c["value"]?.ToString() ?? sc.Name;
        var d = new Dest { Guid = Guid.NewGuid().ToString() };
        return DestForm(d, ConfigPath + "?action=destination&de_network=save&fromshortcut=true&wfuid=" + d.Guid + "&profile=" + guid);
    }

    private static JsonObject DestForm(Dest d, string saveUrl) => new()
    {
        ["pageInfo"] = new JsonObject { ["title"] = "Network", ["saveURL"] = saveUrl },
        ["settings"] = new JsonArray(new JsonObject
        {
            ["displayType"] = "group", ["name"] = "de_network",
            ["items"] = new JsonArray(
                Item("de_network_guid", d.Guid),
                Item("de_network_connectionType", d.Type.ToString()),
                Item("de_network_displayName", d.Name),
                Item("de_network_address", d.Address),
                Item("de_network_port", d.Port.ToString()),
                Item("de_network_passiveMode", d.Passive),
                Item("de_network_authoption", d.AuthOption),
                Item("de_network_domain", d.Domain),
                Item("de_network_username", d.User),
                Item("de_network_password", ""),
                Item("de_network_enable_index_file", d.IndexFile)),
        }),
    };

    private JsonObject SaveDest(string guid, string? profile, JsonNode? newData)
    {
        var v = Values(newData?["settings"]);
        string Get(string k) => v.GetValueOrDefault(k, "");
        if (!int.TryParse(Get("de_network_connectionType"), out int type) || type is < 0 or > 2)
            return Error("invalid connection type");
        if (string.IsNullOrWhiteSpace(Get("de_network_displayName"))) return Error("display name is required");
        if (!Get("de_network_address").StartsWith(@"\\")) return Error(@"address must look like \\host\folder");
        if (Get("de_network_authoption") == "3" && Get("de_network_username").Length == 0)
            return Error("authoption 3 requires a user name");
        var d = _dests.Find(x => x.Guid == guid);
        bool create = d is null;
        if (create && _dests.Any(x => x.Name == Get("de_network_displayName")))
            return Error("#0 FOREIGN KEY constraint failed: destination name in use");
        Shortcut? sc = null;
        if (profile is not null && !_drafts.TryGetValue(profile, out sc) && !_shortcuts.TryGetValue(profile, out sc))
            return Error("no shortcut in progress");
        if (d is null) _dests.Add(d = new Dest { Guid = guid });
        d.Type = type;
        d.Name = Get("de_network_displayName");
        d.Address = Get("de_network_address");
        d.Port = int.TryParse(Get("de_network_port"), out int port) ? port : 21;
        d.Passive = Get("de_network_passiveMode") == "true";
        d.AuthOption = Get("de_network_authoption");
        d.Domain = Get("de_network_domain");
        d.User = Get("de_network_username");
        if (Get("de_network_password").Length > 0 || d.AuthOption != "3") d.Password = Get("de_network_password");
        d.IndexFile = Get("de_network_enable_index_file") == "true";
        PrinterWeb.Log("lexmark", $"{(create ? "created" : "updated")} destination {DestText(d.Guid)} user={d.User}");
        var ok = Success();
        if (sc is not null)
        {
            if (!sc.Dests.Contains(d.Guid)) sc.Dests.Add(d.Guid);
            ok["newData"] = ProfileForm(sc);
        }
        return ok;
    }

    private JsonObject DeleteDests(JsonNode? guids)
    {
        foreach (var g in (guids as JsonArray ?? new JsonArray()).Select(x => x?.ToString() ?? ""))
        {
            if (_shortcuts.Values.Concat(_drafts.Values).Any(s => s.Dests.Contains(g)))
                return Error("#0 FOREIGN KEY constraint failed: destination is used by a shortcut");
            var d = _dests.Find(x => x.Guid == g);
            if (d is null) return Error($"destination {g} not found");
            _dests.Remove(d);
            PrinterWeb.Log("lexmark", $"deleted destination '{d.Name}'");
        }
        return Success();
    }

    private JsonObject DestTable(IEnumerable<string>? only = null) => new()
    {
        ["displayType"] = "multipleInstance",
        ["name"] = "de_network",
        ["tableData"] = new JsonArray(_dests.Where(d => only is null || only.Contains(d.Guid)).Select(d => (JsonNode)new JsonObject
        {
            ["de_network_guid"] = new JsonObject { ["value"] = d.Guid },
            ["de_network_connectionType"] = d.Type.ToString(),
            ["de_network_connectionTypeLabel"] = TypeLabels[d.Type],
            ["de_network_displayName"] = d.Name,
            ["de_network_address"] = d.Address,
        }).ToArray()),
    };

    private JsonObject Main() => new()
    {
        ["pageInfo"] = new JsonObject { ["title"] = "Scan Center" },
        ["settings"] = new JsonArray(
            new JsonObject
            {
                ["displayType"] = "multipleInstance", ["name"] = "shortcuts",
                ["tableData"] = new JsonArray(_shortcuts.Values.OrderBy(s => s.Number).Select(s => (JsonNode)new JsonObject
                {
                    ["wfguid"] = s.Guid, ["number"] = s.Number, ["name"] = s.Name,
                }).ToArray()),
            },
            DestTable()),
    };

    private string DestText(string guid) => _dests.Find(d => d.Guid == guid) is { } d
        ? $"'{d.Name}' {TypeLabels[d.Type]} {d.Address}:{d.Port}" : guid;
}
