// STAND-IN for the product's backend web API (legal documents, guides, model search, OID maps, drivers,
// default drivers, downloads, telemetry schedule/report, update check, check-in), which can't be had here.
// Every answer is computed from the request and the files in Data/ (read on each request); what is posted
// (telemetry reports, check-ins) is kept in memory and can be read back with GET.
// Run: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080   [--data <dir>]
// Envelope of every JSON answer: { status, code, content, message }.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using PriraRix.Backend;

var builder = WebApplication.CreateBuilder(args);
var data = new BackendData(Path.GetFullPath(builder.Configuration["data"]
    ?? Path.Combine(builder.Environment.ContentRootPath, "Data")));
var api = builder.Build();

var reports = new ConcurrentQueue<JsonObject>();
var checkins = new ConcurrentQueue<JsonObject>();

// ── legal documents (markdown as plain text) ──
api.MapGet("/api/legal/{docType}", (string docType) =>
    data.LegalMarkdown(docType) is { } md ? Results.Text(md, "text/markdown; charset=utf-8") : Env.NotFound("legal document " + docType));

// ── guides: model → manufacturer → default cascade for a topic ──
api.MapGet("/api/public/guides/resolve", (string? topic, string? manufacturer, string? modelName) =>
{
    if (string.IsNullOrWhiteSpace(topic)) return Env.BadRequest("topic is required");
    return data.ResolveGuide(topic, manufacturer, modelName) is { } g ? Env.Ok(g) : Env.NotFound("no guide for " + topic);
});

api.MapGet("/api/public/models/search", (string? q, int? limit) =>
    Env.Ok(string.IsNullOrWhiteSpace(q) ? new JsonArray() : data.SearchModels(q, Math.Clamp(limit ?? 20, 1, 100))));

// ── OID maps (Data/oid-maps.json), case-insensitive model name ──
api.MapGet("/api/oid/maps", (string? modelName) =>
{
    if (string.IsNullOrWhiteSpace(modelName)) return Env.BadRequest("modelName is required");
    return data.OidMap(modelName) is { } m ? Env.Ok(m) : Env.NotFound("no OID map for " + modelName);
});

// ── drivers ──
api.MapGet("/api/public/default-drivers", (string? osType) =>
    string.IsNullOrWhiteSpace(osType) ? Env.BadRequest("osType is required") : Env.Ok(data.DefaultDrivers(osType)));

api.MapGet("/api/public/drivers/info", (string? modelName, string? osType, string? architecture, string? osVersion) =>
{
    if (string.IsNullOrWhiteSpace(modelName) || string.IsNullOrWhiteSpace(osType)) return Env.BadRequest("modelName and osType are required");
    return Env.Ok(data.DriverInfo(modelName, osType, architecture ?? "x64"));
});

// ── downloads: meta (size, SHA-256, file URL) and the file itself ──
api.MapGet("/api/public/downloads/{code}", (string code) =>
    data.Download(code) is { } d
        ? Env.Ok(new JsonObject
        {
            ["downloadUrl"] = $"/api/public/downloads/{code}/file",
            ["fileSizeBytes"] = d.Bytes.LongLength,
            ["fileHashSha256"] = d.Sha256,
            ["fileOriginalName"] = d.FileName,
        })
        : Env.NotFound("no download " + code));

api.MapGet("/api/public/downloads/{code}/file", (string code) =>
    data.Download(code) is { } d ? Results.File(d.Bytes, d.ContentType, d.FileName) : Env.NotFound("no download " + code));

// ── telemetry ──
api.MapGet("/api/public/telemetry/schedule", (string? agentId) =>
    string.IsNullOrWhiteSpace(agentId) ? Env.BadRequest("agentId is required") : Env.Ok(data.Schedule(agentId)));

api.MapPost("/api/public/telemetry/report", (JsonObject report) =>
{
    var kind = (string?)report["kind"];
    if (kind is not ("STATUS" or "COUNTER") || string.IsNullOrWhiteSpace((string?)report["agentId"]))
        return Env.BadRequest("kind (STATUS|COUNTER) and agentId are required");
    var id = Guid.NewGuid().ToString("N");
    report["reportId"] = id;
    report["receivedAt"] = DateTimeOffset.UtcNow;
    reports.Enqueue(report);
    return Env.Ok(new JsonObject { ["reportId"] = id });
});

api.MapGet("/api/public/telemetry/reports", (string? agentId, string? kind) =>
    Env.Ok(new JsonArray(reports
        .Where(r => Matches(r, "agentId", agentId) && Matches(r, "kind", kind))
        .Select(r => (JsonNode)r.DeepClone()).ToArray())));

// ── update check (newer version only when the data says so) and check-in ──
api.MapGet("/api/public/updates/latest", (string? app, string? osType, string? architecture, string? currentVersion) =>
{
    if (string.IsNullOrWhiteSpace(app) || string.IsNullOrWhiteSpace(osType)) return Env.BadRequest("app and osType are required");
    return data.LatestRelease(app, osType) is { } r ? Env.Ok(r) : Env.NotFound($"no release of {app} for {osType}");
});

api.MapPost("/api/public/checkin", (JsonObject body, HttpRequest req) =>
{
    if (string.IsNullOrWhiteSpace((string?)body["agentId"])) return Env.BadRequest("agentId is required");
    var id = Guid.NewGuid().ToString("N");
    body["checkinId"] = id;
    body["userAgent"] = req.Headers.UserAgent.ToString();
    body["receivedAt"] = DateTimeOffset.UtcNow;
    checkins.Enqueue(body);
    return Env.Ok(new JsonObject { ["checkinId"] = id });
});

api.MapGet("/api/public/checkin", (string? agentId) =>
    Env.Ok(new JsonArray(checkins.Where(c => Matches(c, "agentId", agentId)).Select(c => (JsonNode)c.DeepClone()).ToArray())));

api.Run();

static bool Matches(JsonObject o, string key, string? want) =>
    string.IsNullOrWhiteSpace(want) || string.Equals((string?)o[key], want, StringComparison.OrdinalIgnoreCase);

namespace PriraRix.Backend
{
    /// <summary>The product API's standard envelope.</summary>
    internal static class Env
    {
        public static IResult Ok(JsonNode? content) =>
            Results.Json(new JsonObject { ["status"] = 200, ["code"] = "OK", ["content"] = content, ["message"] = null });

        public static IResult NotFound(string message) => Fail(404, "NOT_FOUND", message);
        public static IResult BadRequest(string message) => Fail(400, "BAD_REQUEST", message);

        private static IResult Fail(int status, string code, string message) =>
            Results.Json(new JsonObject { ["status"] = status, ["code"] = code, ["content"] = null, ["message"] = message },
                statusCode: status);
    }
}
