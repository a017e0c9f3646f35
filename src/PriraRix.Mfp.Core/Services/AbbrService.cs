/*
 * Reads and writes a multifunction printer's address book through its web endpoints, with every
 * request going through one shared MfpClient. Reads fetch the list in 50-entry chunks through
 * FetchChunkAsync, merge them and sort by AbbrNo, and the paging and single-entry lookups then
 * filter that full list in memory. A second reader converts abbr.xml into the same JSON shape, so
 * a single parser (ParseEntries and ParseOne) turns rows from either source into AbbrEntry
 * records. Each write (FTP or WebDAV create or update, and delete) first fetches a fresh h_token,
 * posts a form to scan.cgi, and returns what RedirectPoller.DriveAsync produces from the first
 * response body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using PriraRix.Mfp.Core.Models;
using PriraRix.Mfp.Core.Vendors;

namespace PriraRix.Mfp.Core;

/// <summary>주소록(Abbr) 읽기/쓰기</summary>
public sealed partial class AbbrService : IAbbrService
{
    public const string ListPath = "/wcd/api/AppReqGetAbbr";
    public const string WritePath = "/wcd/scan.cgi";
    public const int ChunkSize = 50;   // one AppReqGetAbbr page
    /// <summary>
    /// The read loop stops after this many chunks even if the last one is still full, so at most 40
    /// × 50 entries are ever returned.
    /// </summary>
    public const int MaxChunks = 40;   // hard safety cap (2000 entries)

    private readonly MfpClient _client;

    public AbbrService(MfpClient client) { _client = client; }

    public Vendor Vendor => Vendor.KonicaMinolta;

    // ---- read -----------------------------------------------------------
    public async Task<List<AbbrEntry>> ListAllAsync(CancellationToken ct = default)
    {
        var all = new List<AbbrEntry>();
        // Chunk starts are 1-based and step by ChunkSize: i=0 asks from 1, i=1 from 51, i=2 from
        // 101.
        for (int i = 0; i < MaxChunks; i++)
        {
            var (_, chunk) = await FetchChunkAsync(1 + i * ChunkSize, ChunkSize, ct);
            all.AddRange(chunk);
            // A short chunk marks the end. With 120 entries the pages are 50, 50 and 20, and the
            // loop stops after the third. With exactly 100 entries a third, empty page is fetched
            // before it stops.
            if (chunk.Count < ChunkSize) break;
        }
        // Chunks are concatenated in fetch order and then sorted by AbbrNo, so callers see number
        // order whatever order the device returned.
        return all.OrderBy(e => e.AbbrNo).ToList();
    }

    public async Task<AbbrPage> ListAsync(int offset = 0, int length = 500, CancellationToken ct = default)
    {
        // Every page request re-reads the whole book, and offset and length only slice the sorted
        // result. The returned total is the full entry count.
        var all = await ListAllAsync(ct);
        // Out-of-range arguments are clamped rather than rejected: offset -5 becomes 0, and length
        // 0 becomes 1.
        offset = Math.Max(0, offset);
        length = Math.Max(1, length);
        return new AbbrPage(
            all.Skip(offset).Take(length).ToList(),
            offset, length, all.Count);
    }

    /// <summary>
    /// Loads the full list and picks the first matching number. A missing number raises
    /// MfpException instead of returning null.
    /// </summary>
    public async Task<AbbrEntry> GetAsync(int abbrNo, CancellationToken ct = default) =>
        (await ListAllAsync(ct)).FirstOrDefault(e => e.AbbrNo == abbrNo)
            ?? throw new MfpException($"abbr {abbrNo} not found");

    /// <summary>
    /// The abbr CGI requests carry h_token; it is taken from a one-entry list page.
    /// </summary>
    public async Task<string> GetTokenAsync(CancellationToken ct = default) =>
        (await FetchChunkAsync(start: 1, length: 1, ct)).Token;

    /// <summary>
    /// Read the whole book from abbr.xml, transcoding each Abbr element into the
    /// same JSON shape the ABBR trigger produces, so ParseEntries reads the rows
    /// identically.
    /// Present-and-empty book = <c>&lt;AbbrList/&gt;</c> (no children) → [].
    /// </summary>
    private async Task<(string Token, List<AbbrEntry> Entries)> FetchWholeBookXmlAsync(CancellationToken ct)
    {
        // Unlike the chunked reader, this fetches the whole book in one request. It returns an
        // empty token, so writes still have to get h_token from GetTokenAsync.
        var raw = await _client.RequestAsync("/wcd/abbr.xml", referer: "/wcd/index.html", ct);
        XDocument doc;
        // A response that does not parse as XML is treated as an access-denied page. It is
        // rethrown as MfpException with IsAppAccessDenied set and a user-facing message about the
        // shared-user permission setting.
        try { doc = XDocument.Parse(Encoding.UTF8.GetString(raw)); }
        catch (XmlException xe) // not XML: access to the address book is denied
        {
            throw new MfpException("이 복합기는 주소록 편집 권한이 막혀 있습니다. 기기 관리자 설정에서 공유사용자 권한을 확인해 주세요.", xe) { IsAppAccessDenied = true };
        }

        // Any missing step on the Root/Service/Setting/Address/AbbrList path yields an empty book
        // rather than an error.
        var abbrList = doc.Root?.Element("Service")?.Element("Setting")?
            .Element("Address")?.Element("AbbrList");
        if (abbrList is null)
            return ("", new List<AbbrEntry>()); // no address list present

        var arr = new JsonArray();
        foreach (var e in abbrList.Elements("Abbr"))
        {
            // Each Abbr element becomes one JSON object. For example,
            // <Abbr><AbbrNo>3</AbbrNo><Name>x</Name></Abbr> becomes {"AbbrNo":"3","Name":"x"}.
            var node = XmlToJsonNode(e);
            if (node is not null) arr.Add(node);
        }
        return ("", ParseEntries(arr)); // empty book: no children → []
    }

    /// <summary>
    /// Transcode one XML element into the ABBR trigger-JSON shape: leaf (no
    /// child elements) → its string value; repeated same-named children → JSON
    /// array.
    /// </summary>
    private static JsonNode? XmlToJsonNode(XElement node)
    {
        var children = node.Elements().ToList();
        // All leaf values come out as JSON strings, never numbers or booleans. This is why
        // ParseOne reads everything through ToString, int.TryParse and Truthy.
        if (children.Count == 0)
            return JsonValue.Create(node.Value ?? "");

        var obj = new JsonObject();
        foreach (var child in children)
        {
            // Nested elements recurse, so SendConfiguration/AddressInfo/FtpServerMode keeps the
            // same nesting that ParseOne indexes into.
            var v = child.HasElements ? XmlToJsonNode(child) : JsonValue.Create(child.Value ?? "");
            var name = child.Name.LocalName;
            // A second child with the same name turns the value into an array. For example, two
            // <Folder> children give "Folder":["a","b"], and a third is appended to that array.
            if (obj.ContainsKey(name))
            {
                var cur = obj[name];
                // The existing node is detached first because a System.Text.Json node can belong
                // to only one parent. Adding it to the new array while it is still under obj would
                // throw.
                obj.Remove(name);
                if (cur is JsonArray arr) { arr.Add(v); obj[name] = arr; }
                else obj[name] = new JsonArray { cur, v };
            }
            else obj[name] = v;
        }
        return obj;
    }

    /// <summary>Organize raw AbbrList into entries.</summary>
    private static List<AbbrEntry> ParseEntries(JsonNode? raw)
    {
        if (raw is null) return new();
        // A single non-array node is treated as a one-row book. Null elements inside an array are
        // dropped by OfType.
        var seq = raw is JsonArray arr
            ? arr.OfType<JsonNode>().ToList()
            : new List<JsonNode> { raw };
        // Rows that ParseOne rejects are filtered out here, so the result holds only entries with
        // a non-zero numeric AbbrNo.
        return seq.Select(ParseOne).Where(e => e is not null).Select(e => e!).ToList();
    }

    private static AbbrEntry? ParseOne(JsonNode? a)
    {
        if (a is null) return null;
        // Rows whose AbbrNo is missing, non-numeric or 0 are skipped.
        if (!int.TryParse(a["AbbrNo"]?.ToString(), out int no) || no == 0) return null;

        var sc = a["SendConfiguration"]?["AddressInfo"];
        string mode = sc?["SendMode"]?.ToString() ?? "";
        FtpDestination? ftp = null;
        WebDavDestination? webdav = null;
        string other = "";
        // The destination is picked by SendMode. If SendMode is Ftp but FtpServerMode is absent,
        // neither branch matches, and the raw AddressInfo JSON is kept in Other. Any other mode is
        // also kept as raw JSON in Other.
        if (mode == "Ftp" && sc?["FtpServerMode"] is { } f) ftp = ParseFtp(f);
        else if (mode == "WebDav" && sc?["WebDavMode"] is { } w) webdav = ParseWebDav(w);
        else if (sc is not null) other = sc.ToJsonString();

        // Missing text fields fall back to defaults: AddressKind to "Public", SearchKey and
        // Language to "Other", and the rest to empty strings.
        return new AbbrEntry(
            AbbrNo: no,
            Name: a["Name"]?.ToString() ?? "",
            AddressKind: a["AddressKind"]?.ToString() ?? "Public",
            SendMode: mode,
            Ftp: ftp,
            WebDav: webdav,
            Other: other,
            SearchKey: a["SearchKey"]?.ToString() ?? "Other",
            WellUse: Truthy(a["WellUse"]?.ToString()),
            Furigana: a["Furigana"]?.ToString() ?? "",
            Language: a["Language"]?.ToString() ?? "Other",
            "");
    }

    /// <summary>
    /// A missing or non-numeric PortNo falls back to 21. The password itself is never read back,
    /// only whether one is set (PasswordExist).
    /// </summary>
    private static FtpDestination ParseFtp(JsonNode n) => new(
        Host: n["Address"]?.ToString() ?? "",
        Port: int.TryParse(n["PortNo"]?.ToString(), out int p) ? p : 21,
        User: n["User"]?.ToString() ?? "",
        Folder: n["Folder"]?.ToString() ?? "",
        Anonymous: Truthy(n["Anonymous"]?.ToString()),
        Passive: Truthy(n["Passive"]?.ToString()),
        Proxy: Truthy(n["Proxy"]?.ToString()),
        PasswordSet: Truthy(n["PasswordExist"]?.ToString()));

    /// <summary>
    /// Same mapping as ParseFtp, but the port falls back to 80, and Ssl replaces the Anonymous and
    /// Passive flags.
    /// </summary>
    private static WebDavDestination ParseWebDav(JsonNode n) => new(
        Host: n["Address"]?.ToString() ?? "",
        Port: int.TryParse(n["PortNo"]?.ToString(), out int p) ? p : 80,
        User: n["User"]?.ToString() ?? "",
        Folder: n["Folder"]?.ToString() ?? "",
        Ssl: Truthy(n["Ssl"]?.ToString()),
        Proxy: Truthy(n["Proxy"]?.ToString()),
        PasswordSet: Truthy(n["PasswordExist"]?.ToString()));

    /// <summary>XML/JSON boolean loose truthiness.</summary>
    private static bool Truthy(string? s) =>
        s is not null && (s.Equals("true", StringComparison.OrdinalIgnoreCase)
            || s.Equals("on", StringComparison.OrdinalIgnoreCase)
            || s.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || s == "1");

    // ---- writes (scan.cgi psl_c_a_*) ----
    public Task<(byte[] ResponseBytes, string ResponseText)> CreateFtpAsync(FtpInput input, CancellationToken ct = default) =>
        WriteFtpAsync(null, input, ct);

    /// <summary>
    /// Create and update share one writer, and a null number means create.
    /// </summary>
    public Task<(byte[] ResponseBytes, string ResponseText)> UpdateFtpAsync(int abbrNo, FtpInput input, CancellationToken ct = default) =>
        WriteFtpAsync(abbrNo, input, ct);

    private async Task<(byte[] Body, string Url)> WriteFtpAsync(int? abbrNo, FtpInput inp, CancellationToken ct)
    {
        // A new token is fetched before every write, which costs one extra one-entry list request
        // per call.
        string token = await GetTokenAsync(ct);
        bool create = abbrNo is null;
        // H_PEX reports whether a password is being sent. An empty Password posts P_PAS as "" with
        // H_PEX "false".
        bool hasPwd = !string.IsNullOrEmpty(inp.Password);
        var fields = new Dictionary<string, string>
        {
            ["func"] = "PSL_C_A_FTP_PTR",
            ["h_token"] = token,
            ["H_NUM"] = create ? "new" : abbrNo!.Value.ToString(),
            ["H_AKI"] = inp.AddressKind,
            ["H_FAV"] = "",
            ["H_Kind"] = "Ftp",
            ["B_Name"] = "",
            ["B_Dest"] = "",
            ["T_NAM"] = inp.Name,
            ["H_Result"] = "SendOk",
            ["T_FURI"] = "",
            ["S_SER"] = SearchKeys.Coerce(inp.SearchKey),
            ["T_HOS"] = inp.Host,
            ["T_DIR"] = inp.Folder,
            ["T_LOG"] = inp.User,
            ["P_PAS"] = inp.Password,
            ["T_POR"] = inp.Port.ToString(),
            ["S_ANO"] = inp.Anonymous ? "true" : "false",
            ["S_PAS"] = inp.Passive ? "true" : "false",
            ["S_PRX"] = inp.Proxy ? "true" : "false",
            ["H_PEX"] = hasPwd ? "true" : "false",
            ["R_REF"] = "Level",
            ["S_LEV"] = "0",
        };
        // C_WEL is sent only when WellUse is set. When it is false the field is left out entirely
        // rather than posted with a false value.
        if (inp.WellUse) fields["C_WEL"] = "on";
        if (!create) fields["T_NUM"] = abbrNo!.Value.ToString();

        var firstBody = await _client.PostFormAsync(WritePath, fields, ct);
        // The first response body is passed to RedirectPoller.DriveAsync with the same arguments
        // used by every write in this class.
        return await RedirectPoller.DriveAsync(_client, firstBody, 80, 150, ct);
    }

    public Task<(byte[] ResponseBytes, string ResponseText)> CreateWebDavAsync(WebDavInput input, CancellationToken ct = default) =>
        WriteWebDavAsync(null, input, ct);

    public Task<(byte[] ResponseBytes, string ResponseText)> UpdateWebDavAsync(int abbrNo, WebDavInput input, CancellationToken ct = default) =>
        WriteWebDavAsync(abbrNo, input, ct);

    /// <summary>
    /// Builds the same form as WriteFtpAsync with a different func and kind. S_SSL is sent in place
    /// of S_ANO and S_PAS.
    /// </summary>
    private async Task<(byte[] Body, string Url)> WriteWebDavAsync(int? abbrNo, WebDavInput inp, CancellationToken ct)
    {
        string token = await GetTokenAsync(ct);
        bool create = abbrNo is null;
        bool hasPwd = !string.IsNullOrEmpty(inp.Password);
        var fields = new Dictionary<string, string>
        {
            ["func"] = "PSL_C_A_DAV_PTR",
            ["h_token"] = token,
            ["H_NUM"] = create ? "new" : abbrNo!.Value.ToString(),
            ["H_AKI"] = inp.AddressKind,
            ["H_FAV"] = "",
            ["H_Kind"] = "WebDav",
            ["B_Name"] = "",
            ["B_Dest"] = "",
            ["T_NAM"] = inp.Name,
            ["H_Result"] = "SendOk",
            ["T_FURI"] = "",
            ["S_SER"] = SearchKeys.Coerce(inp.SearchKey),
            ["T_HOS"] = inp.Host,
            ["T_DIR"] = inp.Folder,
            ["T_LOG"] = inp.User,
            ["P_PAS"] = inp.Password,
            ["T_POR"] = inp.Port.ToString(),
            ["S_SSL"] = inp.Ssl ? "On" : "Off",
            ["S_PRX"] = inp.Proxy ? "On" : "Off",
            ["H_PEX"] = hasPwd ? "true" : "false",
            ["R_REF"] = "Level",
            ["S_LEV"] = "0",
        };
        if (inp.WellUse) fields["C_WEL"] = "on";
        if (!create) fields["T_NUM"] = abbrNo!.Value.ToString();

        var firstBody = await _client.PostFormAsync(WritePath, fields, ct);
        return await RedirectPoller.DriveAsync(_client, firstBody, 80, 150, ct);
    }

    /// <summary>주소록 항목 삭제 (psl_c_abr_del).</summary>
    public async Task<(byte[] ResponseBytes, string ResponseText)> DeleteAsync(
        int abbrNo, string addressKind = "Public", string favorite = "", CancellationToken ct = default)
    {
        // Deletion needs its own fresh token, just like the create and update paths.
        string token = await GetTokenAsync(ct);
        var fields = new Dictionary<string, string>
        {
            ["func"] = "PSL_C_ABR_DEL",
            ["h_token"] = token,
            ["C_ABR_H_NUM"] = abbrNo.ToString(),
            ["C_ABR_H_AKI"] = addressKind,
            ["C_ABR_H_FAV"] = favorite,
        };
        var firstBody = await _client.PostFormAsync(WritePath, fields, ct);
        return await RedirectPoller.DriveAsync(_client, firstBody, 80, 150, ct);
    }

    // Convenience overloads
    public Task<(byte[] ResponseBytes, string ResponseText)> DeleteAsync(AbbrEntry entry, CancellationToken ct = default) =>
        DeleteAsync(entry.AbbrNo, entry.AddressKind, "", ct);
    /// <summary>
    /// These overloads take the number, and for delete the address kind, from an already-read
    /// entry. Delete always passes an empty favorite.
    /// </summary>
    public Task<(byte[] ResponseBytes, string ResponseText)> UpdateFtpAsync(AbbrEntry entry, FtpInput input, CancellationToken ct = default) =>
        UpdateFtpAsync(entry.AbbrNo, input, ct);
    public Task<(byte[] ResponseBytes, string ResponseText)> UpdateWebDavAsync(AbbrEntry entry, WebDavInput input, CancellationToken ct = default) =>
        UpdateWebDavAsync(entry.AbbrNo, input, ct);
}
