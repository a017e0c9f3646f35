/*
 * Reads and changes the Cylarel address book by posting forms to one CGI path through the injected
 * client and scraping JavaScript out of the HTML replies. Listing requests pages of "list" rows,
 * turns their col_N arrays into entries, then makes a "user_search" detail request for each row
 * with a blank name and parses its print_value arguments. Create posts a base form with the WebDAV
 * or FTP fields filled in. Update and delete first post a "userreg" load for the entry and then
 * submit user_edit or user_del. SubmitAsync turns a nonzero result code into MfpException.
 */
using System.Text;
using System.Text.RegularExpressions;
using PriraRix.Mfp.Core.Models;

namespace PriraRix.Mfp.Core.Vendors.Cylarel;

/// <summary>
/// 자사기(Cylarel) 주소록 — 빌더 사용자 주소록 전용.
/// CGI 호출 경로: /cgi-bin/address_book.cgi.
/// </summary>
public sealed class CylarelAbbrService : IAbbrService
{
    public Vendor Vendor => Vendor.Cylarel;

    /// <summary>CGI 호출 경로.</summary>
    public const string AddressBookPath = "/cgi-bin/address_book.cgi";

    /// <summary>
    /// Sent as the referer on every CGI post in this class.
    /// </summary>
    private const string Referer = "/eng/configuration/abook/address_book.html";

    /// <summary>페이지당 행수.</summary>
    private const int PageSize = 200;

    private readonly CylarelClient _client;

    public CylarelAbbrService(CylarelClient client) => _client = client;

    public async Task<List<AbbrEntry>> ListAllAsync(CancellationToken ct = default)
    {
        var all = new List<AbbrEntry>();
        // The first page starts at registration number 1, and each later page starts after the
        // rows already received.
        int start = 1; // val_user_start = 페이지 시작 Reg번호
        // With 200 rows per page, this guard caps a listing at 20,000 rows; rows after that are
        // not requested.
        for (int guard = 0; guard < 100; guard++) // 최대 100페이지 가드
        {
            string body = await _client.PostCgiAsync(AddressBookPath, new Dictionary<string, string>
            {
                ["type"] = "list",
                ["val_user_start"] = start.ToString(),
                ["sb_user_num"] = PageSize.ToString(),
                ["sb_sort_by"] = "regno",
                ["sb_sort_type"] = "ASC",
                ["sb_info_kind"] = "0",
                ["sb_search"] = "0",
                ["tb_search_word"] = "",
            }, Referer, ct);

            // The parsed total is ignored here, and a short page marks the end of the list
            // instead.
            var (_, page) = ParseList(body);
            all.AddRange(page);
            // Example with 450 entries: pages start at 1, 201 and 401 and return 200, 200 and 50
            // rows, so the loop stops after the third page. With exactly 400 entries, a third
            // request returns 0 rows and ends the loop.
            if (page.Count < PageSize)
                break;
            start += page.Count;
        }

        // 이름 비어있는 항목은 상세 조회로 보강
        for (int i = 0; i < all.Count; i++)
        {
            // Only rows with a blank name cost an extra detail request.
            if (!string.IsNullOrEmpty(all[i].Name))
                continue;
            try
            {
                // GetAsync throws MfpException when the reply has no print_value call, so that
                // case is swallowed below and the row keeps its list values.
                var detail = await GetAsync(all[i].AbbrNo, ct).ConfigureAwait(false);
                // The with-expression copies the row and replaces only Name, so SendMode and
                // Address still come from the list row, not from the detail.
                if (!string.IsNullOrEmpty(detail.Name))
                    all[i] = all[i] with { Name = detail.Name };
            }
            catch (MfpException)
            {
                /* 이름 보강 실패는 번호만 유지 (취소·통신 오류는 그대로 던진다) */
            }
        }

        return all;
    }

    /// <summary>이름 정확 일치 검색(sb_search=name).</summary>
    public async Task<List<AbbrEntry>> FindByNameAsync(string name, CancellationToken ct = default)
    {
        // The trimmed name is used both as the server search word and as the value the local
        // filter compares against.
        var needle = name.Trim();
        var body = await _client.PostCgiAsync(AddressBookPath, new Dictionary<string, string>
        {
            ["type"] = "list",
            ["val_user_start"] = "1",
            ["sb_user_num"] = PageSize.ToString(),
            ["sb_sort_by"] = "regno",
            ["sb_sort_type"] = "ASC",
            ["sb_info_kind"] = "0",
            ["sb_search"] = "name",
            ["tb_search_word"] = needle,
        }, Referer, ct);
        // Of the server's search results, only rows whose trimmed name equals the needle exactly
        // (ordinal, case-sensitive) are kept, and only the first page of 200 rows is searched.
        return ParseList(body).Entries
            .Where(e => string.Equals(e.Name?.Trim(), needle, StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>상세: user_search → print_value(...) 인수 분해.</summary>
    public async Task<AbbrEntry> GetAsync(int abbrNo, CancellationToken ct = default)
    {
        string body = await _client.PostCgiAsync(AddressBookPath, new Dictionary<string, string>
        {
            ["type"] = "user_search",
            ["val_select"] = abbrNo.ToString(),
        }, Referer, ct);

        // print_value(...) 인수는 문자열 리터럴 내부의 ','·')'를 이스케이프하므로 리터럴 인식 파서로 분리
        var m = Regex.Match(body, @"print_value\((.*?)\);", RegexOptions.Singleline);
        // A reply without a print_value(...) call is treated as a missing entry.
        if (!m.Success)
            throw new MfpException($"Cylarel 자사기 주소록 항목 {abbrNo} 없음 (print_value 파싱 실패)");
        var args = ParsePrintValueArgs(m.Groups[1].Value);
        // Positions beyond the parsed argument count read as "", so a short argument list falls
        // through to the empty cases below.
        string Col(int i) => i < args.Count ? args[i] : "";

        string regName = Col(0);
        string smbServer = Col(17);
        string ftpServer = Col(22);
        string webdavServer = Col(27);

        FtpDestination? ftp = null;
        WebDavDestination? webdav = null;
        string sendMode, address = "";
        // Destination precedence is WebDAV, then FTP, then SMB, checked on the server columns 27,
        // 22 and 17.
        if (!string.IsNullOrEmpty(webdavServer))
        {
            var (host, ssl) = SplitScheme(webdavServer);
            webdav = new WebDavDestination(host, ParsePort(Col(29), ssl ? 443 : 80), Col(30),
                Col(28), ssl, false, !string.IsNullOrEmpty(Col(31)));
            sendMode = "WebDav";
        }
        else if (!string.IsNullOrEmpty(ftpServer))
        {
            var (host, _) = SplitScheme(ftpServer);
            // Any scheme on the FTP server is stripped and its ssl flag ignored. The port defaults
            // to 21, and the flag after false is set only when column 32 is exactly "1".
            ftp = new FtpDestination(host, ParsePort(Col(24), 21), Col(25), Col(23), false,
                Col(32) == "1", false, !string.IsNullOrEmpty(Col(26)));
            sendMode = "Ftp";
        }
        else if (!string.IsNullOrEmpty(smbServer))
        {
            // Builds a UNC path from server and share column 19, e.g. "fs01" and "scan" give
            // \\fs01\scan.
            sendMode = "Smb"; address = @"\\" + smbServer + @"\" + Col(19);
        }
        else
        {
            sendMode = "";
        }

        // Only number, name, send mode, destination and address come from the device; the other
        // fields are fixed values.
        return new AbbrEntry(
            AbbrNo: abbrNo, Name: regName, AddressKind: "Public", SendMode: sendMode,
            Ftp: ftp, WebDav: webdav, Address: address,
            SearchKey: "Other", WellUse: false, Furigana: "", Language: "Other");
    }

    /// <summary>'https://host' 또는 'http://host' → (host, ssl).</summary>
    private static (string Host, bool Ssl) SplitScheme(string server)
    {
        if (server.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return (server[8..], true);
        if (server.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return (server[7..], false);
        return (server, false);
    }

    /// <summary>
    /// Empty, non-numeric, zero or negative text yields the fallback; e.g. "0" with fallback 21
    /// gives 21.
    /// </summary>
    private static int ParsePort(string s, int fallback)
        => int.TryParse(s, out int p) && p > 0 ? p : fallback;

    /// <summary>
    /// JS 함수 인수 목록 파서 — 문자열 리터럴('...', \' 이스케이프) 내부의 ','·')'는 구분자로 보지 않음.
    /// </summary>
    private static List<string> ParsePrintValueArgs(string inner)
    {
        var args = new List<string>();
        int i = 0, n = inner.Length;
        var buf = new StringBuilder();
        // Tracks whether the scanner is inside a single-quoted literal, where commas do not split
        // arguments.
        bool inStr = false;
        while (i < n)
        {
            char c = inner[i];
            if (inStr)
            {
                // Inside a literal, a backslash copies the next character as is, so \' stays in
                // the value and does not end the literal; a backslash that is the last character
                // is kept.
                if (c == '\\' && i + 1 < n) { buf.Append(inner[i + 1]); i += 2; continue; }
                if (c == '\'') { inStr = false; i++; continue; }
                buf.Append(c); i++; continue;
            }
            // Quote marks are dropped, so 'a' and a produce the same value.
            if (c == '\'') { inStr = true; i++; continue; }
            // Trim runs on the whole buffer, so spaces just inside the quotes at either end are
            // also removed. Example: "'a, b', 3" gives ["a, b", "3"].
            if (c == ',') { args.Add(buf.ToString().Trim()); buf.Clear(); i++; continue; }
            buf.Append(c);
            i++;
        }
        // The final argument is always added, so "" gives one empty argument and "x," gives ["x",
        // ""].
        args.Add(buf.ToString().Trim());
        return args;
    }

    /// <summary>
    /// 목록 파싱: address_book.cgi 가 <c>var col_N = new Array('v1','v2',...)</c> 를 내려준다
    /// (JS 문자열 이스케이프: \' \\). col_1=index, col_2=name, col_7/8/9/10=fax/email/smb/ftp, col_13=webdav.
    /// </summary>
    private static (int Total, List<AbbrEntry> Entries) ParseList(string body)
    {
        // Keyed by column name; if a column is declared twice, the later declaration wins.
        var cols = new Dictionary<string, List<string>>();
        // 문자열 리터럴 안의 ')' 는 배열의 끝이 아니다
        foreach (Match cm in Regex.Matches(body, @"var\s+(col_\d+)\s*=\s*new Array\(((?:'(?:[^'\\]|\\.)*'|[^)'])*)\)"))
            cols[cm.Groups[1].Value] = ParseJsStringArray(cm.Groups[2].Value);

        // A missing column reads as an empty list, so every At lookup on it yields "".
        List<string> Col(string name) => cols.TryGetValue(name, out var v) ? v : new List<string>();
        string At(List<string> l, int i) => i < l.Count ? l[i] : "";

        var indexes = Col("col_1");
        var names = Col("col_2");
        var fax = Col("col_7");
        var email = Col("col_8");
        var smb = Col("col_9");
        var ftp = Col("col_10");
        var webdav = Col("col_13");

        // The total defaults to the number of index rows and is replaced by the first
        // value_print('digits') value; digits that overflow int make TryParse set it to 0.
        int total = indexes.Count;
        var mTotal = Regex.Match(body, @"value_print\('(\d+)'");
        if (mTotal.Success)
            int.TryParse(mTotal.Groups[1].Value, out total);

        var entries = new List<AbbrEntry>();
        // Rows come from col_1, and a row whose index is not an integer is skipped, leaving no
        // entry for it.
        for (int i = 0; i < indexes.Count; i++)
        {
            if (!int.TryParse(At(indexes, i), out int no))
                continue;
            string type, repr;
            // Precedence is WebDAV, FTP, SMB, email, fax, and the address shown is the value of
            // the first non-empty column.
            if (!string.IsNullOrEmpty(At(webdav, i))) { type = "WebDav"; repr = At(webdav, i); }
            else if (!string.IsNullOrEmpty(At(ftp, i))) { type = "Ftp"; repr = At(ftp, i); }
            else if (!string.IsNullOrEmpty(At(smb, i))) { type = "Smb"; repr = At(smb, i); }
            else if (!string.IsNullOrEmpty(At(email, i))) { type = "Email"; repr = At(email, i); }
            else if (!string.IsNullOrEmpty(At(fax, i))) { type = "Fax"; repr = At(fax, i); }
            else { type = ""; repr = ""; }

            // List rows carry only the display address, with no Ftp or WebDav detail objects.
            entries.Add(new AbbrEntry(
                AbbrNo: no, Name: At(names, i), AddressKind: "Public", SendMode: type,
                Ftp: null, WebDav: null, Address: repr,
                SearchKey: "Other", WellUse: false, Furigana: "", Language: "Other"));
        }

        return (total, entries);
    }

    /// <summary>JS 문자열 배열 리터럴 'a', 'b\'c', 'd\\e' → [a, b'c, d\e].</summary>
    private static List<string> ParseJsStringArray(string inner)
    {
        var list = new List<string>();
        // Only quoted items are captured. \' is unescaped before \\, so 'd\\e' becomes d\e and
        // 'b\'c' becomes b'c.
        foreach (Match m in Regex.Matches(inner, @"'((?:[^'\\]|\\.)*)'"))
            list.Add(m.Groups[1].Value.Replace(@"\'", "'").Replace(@"\\", @"\"));
        return list;
    }

    /// <summary>등록/수정에 쓰는 기본 폼.</summary>
    private static Dictionary<string, string> BaseForm(string type, string name) => new()
    {
        ["type"] = type,
        ["val_available_app"] = "0",
        ["val_login_type"] = "",
        ["tb_name"] = name,
        ["tb_cc_id"] = "",
        ["tb_cc_password"] = "",
        // 권한 값은 모두 0
        ["hidden_copy_permission"] = "0",
        ["hidden_fax_permission"] = "0",
        ["hidden_scan_permission"] = "0",
        ["hidden_print_permission"] = "0",
        ["tb_printcopy_quarter"] = "0",
        ["hidden_ck_set_whole"] = "",
        ["hidden_group_checkbox_count"] = "0",
        ["hidden_group_checkbox_count_checked"] = "0",
        ["sb_group_name_auth"] = "0",
        ["tb_email_addr"] = "",
        // SMB 열은 빈값
        ["tb_nf_server"] = "",
        ["tb_nf_path"] = "",
        ["tb_nf_port_num"] = "",
        ["tb_nf_id"] = "",
        ["tb_nf_pwd"] = "",
        // FTP server 는 스킴 없는 호스트
        ["tb_ftp_server"] = "",
        ["tb_ftp_path"] = "",
        ["tb_ftp_port_num"] = "",
        ["sb_ftp_mode"] = "0", // 0=Active, 1=Passive
        ["tb_ftp_id"] = "",
        ["tb_ftp_pwd"] = "",
        ["tb_webdav_server"] = "",
        ["tb_webdav_path"] = "",
        ["tb_webdav_port_num"] = "",
        ["tb_webdav_id"] = "",
        ["tb_webdav_pwd"] = "",
        ["tb_fax_num"] = "",
        ["tb_speed_dial_no"] = "",
    };

    private static void FillWebDav(Dictionary<string, string> f, WebDavInput inp)
    {
        string scheme = inp.Ssl ? "https" : "http";
        f["tb_webdav_server"] = scheme + "://" + inp.Host;
        f["tb_webdav_path"] = inp.Folder;
        f["tb_webdav_port_num"] = inp.Port.ToString();
        f["tb_webdav_id"] = inp.User;
        f["tb_webdav_pwd"] = inp.Password;
    }

    private static void FillFtp(Dictionary<string, string> f, FtpInput inp)
    {
        // The FTP host is sent without a scheme, matching the base form's note.
        f["tb_ftp_server"] = inp.Host;
        f["tb_ftp_path"] = inp.Folder;
        f["tb_ftp_port_num"] = inp.Port.ToString();
        f["sb_ftp_mode"] = inp.Passive ? "1" : "0";
        f["tb_ftp_id"] = inp.User;
        f["tb_ftp_pwd"] = inp.Password;
    }

    /// <summary>add/edit/del 제출 — 결과는 HTML JS 응답(add_user_result / edit_user_result / del_user_result).</summary>
    private async Task<(byte[], string)> SubmitAsync(Dictionary<string, string> form, string resultFunc, CancellationToken ct)
    {
        // A reply with no parseable result code counts as success and is tagged "ok". A code of 0
        // is tagged "0".
        string body = await _client.PostCgiAsync(AddressBookPath, form, Referer, ct);
        int? code = CylarelClient.ParseResultCode(body, resultFunc);
        if (code.HasValue && code.Value != 0)
            throw new MfpException($"Cylarel 자사기 {form["type"]} 실패 ({resultFunc}({code.Value})).");
        // The returned bytes are the reply text re-encoded as UTF-8.
        return (Encoding.UTF8.GetBytes(body), code?.ToString() ?? "ok");
    }

    // ====== 등록 ======
    public Task<(byte[] ResponseBytes, string ResponseText)> CreateWebDavAsync(WebDavInput input, CancellationToken ct = default)
    {
        // Every field not filled by FillWebDav stays at its BaseForm value.
        var f = BaseForm("user_add", input.Name);
        FillWebDav(f, input);
        return SubmitAsync(f, "add_user_result", ct);
    }

    public Task<(byte[] ResponseBytes, string ResponseText)> CreateFtpAsync(FtpInput input, CancellationToken ct = default)
    {
        // Every field not filled by FillFtp stays at its BaseForm value.
        var f = BaseForm("user_add", input.Name);
        FillFtp(f, input);
        return SubmitAsync(f, "add_user_result", ct);
    }

    // ====== 수정 ======
    // userreg 로 항목 로드 후 user_edit 제출, 비밀번호는 change_*=0/1 + 공란=변경없음.
    public Task<(byte[] ResponseBytes, string ResponseText)> UpdateWebDavAsync(int abbrNo, WebDavInput input, CancellationToken ct = default)
        => EditAsync(abbrNo, input.Name, f => { FillWebDav(f, input); f["change_webdav_pwd"] = string.IsNullOrEmpty(input.Password) ? "0" : "1"; }, ct);

    /// <summary>
    /// The password change flag is set to 1 only for a non-empty password, so a blank password
    /// leaves the stored one unchanged.
    /// </summary>
    public Task<(byte[] ResponseBytes, string ResponseText)> UpdateFtpAsync(int abbrNo, FtpInput input, CancellationToken ct = default)
        => EditAsync(abbrNo, input.Name, f => { FillFtp(f, input); f["change_ftp_pwd"] = string.IsNullOrEmpty(input.Password) ? "0" : "1"; }, ct);

    private async Task<(byte[] Body, string Tag)> EditAsync(int abbrNo, string name, Action<Dictionary<string, string>> fill, CancellationToken ct)
    {
        // The reply to this load is discarded; only the order matters, because the edit is posted
        // after the device has loaded the entry.
        await _client.PostCgiAsync(AddressBookPath, new Dictionary<string, string>
        {
            ["type"] = "userreg", ["regnono"] = abbrNo.ToString(), // 기존 항목 로드
        }, Referer, ct);
        var form = BaseForm("user_edit", name);
        form["beforeID"] = "";
        // beforeName is set to the new name, not to a name read from the device.
        form["beforeName"] = name;
        form["val_user_code"] = "";
        form["val_reg_no"] = abbrNo.ToString();
        form["tb_number"] = abbrNo.ToString();
        // All three password change flags start at 0, so only the one set by the fill callback can
        // become 1.
        form["change_nf_pwd"] = "0";
        form["change_ftp_pwd"] = "0";
        form["change_webdav_pwd"] = "0";
        // The callback runs after the defaults, so its values override them.
        fill(form);
        return await SubmitAsync(form, "edit_user_result", ct);
    }

    // ====== 삭제(userreg → user_del, 자사기는 비밀번호 없음) ======
    public async Task<(byte[] ResponseBytes, string ResponseText)> DeleteAsync(int abbrNo, string addressKind = "Public", string favorite = "", CancellationToken ct = default)
    {
        // The same load step as in editing comes before the delete request.
        await _client.PostCgiAsync(AddressBookPath, new Dictionary<string, string>
        {
            ["type"] = "userreg", ["regnono"] = abbrNo.ToString(), // 선택 항목 로드
        }, Referer, ct);
        // The delete form has only the type and the entry number; a nonzero del_user_result code
        // throws.
        return await SubmitAsync(new Dictionary<string, string>
        {
            ["type"] = "user_del", ["val_select"] = abbrNo.ToString(),
        }, "del_user_result", ct);
    }

    // ====== 상세 레코드 오버로드(전범위 Manage) ======
    public Task<(byte[] ResponseBytes, string ResponseText)> DeleteAsync(AbbrEntry entry, CancellationToken ct = default)
        => DeleteAsync(entry.AbbrNo, entry.AddressKind, "", ct);

    /// <summary>
    /// Only the entry's number is used from the record.
    /// </summary>
    public Task<(byte[] ResponseBytes, string ResponseText)> UpdateFtpAsync(AbbrEntry entry, FtpInput input, CancellationToken ct = default)
        => UpdateFtpAsync(entry.AbbrNo, input, ct);

    /// <summary>
    /// Only the entry's number is used from the record.
    /// </summary>
    public Task<(byte[] ResponseBytes, string ResponseText)> UpdateWebDavAsync(AbbrEntry entry, WebDavInput input, CancellationToken ct = default)
        => UpdateWebDavAsync(entry.AbbrNo, input, ct);
}
