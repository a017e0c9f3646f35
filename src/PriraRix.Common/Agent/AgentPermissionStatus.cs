using System.Text.Json;

namespace PriraRix.Common.Agent;

/// <summary>
/// Permission snapshot written by the agent (permission-status.json) and shown by the diagnostics window.
/// Values: "granted" / "denied" / "unknown" (Downloads folder), "verified" / "requested" / "unknown" (local network).
/// </summary>
public sealed class AgentPermissionStatus
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string? DownloadsFolder { get; set; }
    public string? LocalNetwork { get; set; }
    public DateTimeOffset CheckedUtc { get; set; }

    /// <summary>The status saved at <paramref name="path"/>, or null when missing or unreadable.</summary>
    public static AgentPermissionStatus? TryRead(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<AgentPermissionStatus>(File.ReadAllText(path), Json) : null;
        }
        catch
        {
            return null;
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}
