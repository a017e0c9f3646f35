/*
 * Connects the IAbbrService contract to a Lexmark device's Scan Center config endpoint. It reads
 * the shortcut table into AbbrEntry values and drives the form-based create, update and delete
 * requests through LexmarkClient. Listing and lookup fetch the whole shortcut table on every call
 * and parse each row. Creating a shortcut chains four requests, and each one carries the JSON form
 * state the previous one returned. Edits load a form tree, rewrite leaf values by name with
 * PatchValues, then post the patched tree plus a flattened copy from WalkOriginalValues to the
 * form's saveURL. Shortcuts are keyed by wfguid, not by number, so the AbbrNo-keyed update
 * variants throw.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PriraRix.Mfp.Core.Models;

namespace PriraRix.Mfp.Core.Vendors.Lexmark;

/// <summary>
/// Lexmark Scan Center shortcut operations. "Shortcut" = Lexmark workflow profile
/// (profile_v2.userFunctionList). "Destination" = network discovery entry
/// (network_discovery_v2.network).
/// </summary>
public sealed class LexmarkAbbrService : IAbbrService
{
    /// <summary>
    /// Base route for every request; each other path, and each inline path below, appends an action
    /// query to it.
    /// </summary>
    public const string ConfigPath = "/esf/prtappauth/ssa/config";
    public const string MainPath = ConfigPath + "?action=main";
    /// <summary>
    /// The trailing wfuid= carries no value; ListNetworkDestinationsAsync posts this path
    /// unchanged.
    /// </summary>
    public const string NetworkListPath = ConfigPath + "?action=profile&de_network=add&wfuid=";
    public const string ShortcutListPath = ConfigPath + "?action=profile&shortcuttabledata=yes";

    /// <summary>
    /// Codes sent as strings in de_network_connectionType; the create and update methods reject any
    /// value other than these three.
    /// </summary>
    public const int ConnectionTypeSmb = 0;
    public const int ConnectionTypeFtp = 1;
    public const int ConnectionTypeSftp = 2;

    /// <summary>
    /// Fallback label used by ListNetworkDestinationsAsync when a row has no
    /// de_network_connectionTypeLabel of its own.
    /// </summary>
    private static readonly Dictionary<int, string> ConnectionLabel = new()
    {
        [ConnectionTypeSmb] = "SMB",
        [ConnectionTypeFtp] = "FTP",
        [ConnectionTypeSftp] = "SFTP",
    };

    /// <summary>
    /// Every HTTP request this class makes goes through this client.
    /// </summary>
    private readonly LexmarkClient _client;

    public LexmarkAbbrService(LexmarkClient client)
    {
        _client = client;
    }

    public Vendor Vendor => Vendor.Lexmark;

    /// <summary>
    /// Posts an empty form and returns responseData.tableData. A non-JSON body, a missing key or a
    /// wrongly typed node all yield an empty list instead of an error. Array items that are not
    /// objects are dropped.
    /// </summary>
    private async Task<List<JsonObject>> FetchShortcutRowsAsync(CancellationToken ct)
    {
        var body = await _client.PostFormAsync(ShortcutListPath, new Dictionary<string, string>(), ct);
        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(Encoding.UTF8.GetString(body));
        }
        catch (JsonException)
        {
            return new List<JsonObject>();
        }
        if (parsed?["responseData"] is JsonObject rd &&
            rd["tableData"] is JsonArray rows)
        {
            return rows.OfType<JsonObject>().ToList();
        }
        return new List<JsonObject>();
    }

    /// <summary>
    /// Returns null for rows without a wfguid, so every caller skips such rows.
    /// </summary>
    private static AbbrEntry? ParseShortcutRow(JsonObject row)
    {
        var wfguid = row["wfguid"]?.ToString();
        if (string.IsNullOrEmpty(wfguid)) return null;

        // The number arrives as shortcutnum.value, for example "# 12". Trimming '#' and spaces
        // leaves "12", which parses to 12.
        var numStr = (row["shortcutnum"] as JsonObject)?["value"]?.ToString() ?? "";
        // A missing or unparsable number becomes 0, so several entries can share AbbrNo 0.
        if (!int.TryParse(numStr.TrimStart('#', ' ').Trim(), out var abbrNo)) abbrNo = 0;

        var namePayload = row["name"] as JsonObject;
        // The name may be an object with a value field or a plain scalar; both shapes are
        // accepted.
        string name = namePayload?["value"]?.ToString() ?? row["name"]?.ToString() ?? "";

        string destination;
        // Each step that has both count and value adds "count value"; two steps give "1 A, 2 B".
        // If no step qualifies, searchData is used instead.
        if (row["destinations"] is JsonArray destList)
        {
            var parts = new List<string>();
            foreach (var step in destList.OfType<JsonObject>())
            {
                var stepNum = step["count"]?.ToString();
                var stepType = step["value"]?.ToString();
                if (!string.IsNullOrEmpty(stepNum) && !string.IsNullOrEmpty(stepType))
                {
                    parts.Add($"{stepNum} {stepType}");
                }
            }
            destination = string.Join(", ", parts);
            if (string.IsNullOrEmpty(destination))
            {
                destination = row["searchData"]?.ToString() ?? "";
            }
        }
        else
        {
            // A destinations field that is not an array is kept as its plain text form, or as ""
            // when absent.
            destination = row["destinations"]?.ToString() ?? "";
        }

        // Every Lexmark entry gets these fixed values. VendorGuid carries the wfguid, which the
        // AbbrEntry overload of DeleteAsync requires.
        return new AbbrEntry(
            AbbrNo: abbrNo,
            Name: name,
            AddressKind: "Public",
            SendMode: "LexmarkShortcut",
            Ftp: null,
            WebDav: null,
            Destination: destination,
            SearchKey: "Other",
            WellUse: false,
            Furigana: "",
            Language: "Other",
            VendorGuid: wfguid);
    }

    /// <inheritdoc />
    public async Task<List<AbbrEntry>> ListAllAsync(CancellationToken ct = default)
    {
        // Rows that ParseShortcutRow rejects are removed before the cast, so the list holds no
        // nulls.
        var rows = await FetchShortcutRowsAsync(ct);
        var entries = rows.Select(ParseShortcutRow).Where(e => e is not null).Cast<AbbrEntry>().ToList();
        // Unnumbered shortcuts (AbbrNo 0) sort first, and ties are ordered by name.
        return entries.OrderBy(e => e.AbbrNo).ThenBy(e => e.Name).ToList();
    }

    /// <inheritdoc />
    public async Task<AbbrEntry> GetAsync(int abbrNo, CancellationToken ct = default)
    {
        // Scans rows in device order and returns the first match. With duplicate numbers, such as
        // several 0s, only the earliest row is reachable.
        var rows = await FetchShortcutRowsAsync(ct);
        foreach (var r in rows)
        {
            var entry = ParseShortcutRow(r);
            if (entry is not null && entry.AbbrNo == abbrNo) return entry;
        }
        // Also reached when the table fetch returned nothing, because FetchShortcutRowsAsync hides
        // parse failures.
        throw new MfpException($"shortcut {abbrNo} not found");
    }

    /// <summary>List network destinations configured on the Lexmark MFP.</summary>
    public async Task<List<LexmarkNetworkDestination>> ListNetworkDestinationsAsync(CancellationToken ct = default)
    {
        var body = new JsonObject();
        // Posts an empty JSON object. The rows come from the settings array in the response, not
        // from a responseData wrapper.
        var resp = await _client.PostJsonAsync(NetworkListPath, body, ct);
        if (resp["settings"] is not JsonArray settings)
            return new List<LexmarkNetworkDestination>();

        var result = new List<LexmarkNetworkDestination>();
        foreach (var dictNode in settings.OfType<JsonObject>())
        {
            // Only settings entries marked multipleInstance that also have a tableData array
            // contribute rows.
            if (dictNode["displayType"]?.ToString() != "multipleInstance") continue;
            if (dictNode["tableData"] is not JsonArray tableData) continue;
            foreach (var row in tableData.OfType<JsonObject>())
            {
                var guidNode = row["de_network_guid"];
                // The guid may be an object with a value field or a scalar, the same two shapes
                // ParseShortcutRow handles for name.
                var guid = guidNode is JsonObject gObj
                    ? gObj["value"]?.ToString() ?? ""
                    : guidNode?.ToString() ?? "";
                // If parsing fails, connType stays 0, the SMB code, and the default label becomes
                // "SMB".
                int.TryParse(row["de_network_connectionType"]?.ToString(), out var connType);
                // Codes outside the three known types leave defLabel null, so the label falls back
                // to "".
                ConnectionLabel.TryGetValue(connType, out var defLabel);
                var connLabel = row["de_network_connectionTypeLabel"]?.ToString()
                                ?? defLabel ?? "";
                result.Add(new LexmarkNetworkDestination(
                    Guid: guid,
                    Name: row["de_network_displayName"]?.ToString() ?? "",
                    Address: row["de_network_address"]?.ToString() ?? "",
                    ConnectionType: connType,
                    ConnectionTypeLabel: connLabel));
            }
        }
        return result;
    }

    // ---- Form walking / patching ----

    /// <summary>
    /// Walk a Lexmark form-tree and collect every {name, value} pair as a flat dict.
    /// Used to build the originalValues payload — Lexmark resends every leaf as-is.
    /// </summary>
    internal static JsonObject WalkOriginalValues(JsonNode node, JsonObject? acc = null)
    {
        // Depth-first walk that visits children before their parent. When a name repeats, the last
        // one visited wins. For {name:"a", value:"x", items:[{name:"b", value:true}]} the result
        // is {b:true, a:"x"}.
        acc ??= new JsonObject();
        switch (node)
        {
            case JsonArray arr:
                // Null items fall through the switch and add nothing.
                foreach (var item in arr) WalkOriginalValues(item!, acc);
                break;
            case JsonObject obj:
                foreach (var child in obj.ToList()) WalkOriginalValues(child.Value!, acc);
                var name = obj["name"]?.ToString();
                if (!string.IsNullOrEmpty(name) && obj.ContainsKey("value"))
                {
                    var value = obj["value"];
                    // A name whose value is an object or array never appears in the result, not
                    // even as null.
                    if (value is not JsonObject && value is not JsonArray)
                    {
                        // scalar values only; structured (combobox/network) ones skipped
                        acc[name] = value?.DeepClone();
                    }
                }
                break;
        }
        return acc;
    }

    /// <summary>
    /// Overwrites the value of every object, at any depth, whose name is a key in updates. Every
    /// duplicate is hit, and update keys missing from the tree are silently ignored. A parent is
    /// patched before its children.
    /// </summary>
    internal static void PatchValues(JsonNode node, IReadOnlyDictionary<string, JsonNode?> updates)
    {
        if (node is JsonArray arr)
        {
            foreach (var item in arr) PatchValues(item!, updates);
            return;
        }
        if (node is not JsonObject obj) return;

        var name = obj["name"]?.ToString();
        // Only nodes that already have a value key are changed; no value field is ever added.
        if (!string.IsNullOrEmpty(name) && obj.ContainsKey("value") && updates.TryGetValue(name, out var nv))
        {
            // Cloned because one update node may be written into several places in the tree.
            obj["value"] = nv?.DeepClone();
        }
        foreach (var child in obj.ToList())
        {
            PatchValues(child.Value!, updates);
        }
    }

    /// <summary>
    /// Shared static template. Callers always DeepClone it, because attaching this instance to a
    /// payload would parent it and a second use would throw.
    /// </summary>
    private static readonly JsonObject EmptyTableValues = new()
    {
        ["de_network"] = "",
        ["de_email"] = "",
        ["de_fax"] = "",
        ["de_copy_remote"] = "",
        ["customprompt"] = "",
    };

    /// <summary>
    /// Each field value is sent as JSON text: a string becomes a quoted JSON string, a bool becomes
    /// true or false, and null becomes "null". The reply is always returned as an object.
    /// </summary>
    private async Task<JsonObject> PostJsonFormAsync(string path, IReadOnlyDictionary<string, JsonNode?> fields, CancellationToken ct)
    {
        var formFields = fields.ToDictionary(kv => kv.Key, kv => kv.Value?.ToJsonString() ?? "null");
        var body = await _client.PostFormAsync(path, formFields, ct);
        try
        {
            var parsed = JsonNode.Parse(Encoding.UTF8.GetString(body));
            if (parsed is JsonObject obj) return obj;
            // A valid JSON reply that is not an object, or a body that does not parse, is wrapped
            // as {_raw: text}. Status checks then see no "success" and throw.
            return new JsonObject { ["_raw"] = Encoding.UTF8.GetString(body) };
        }
        catch (JsonException)
        {
            return new JsonObject { ["_raw"] = Encoding.UTF8.GetString(body) };
        }
    }

    // ---- Shortcut CRUD ----

    /// <summary>
    /// End-to-end create of a shortcut that points to a network destination.
    /// Walks AddProfile → AddNetworkDest → Save (destination) → Save (shortcut).
    /// </summary>
    public async Task<JsonObject> CreateNetworkShortcutAsync(
        string name,
        string host,
        string folder = "",
        int connectionType = ConnectionTypeFtp,
        int? port = null,
        string user = "",
        string password = "",
        string domain = "",
        bool passive = true,
        int shortcutNumber = 0,
        bool displayInPanel = false,
        bool startScanOnLaunch = false,
        CancellationToken ct = default)
    {
        // All argument checks run before any request, so invalid input sends nothing to the
        // device.
        if (string.IsNullOrEmpty(name)) throw new MfpException("shortcut name is required");
        if (string.IsNullOrEmpty(host)) throw new MfpException("host is required");
        if (connectionType is not ConnectionTypeSmb and not ConnectionTypeFtp and not ConnectionTypeSftp)
            throw new MfpException($"unknown connection_type {connectionType}");

        // The address uses the \\host\folder form for all three connection types. Only leading
        // separators are trimmed: host "h" and folder "/scans/a" give "\\h\scans/a", and an empty
        // folder gives "\\h\".
        var relFolder = (folder ?? "").TrimStart('/', '\\');
        var address = string.IsNullOrEmpty(relFolder)
            ? @"\\" + host + @"\"
            : @"\\" + host + @"\" + relFolder;
        // An explicit port wins; otherwise SMB uses 445, FTP 21 and SFTP 22. The discard arm
        // cannot be reached after the validation above.
        var effPort = port ?? connectionType switch
        {
            ConnectionTypeSmb => 445,
            ConnectionTypeFtp => 21,
            ConnectionTypeSftp => 22,
            _ => 21,
        };
        // "3" is used whenever a user is given and "0" otherwise, so a password without a user
        // still produces "0".
        var authOption = string.IsNullOrEmpty(user) ? "0" : "3";

        // Step 1 — AddProfile
        var step1Path = ConfigPath + "?action=profile";
        // AddProfile with an empty wfguid opens a new profile form. The whole reply is then passed
        // on as previousData in step 2.
        var step1Payload = new Dictionary<string, JsonNode?>
        {
            ["previousData"] = new JsonObject { ["methodName"] = "AddProfile", ["wfguid"] = "" },
            ["dataHasChanged"] = new JsonObject { ["shortcuts"] = new JsonArray() },
        };
        var step1State = await PostJsonFormAsync(step1Path, step1Payload, ct);

        // Step 2 — AddNetworkDest
        var step2Path = ConfigPath + "?action=destination&fromshortcut=true&de_network=add&";
        // The shortcut name already travels here as wf_workflow_name in the page change list; step
        // 4 sets it again in the form tree.
        var step2Payload = new Dictionary<string, JsonNode?>
        {
            ["previousData"] = step1State,
            ["dataHasChanged"] = new JsonObject
            {
                ["page"] = new JsonArray(
                    new JsonObject { ["id"] = "wf_workflow_name", ["value"] = name }),
            },
        };
        var step2Response = await PostJsonFormAsync(step2Path, step2Payload, ct);

        // Without pageInfo there is no saveURL and no schema to patch, so the chain stops before
        // anything is saved.
        if (!step2Response.ContainsKey("pageInfo"))
            throw new MfpException("destination form did not return a page schema: " + Trunc(step2Response.ToJsonString(), 200));

        // Numbers are sent as strings and flags as JSON booleans. Passive mode is true only for
        // FTP with passive set, so SMB and SFTP always send false.
        var destPatch = new Dictionary<string, JsonNode?>
        {
            ["de_network_connectionType"] = connectionType.ToString(),
            ["de_network_displayName"] = name,
            ["de_network_address"] = address,
            ["de_network_port"] = effPort.ToString(),
            ["de_network_passiveMode"] = connectionType == ConnectionTypeFtp && passive,
            ["de_network_authoption"] = authOption,
            ["de_network_enable_index_file"] = false,
        };
        // Domain, user and password are written only when non-empty; otherwise the form's existing
        // values stay.
        if (!string.IsNullOrEmpty(domain)) destPatch["de_network_domain"] = domain;
        if (!string.IsNullOrEmpty(user)) destPatch["de_network_username"] = user;
        if (!string.IsNullOrEmpty(password)) destPatch["de_network_password"] = password;

        // Mutates step2Response in place. As a result, newData in step 3 carries the patched tree,
        // and originalValues already holds the new values.
        PatchValues(step2Response["settings"]!, destPatch);
        var patchedSettings = step2Response["settings"]!;

        // pageInfo.saveURL is the literal Lexmark POST target — copy verbatim.
        if (step2Response["pageInfo"]?["saveURL"]?.ToString() is not string destSaveUrl)
            throw new MfpException("destination form lacks pageInfo.saveURL");
        // newData is the full patched destination form, and the page list repeats each patched
        // field as an {id, value} pair.
        var step3Payload = new Dictionary<string, JsonNode?>
        {
            ["newData"] = step2Response,
            ["dataHasChanged"] = new JsonObject
            {
                ["page"] = new JsonArray(destPatch.Select(kv => (JsonNode)new JsonObject
                {
                    ["id"] = kv.Key,
                    ["value"] = kv.Value?.DeepClone(),
                }).ToArray()),
            },
            ["originalTableValues"] = EmptyTableValues.DeepClone(),
            ["originalValues"] = WalkOriginalValues(patchedSettings),
        };

        // The save target comes from the device's reply, not from a constant in this class.
        var step3Response = await PostJsonFormAsync(destSaveUrl, step3Payload, ct);
        // Anything but "success" throws; the {_raw} fallback has no status, so it also fails here.
        if (step3Response["status"]?.ToString() != "success")
            throw new MfpException($"destination save failed: status={step3Response["status"]} desc={step3Response["description"]}");

        // Step 4 — Save (shortcut form) with shortcutNumber, name, etc.
        if (step3Response["newData"] is not JsonObject step3NewData)
            throw new MfpException("destination save did not return shortcut form state");

        // The default shortcutNumber 0 is sent as "0"; both confirm flags are always switched off.
        var shortcutPatch = new Dictionary<string, JsonNode?>
        {
            ["wf_workflow_name"] = name,
            ["wf_workflow_number"] = shortcutNumber.ToString(),
            ["wf_workflow_displayInPanel"] = displayInPanel,
            ["wf_workflow_startScanOnLaunch"] = startScanOnLaunch,
            ["tf_confirm_etask"] = false,
            ["tf_confirm_print"] = false,
        };
        PatchValues(step3NewData["settings"]!, shortcutPatch);

        if (step3NewData["pageInfo"]?["saveURL"]?.ToString() is not string shortcutSaveUrl)
            throw new MfpException("shortcut form lacks pageInfo.saveURL");
        // Unlike step 3, the page change list is empty. The shortcut changes travel only in the
        // patched newData tree and in originalValues.
        var step4Payload = new Dictionary<string, JsonNode?>
        {
            ["newData"] = step3NewData,
            ["dataHasChanged"] = new JsonObject
            {
                ["page"] = new JsonArray(),
            },
            ["originalTableValues"] = EmptyTableValues.DeepClone(),
            ["originalValues"] = WalkOriginalValues(step3NewData["settings"]!),
        };

        var step4Response = await PostJsonFormAsync(shortcutSaveUrl, step4Payload, ct);
        if (step4Response["status"]?.ToString() != "success")
            throw new MfpException($"shortcut save failed: status={step4Response["status"]} desc={step4Response["description"]}");

        // Returns the shortcut save reply, already known to carry status "success".
        return step4Response;
    }

    /// <summary>
    /// Load the shortcut's full profile form schema (parallel to the destination
    /// edit flow but using the profile route with edit=yes). Used by UpdateShortcutAsync
    /// to patch wf_workflow_* fields without recreating the destination.
    /// </summary>
    public Task<JsonObject> LoadShortcutForEditAsync(string wfguid, CancellationToken ct = default)
    {
        // The wfguid is appended to the query as given.
        if (string.IsNullOrEmpty(wfguid)) throw new MfpException("wfguid is required");
        var pathWithQuery = ConfigPath + "?action=profile&edit=yes&wfuid=" + wfguid;
        // A non-JSON reply comes back as {_raw}, which has no pageInfo, so UpdateShortcutAsync
        // treats it as not loadable.
        return PostJsonFormAsync(pathWithQuery, new Dictionary<string, JsonNode?>(), ct);
    }

    /// <summary>
    /// Load the network destination's edit-form schema. Returned JsonObject includes
    /// pageInfo.saveURL — the literal URL to POST the Save call back to.
    /// </summary>
    public async Task<JsonObject> LoadNetworkDestinationForEditAsync(string destGuid, int tableCounter = 0, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(destGuid)) throw new MfpException("destGuid is required");

        // The main tree is fetched first and sent back, serialized, as previousData. It goes
        // through the plain string form post, so it travels as one JSON string field.
        var mainTree = await _client.GetJsonAsync(MainPath, ct);
        var payload = new Dictionary<string, string>
        {
            ["previousData"] = mainTree.ToJsonString(),
            ["tableCounter"] = tableCounter.ToString(),
            ["wfuid"] = destGuid,
            ["isModified"] = "true",
        };
        var body = await _client.PostFormAsync(
            ConfigPath + "?action=destination&de_network=edit", payload, ct);
        JsonNode? parsed;
        try { parsed = JsonNode.Parse(Encoding.UTF8.GetString(body)); }
        catch (JsonException) { parsed = null; }
        // Unlike the other loaders, a non-JSON or non-object reply throws here instead of being
        // wrapped in {_raw}.
        if (parsed is not JsonObject obj)
            throw new MfpException("non-JSON edit-form response");
        return obj;
    }

    /// <summary>
    /// Update a shortcut's display name / shortcut number / display-in-panel /
    /// start-scan-on-launch flags. Either pass `name` directly or omit to leave
    /// the existing display name unchanged.
    /// </summary>
    public async Task<JsonObject> UpdateShortcutAsync(
        string wfguid,
        string? name = null,
        int? shortcutNumber = null,
        bool? displayInPanel = null,
        bool? startScanOnLaunch = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(wfguid)) throw new MfpException("wfguid is required");

        // The loaded form is both the base that gets patched and the source of its own save URL.
        var loaded = await LoadShortcutForEditAsync(wfguid, ct);
        if (loaded["pageInfo"]?["saveURL"] is not { } saveUrlNode || saveUrlNode.ToString() is not string saveUrl)
            throw new MfpException($"shortcut {wfguid} could not be loaded for edit");

        var patch = new Dictionary<string, JsonNode?>();
        if (name != null) patch["wf_workflow_name"] = name;
        if (shortcutNumber.HasValue) patch["wf_workflow_number"] = shortcutNumber.Value.ToString();
        if (displayInPanel.HasValue) patch["wf_workflow_displayInPanel"] = displayInPanel.Value;
        if (startScanOnLaunch.HasValue) patch["wf_workflow_startScanOnLaunch"] = startScanOnLaunch.Value;
        // With no arguments set, no save is posted; the caller gets the loaded form, which has no
        // status field.
        if (patch.Count == 0) return loaded;  // nothing to change

        // The patch runs before WalkOriginalValues below, so originalValues carries the new
        // values.
        PatchValues(loaded["settings"]!, patch);

        var payload = new Dictionary<string, JsonNode?>
        {
            ["newData"] = loaded,
            ["dataHasChanged"] = new JsonObject
            {
                ["page"] = new JsonArray(patch.Select(kv => (JsonNode)new JsonObject
                {
                    ["id"] = kv.Key,
                    ["value"] = kv.Value?.DeepClone(),
                }).ToArray()),
            },
            ["originalTableValues"] = EmptyTableValues.DeepClone(),
            ["originalValues"] = WalkOriginalValues(loaded["settings"]!),
        };

        var resp = await PostJsonFormAsync(saveUrl, payload, ct);
        if (resp["status"]?.ToString() != "success")
            throw new MfpException($"shortcut update failed: status={resp["status"]} desc={resp["description"]}");
        return resp;
    }

    /// <summary>
    /// Update a network destination in place. Omit any field to leave it unchanged.
    /// </summary>
    public async Task<JsonObject> UpdateNetworkDestinationAsync(
        string destGuid,
        string? name = null,
        string? host = null,
        string? folder = null,
        int? connectionType = null,
        int? port = null,
        string? user = null,
        string? password = null,
        string? domain = null,
        bool? passive = null,
        CancellationToken ct = default)
    {
        // An empty destGuid is rejected inside the loader before any request is sent.
        var loaded = await LoadNetworkDestinationForEditAsync(destGuid, 0, ct);
        if (loaded["pageInfo"]?["saveURL"] is not { } saveUrlNode || saveUrlNode.ToString() is not string saveUrl)
            throw new MfpException($"destination {destGuid} could not be loaded for edit");

        var patch = new Dictionary<string, JsonNode?>();

        if (name != null) patch["de_network_displayName"] = name;

        if (host != null || folder != null)
        {
            // Address is composed of host + folder; if either is unset on this
            // call, fall back to the existing address parts.
            var origAddress = WalkOriginalValues(loaded["settings"]!)["de_network_address"]?.ToString() ?? "";
            var existingHost = "";
            var existingFolder = "";
            // For "\\srv\scans\in\" this leaves host "srv" and folder "scans\in", since the
            // trailing backslash is trimmed. Passing only host "new" then gives "\\new\scans\in".
            // A stored address not starting with \\ leaves both parts empty.
            if (origAddress.StartsWith(@"\\"))
            {
                var rest = origAddress[2..];
                var slash = rest.IndexOf('\\');
                if (slash < 0)
                {
                    existingHost = rest;
                }
                else
                {
                    existingHost = rest[..slash];
                    existingFolder = rest[(slash + 1)..].TrimEnd('\\');
                }
            }
            var newHost = host ?? existingHost;
            var newFolder = (folder ?? existingFolder).TrimStart('/', '\\');
            patch["de_network_address"] = string.IsNullOrEmpty(newFolder)
                ? @"\\" + newHost + @"\"
                : @"\\" + newHost + @"\" + newFolder;
        }

        if (connectionType.HasValue)
        {
            // This check runs after the load request but before the save, so a bad code changes
            // nothing on the device.
            if (connectionType is not (ConnectionTypeSmb or ConnectionTypeFtp or ConnectionTypeSftp))
                throw new MfpException($"unknown connection_type {connectionType}");
            patch["de_network_connectionType"] = connectionType.Value.ToString();
        }

        if (port.HasValue) patch["de_network_port"] = port.Value.ToString();
        // Unlike the create path, passive mode is written whatever the connection type is.
        if (passive.HasValue) patch["de_network_passiveMode"] = passive.Value;
        if (domain != null) patch["de_network_domain"] = domain;

        if (user != null || password != null)
        {
            // Lexmark refuses authoption=3 with empty username — keep them consistent;
            // an omitted user or password keeps the one the destination has
            user ??= WalkOriginalValues(loaded["settings"]!)["de_network_username"]?.ToString() ?? "";
            patch["de_network_username"] = user;
            if (password != null) patch["de_network_password"] = password;
            patch["de_network_authoption"] = string.IsNullOrEmpty(user) ? "0" : "3";
        }

        // With an empty patch the save is still posted, with an empty page list, unlike
        // UpdateShortcutAsync, which returns early.
        if (patch.Count > 0) PatchValues(loaded["settings"]!, patch);

        var payload = new Dictionary<string, JsonNode?>
        {
            ["newData"] = loaded,
            ["dataHasChanged"] = new JsonObject
            {
                ["page"] = new JsonArray(patch.Select(kv => (JsonNode)new JsonObject
                {
                    ["id"] = kv.Key,
                    ["value"] = kv.Value?.DeepClone(),
                }).ToArray()),
            },
            ["originalTableValues"] = EmptyTableValues.DeepClone(),
            ["originalValues"] = WalkOriginalValues(loaded["settings"]!),
        };

        var resp = await PostJsonFormAsync(saveUrl, payload, ct);
        if (resp["status"]?.ToString() != "success")
            throw new MfpException($"destination update failed: status={resp["status"]} desc={resp["description"]}");
        return resp;
    }

    /// <summary>Remove a network destination by wfguid.</summary>
    public async Task<JsonObject> DeleteNetworkDestinationAsync(string guid, CancellationToken ct = default)
    {
        // The form field holds JSON array text built by concatenation; guid "g1" is sent as
        // ["g1"].
        if (string.IsNullOrEmpty(guid)) throw new MfpException("guid is required");
        var body = await _client.PostFormAsync(
            ConfigPath + "?action=destination&de_network=delete",
            new Dictionary<string, string> { ["wfguids"] = "[\"" + guid + "\"]" },
            ct);
        try
        {
            // Returns the parsed reply or {_raw} without checking status; callers inspect the
            // result themselves.
            return JsonNode.Parse(Encoding.UTF8.GetString(body)) as JsonObject
                   ?? new JsonObject { ["_raw"] = Encoding.UTF8.GetString(body) };
        }
        catch (JsonException)
        {
            return new JsonObject { ["_raw"] = Encoding.UTF8.GetString(body) };
        }
    }

    /// <summary>Remove a shortcut by wfguid.</summary>
    public async Task<JsonObject> DeleteShortcutByGuidAsync(string guid, CancellationToken ct = default)
    {
        // Same request shape as DeleteNetworkDestinationAsync, but on the profile route.
        if (string.IsNullOrEmpty(guid)) throw new MfpException("guid is required");
        var body = await _client.PostFormAsync(
            ConfigPath + "?action=profile&delete=yes",
            new Dictionary<string, string> { ["wfguids"] = "[\"" + guid + "\"]" },
            ct);
        try
        {
            return JsonNode.Parse(Encoding.UTF8.GetString(body)) as JsonObject
                   ?? new JsonObject { ["_raw"] = Encoding.UTF8.GetString(body) };
        }
        catch (JsonException)
        {
            return new JsonObject { ["_raw"] = Encoding.UTF8.GetString(body) };
        }
    }

    // ---- IAbbrService unified methods ----

    /// <inheritdoc />
    public Task<(byte[] ResponseBytes, string ResponseText)> CreateFtpAsync(FtpInput input, CancellationToken ct = default)
        => CreateNetworkBridgeAsync(input, ConnectionTypeFtp, ct);

    /// <inheritdoc />
    public Task<(byte[] ResponseBytes, string ResponseText)> CreateWebDavAsync(WebDavInput input, CancellationToken ct = default)
        => throw new MfpException(
            "Lexmark Scan Center does not have a WebDAV connection type. " +
            "Pick SMB, FTP, or SFTP via CreateNetworkShortcutAsync.");

    /// <inheritdoc />
    public Task<(byte[] ResponseBytes, string ResponseText)> UpdateFtpAsync(int abbrNo, FtpInput input, CancellationToken ct = default)
        => throw new NotImplementedException(
            "Lexmark in-place destination update is exposed via UpdateNetworkDestinationAsync(destGuid, ...) — " +
            "IAbbrService's AbbrNo-keyed signature doesn't fit Lexmark's GUID-keyed model.");

    /// <inheritdoc />
    public Task<(byte[] ResponseBytes, string ResponseText)> UpdateWebDavAsync(int abbrNo, WebDavInput input, CancellationToken ct = default)
        => throw new MfpException("Lexmark has no WebDAV connection type.");

    /// <inheritdoc />
    public async Task<(byte[] ResponseBytes, string ResponseText)> DeleteAsync(
        int abbrNo,
        string addressKind = "Public",
        string favorite = "",
        CancellationToken ct = default)
    {
        // addressKind / favorite ignored on Lexmark — no group/favorite concept.
        var rows = await FetchShortcutRowsAsync(ct);
        // Only the first row with a matching number is deleted; later duplicates remain. This
        // overload deletes no network destinations.
        foreach (var row in rows)
        {
            var entry = ParseShortcutRow(row);
            if (entry is null || entry.AbbrNo != abbrNo) continue;
            // Never empty here, because ParseShortcutRow already rejected rows without a wfguid.
            var guid = row["wfguid"]?.ToString() ?? "";
            var resp = await DeleteShortcutByGuidAsync(guid, ct);
            var status = resp["status"]?.ToString();
            // ResponseText is the reply's status, or null if the reply has none.
            return (Encoding.UTF8.GetBytes(resp.ToJsonString()), status);
        }
        throw new MfpException($"shortcut #{abbrNo} not found");
    }

    /// <inheritdoc />
    public async Task<(byte[] ResponseBytes, string ResponseText)> DeleteAsync(
        AbbrEntry entry,
        CancellationToken ct = default)
        {
            // Checked before any request, so an entry built by hand without a guid sends nothing.
            if (string.IsNullOrEmpty(entry.VendorGuid))
                throw new MfpException(
                    "Lexmark delete requires AbbrEntry.VendorGuid (wfguid). " +
                    "Pass an entry obtained from ListAllAsync — its VendorGuid is populated.");

            // Try to locate the network destination that serves this shortcut by
            // matching the shortcut name to network_discovery entries. Lexmark's
            // delete-profile call does NOT cascade — orphan destinations remain
            // and surface as #0 foreign-key constraint errors on later creates.
            // Cleaning up here makes the abstraction round-trip cleanly.
            var matchedDestinations = new List<LexmarkNetworkDestination>();
            try
            {
                var nets = await ListNetworkDestinationsAsync(ct).ConfigureAwait(false);
                // Matches on the trimmed display name, compared ordinally and case-sensitively.
                // Every destination with that name is selected, whether or not it serves this
                // shortcut.
                matchedDestinations = nets.Where(d =>
                    string.Equals(d.Name?.Trim(), entry.Name?.Trim(), StringComparison.Ordinal)).ToList();
            }
            catch
            {
                // Best-effort: even if we can't enumerate destinations, the
                // shortcut delete still proceeds. Orphans can be cleaned up
                // via DeleteNetworkDestinationAsync(guid) later.
            }

            // The shortcut is deleted first, and the destination deletes run whatever status this
            // reply returns.
            var resp = await DeleteShortcutByGuidAsync(entry.VendorGuid, ct);
            var destResults = new List<string>();
            foreach (var d in matchedDestinations)
            {
                // Destinations without a guid are skipped, because the delete call rejects an
                // empty guid.
                if (string.IsNullOrEmpty(d.Guid)) continue;
                try
                {
                    // Each destination delete has its own try, so one failure does not stop the
                    // rest; the failure is recorded in the summary.
                    var destResp = await DeleteNetworkDestinationAsync(d.Guid, ct);
                    destResults.Add($"{d.Guid}({d.Name})={destResp["status"]?.ToString() ?? "?"}");
                }
                catch (Exception ex)
                {
                    destResults.Add($"{d.Guid}({d.Name})=fail({ex.Message})");
                }
            }
            // Adds a summary such as "g1(Scans)=success, g2(Scans)=fail(msg)" to the shortcut
            // delete reply under _destinations.
            resp["_destinations"] = destResults.Count > 0
                ? string.Join(", ", destResults)
                : "(no network destination matched name='" + entry.Name + "')";
            // ResponseText is the shortcut delete status, not the destination results.
            return (Encoding.UTF8.GetBytes(resp.ToJsonString()), resp["status"]?.ToString());
        }

        /// <inheritdoc />
        public Task<(byte[] ResponseBytes, string ResponseText)> UpdateFtpAsync(AbbrEntry entry, FtpInput input, CancellationToken ct = default)
            => throw new NotImplementedException(
                "Lexmark in-place FTP destination update is not yet wired through IAbbrService. " +
                "Each shortcut references a destGuid; use UpdateNetworkDestinationAsync(destGuid, ...) " +
                "directly on LexmarkAbbrService for now.");

        /// <inheritdoc />
        public Task<(byte[] ResponseBytes, string ResponseText)> UpdateWebDavAsync(AbbrEntry entry, WebDavInput input, CancellationToken ct = default)
            => throw new MfpException("Lexmark Scan Center does not have a WebDAV connection type.");

    private async Task<(byte[] body, string status)> CreateNetworkBridgeAsync(
        FtpInput input,
        int connectionType,
        CancellationToken ct)
    {
        // Anonymous FTP is modeled as empty user+password.
        var user = input.Anonymous ? "" : input.User;
        // Empty credentials make CreateNetworkShortcutAsync choose authoption "0" and skip the
        // username and password fields.
        var password = input.Anonymous ? "" : input.Password;
        // No domain is passed and the shortcut number is always 0, so shortcuts created this way
        // are unnumbered.
        var resp = await CreateNetworkShortcutAsync(
                input.Name,
                input.Host,
                input.Folder,
                connectionType: connectionType,
                port: input.Port,
                user: user,
                password: password,
                passive: input.Passive,
                shortcutNumber: 0,
                ct: ct);
        // The reply is re-serialized for the byte payload, and its status becomes the response
        // text.
        return (Encoding.UTF8.GetBytes(resp.ToJsonString()), resp["status"]?.ToString());
    }

    /// <summary>
    /// A 250-character string with n 200 becomes its first 200 characters followed by "…"; shorter
    /// strings are returned unchanged.
    /// </summary>
    private static string Trunc(string s, int n) => s.Length > n ? s[..n] + "…" : s;
}
