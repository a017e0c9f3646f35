// STAND-IN for the product's backend (see Program.cs): answers computed from the files in Data/, read on each request.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PriraRix.Backend;

/// <summary>A file the backend serves: bytes, SHA-256 (lower-case hex), name and content type.</summary>
internal sealed record DownloadFile(byte[] Bytes, string Sha256, string FileName, string ContentType);

internal sealed partial class BackendData(string dir)
{
    // Fixed entry time, so the same driver folder always zips to the same bytes (same SHA-256 across restarts).
    private static readonly DateTimeOffset ZipTime = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    // ── legal ──
    public string? LegalMarkdown(string docType)
    {
        if (!DocTypeRule().IsMatch(docType)) return null;
        var path = Path.Combine(dir, "legal", docType.ToLowerInvariant() + ".md");
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    // ── models ──
    public JsonArray SearchModels(string q, int limit)
    {
        var nq = Norm(q);
        var hits = Rows("models.json")
            .Where(m => Norm(Str(m, "modelName")).Contains(nq) || Norm(Str(m, "displayName")).Contains(nq))
            .OrderBy(m => Norm(Str(m, "modelName")).StartsWith(nq) || Norm(Str(m, "displayName")).StartsWith(nq) ? 0 : 1)
            .ThenBy(m => Str(m, "displayName"), StringComparer.OrdinalIgnoreCase)
            .Take(limit);
        return new JsonArray(hits.Select(m => m.DeepClone()).ToArray());
    }

    private JsonObject? FindModel(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var models = Rows("models.json").ToList();
        return models.FirstOrDefault(m => Eq(Str(m, "modelName"), name.Trim()) || Eq(Str(m, "displayName"), name.Trim()))
            ?? models.FirstOrDefault(m => Norm(Str(m, "modelName")) == Norm(name) || Norm(Str(m, "displayName")) == Norm(name));
    }

    // ── guides: the topic's guide for the model, else for the manufacturer, else the default one ──
    public JsonObject? ResolveGuide(string topic, string? manufacturer, string? modelName)
    {
        var model = FindModel(modelName);
        manufacturer = string.IsNullOrWhiteSpace(manufacturer) ? (model is null ? null : Str(model, "manufacturer")) : manufacturer;
        var guides = Rows("guides.json").Where(g => Eq(Str(g, "topic"), topic)).ToList();
        var guide = guides.FirstOrDefault(g => Eq(Str(g, "scopeKind"), "MODEL") && model is not null && Eq(Str(g, "scopeValue"), Str(model, "modelName")))
            ?? guides.FirstOrDefault(g => Eq(Str(g, "scopeKind"), "MANUFACTURER") && manufacturer is not null && Eq(Str(g, "scopeValue"), manufacturer))
            ?? guides.FirstOrDefault(g => Eq(Str(g, "scopeKind"), "DEFAULT"));
        if (guide is null) return null;

        var id = (int)guide["guideInfoId"]!;
        var steps = new JsonArray();
        foreach (var s in (guide["steps"] as JsonArray ?? []).OfType<JsonObject>().OrderBy(s => (int)s["stepOrder"]!))
        {
            var order = (int)s["stepOrder"]!;
            var hasImage = !string.IsNullOrEmpty(Str(s, "image"));
            steps.Add(new JsonObject
            {
                ["stepOrder"] = order,
                ["titleKo"] = Str(s, "titleKo"),
                ["descriptionKo"] = Str(s, "descriptionKo"),
                ["mediaType"] = hasImage ? "IMAGE" : null,
                ["mediaUrl"] = hasImage ? $"/api/public/downloads/guide-{id}-{order}" : null,
                ["youtubeUrl"] = s["youtubeUrl"]?.DeepClone(),
            });
        }
        return new JsonObject
        {
            ["guideInfoId"] = id,
            ["topic"] = Str(guide, "topic"),
            ["scopeKind"] = Str(guide, "scopeKind"),
            ["scopeValue"] = guide["scopeValue"]?.DeepClone(),
            ["titleKo"] = Str(guide, "titleKo"),
            ["summaryKo"] = Str(guide, "summaryKo"),
            ["steps"] = steps,
        };
    }

    // ── OID maps (written for the stand-in printers into oid-maps.json) ──
    public JsonNode? OidMap(string modelName) =>
        Rows("oid-maps.json").FirstOrDefault(m => Eq(Str(m, "modelName"), modelName.Trim().TrimEnd('\0')))?.DeepClone();

    // ── drivers ──
    public JsonArray DefaultDrivers(string osType) =>
        new(Rows("default-drivers.json").Where(d => Eq(Str(d, "osType"), osType)).Select(d =>
        {
            var code = DefaultDriverCode(d);
            var file = Download(code)!;
            return (JsonNode)new JsonObject
            {
                ["manufacturer"] = Str(d, "manufacturer"),
                ["osType"] = Str(d, "osType"),
                ["version"] = Str(d, "version"),
                ["downloadUrl"] = "/api/public/downloads/" + code,
                ["sha256"] = file.Sha256,
                ["sizeBytes"] = file.Bytes.LongLength,
                ["fileOriginalName"] = file.FileName,
            };
        }).ToArray());

    public JsonObject DriverInfo(string modelName, string osType, string architecture)
    {
        var model = FindModel(modelName);
        JsonObject? driver = null;
        if (model is not null)
        {
            var manufacturer = Str(model, "manufacturer");
            var candidates = Rows("drivers.json")
                .Where(d => Eq(Str(d, "osType"), osType)
                            && (d["manufacturers"] as JsonArray ?? []).Any(m => Eq((string?)m, manufacturer))
                            && (Eq(Str(d, "architecture"), architecture) || Eq(Str(d, "architecture"), "any")))
                .OrderBy(d => Eq(Str(d, "architecture"), architecture) ? 0 : 1);
            if (candidates.FirstOrDefault() is { } d)
            {
                var code = "drv-" + Str(d, "driverInfoId");
                var file = Download(code)!;
                driver = new JsonObject
                {
                    ["driverInfoId"] = Str(d, "driverInfoId"),
                    ["driverName"] = Str(d, "driverName"),
                    ["version"] = Str(d, "version"),
                    ["fileSizeBytes"] = file.Bytes.LongLength,
                    ["fileHashSha256"] = file.Sha256,
                    ["osType"] = Str(d, "osType"),
                    ["architecture"] = Str(d, "architecture"),
                    ["fileOriginalName"] = file.FileName,
                    ["downloadUrl"] = "/api/public/downloads/" + code,
                };
            }
        }
        return new JsonObject
        {
            ["requestedModelName"] = modelName,
            ["matchedModel"] = model is null ? null : new JsonObject
            {
                ["modelId"] = model["modelInfoId"]?.DeepClone(),
                ["modelName"] = Str(model, "modelName"),
                ["displayName"] = Str(model, "displayName"),
                ["manufacturer"] = Str(model, "manufacturer"),
            },
            ["driver"] = driver,
        };
    }

    // ── downloads: the code says which data entry the file comes from ──
    public DownloadFile? Download(string code)
    {
        foreach (var d in Rows("default-drivers.json"))
            if (Eq(DefaultDriverCode(d), code)) return ZipOf(Str(d, "source"), Str(d, "fileName"));
        foreach (var d in Rows("drivers.json"))
            if (Eq("drv-" + Str(d, "driverInfoId"), code)) return ZipOf(Str(d, "source"), Str(d, "fileName"));
        foreach (var g in Rows("guides.json"))
            foreach (var s in (g["steps"] as JsonArray ?? []).OfType<JsonObject>())
                if (!string.IsNullOrEmpty(Str(s, "image")) && Eq($"guide-{(int)g["guideInfoId"]!}-{(int)s["stepOrder"]!}", code))
                    return FileOf(Path.Combine("guides", Str(s, "image")), "image/png");
        foreach (var u in Rows("updates.json"))
            if (Eq(UpdateCode(u), code)) return FileOf(Path.Combine("updates", Str(u, "file")), "application/octet-stream");
        return null;
    }

    // ── telemetry: the configured periods; offsets spread agents over the period by their id ──
    public JsonObject Schedule(string agentId)
    {
        var s = Object("telemetry-schedule.json");
        var status = (int)s["statusIntervalSeconds"]!;
        var counter = (int)s["counterIntervalSeconds"]!;
        var h = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(agentId));
        return new JsonObject
        {
            ["statusIntervalSeconds"] = status,
            ["counterIntervalSeconds"] = counter,
            ["statusOffsetSeconds"] = BitConverter.ToUInt32(h, 0) % (uint)status,
            ["counterOffsetSeconds"] = BitConverter.ToUInt32(h, 4) % (uint)counter,
            ["refreshSeconds"] = (int)s["refreshSeconds"]!,
        };
    }

    // ── updates: the highest version listed for the program and OS ──
    public JsonObject? LatestRelease(string app, string osType)
    {
        var u = Rows("updates.json")
            .Where(r => Eq(Str(r, "app"), app) && Eq(Str(r, "osType"), osType))
            .MaxBy(r => Version.Parse(Str(r, "latestVersion")));
        if (u is null) return null;
        var file = Download(UpdateCode(u))!;
        return new JsonObject
        {
            ["app"] = Str(u, "app"),
            ["latestVersion"] = Str(u, "latestVersion"),
            ["mandatory"] = (bool?)u["mandatory"] ?? false,
            ["releasePageUrl"] = u["releasePageUrl"]?.DeepClone(),
            ["releaseNotes"] = Str(u, "releaseNotes"),
            ["downloadUrl"] = "/api/public/downloads/" + UpdateCode(u),
            ["assetSize"] = file.Bytes.LongLength,
            ["assetName"] = file.FileName,
        };
    }

    // ── helpers ──
    private static string DefaultDriverCode(JsonObject d) => $"ddrv-{Str(d, "manufacturer")}-{Str(d, "osType")}".ToLowerInvariant();
    private static string UpdateCode(JsonObject u) => $"upd-{Str(u, "app")}-{Str(u, "osType")}-{Str(u, "latestVersion")}".ToLowerInvariant();

    private DownloadFile ZipOf(string source, string fileName)
    {
        var root = Path.Combine(dir, "drivers", source);
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var entry = zip.CreateEntry(Path.GetRelativePath(root, f).Replace('\\', '/'), CompressionLevel.Optimal);
                entry.LastWriteTime = ZipTime;
                using var dst = entry.Open();
                using var src = File.OpenRead(f);
                src.CopyTo(dst);
            }
        }
        var bytes = ms.ToArray();
        return new DownloadFile(bytes, Hex(bytes), fileName, "application/zip");
    }

    private DownloadFile FileOf(string relative, string contentType)
    {
        var bytes = File.ReadAllBytes(Path.Combine(dir, relative));
        return new DownloadFile(bytes, Hex(bytes), Path.GetFileName(relative), contentType);
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private IEnumerable<JsonObject> Rows(string file)
    {
        var path = Path.Combine(dir, file);
        return File.Exists(path) ? (JsonNode.Parse(File.ReadAllText(path)) as JsonArray ?? []).OfType<JsonObject>() : [];
    }

    private JsonObject Object(string file) => (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(dir, file)))!;

    private static string Str(JsonObject o, string key) => o[key]?.ToString() ?? "";
    private static bool Eq(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static string Norm(string s) => new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    [GeneratedRegex("^[A-Za-z0-9_-]+$")]
    private static partial Regex DocTypeRule();
}
