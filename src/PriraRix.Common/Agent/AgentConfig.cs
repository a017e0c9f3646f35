/*
 * Holds the agent's settings as a mutable object whose initializers give a freshly constructed
 * instance working defaults for folder, ports and timing.
 */
namespace PriraRix.Common.Agent;

public sealed class AgentConfig
{
    public int SchemaVersion { get; set; } = 1;
    public string Username { get; set; } = string.Empty;
    public string ProtectedPassword { get; set; } = string.Empty;
    public string ProtectedCertPassword { get; set; } = string.Empty;
    public string ProtectorScheme { get; set; } = string.Empty;
    public string Folder { get; set; } = "cylarelScan";
    public int SftpPort { get; set; } = 52222;
    public int WebDavSslPort { get; set; } = 50443;
    public string AgentId { get; set; } = string.Empty;
    public string BackendBaseUrl { get; set; } = "https://connect.example";
    public bool TelemetryEnabled { get; set; } = true;
    /// <summary>
    /// Both intervals are in seconds, so the defaults are 5 and 15 minutes.
    /// </summary>
    public int StatusIntervalSeconds { get; set; } = 300;
    public int CounterIntervalSeconds { get; set; } = 900;
    public int OidMapCacheTtlDays { get; set; } = 7;
    /// <summary>
    /// Has no initializer, so it stays default(DateTimeOffset) until a caller sets it.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; }
}
