using System.Security.Cryptography;
using System.Text.Json;
using PriraRix.Common.Security;

namespace PriraRix.Common.Agent;

/// <summary>Scan-server credentials as the agent and the wizard use them (secrets in plain text, memory only).</summary>
public sealed record AgentCredentials(string Username, string Password, string CertPassword, int SftpPort, int WebDavSslPort);

/// <summary>What the agent's telemetry, OID-map and backend clients read from the config.</summary>
public sealed record AgentTelemetrySettings(
    string AgentId, string BackendBaseUrl, int StatusIntervalSeconds, int CounterIntervalSeconds, int OidMapCacheTtlDays);

/// <summary>
/// The one agent config (<see cref="AgentConfig"/> as JSON under <see cref="AgentPaths.ConfigDirectory"/>),
/// shared by the wizard and the agent. The first <see cref="LoadOrCreate"/> creates the agent id, the scan
/// user name, password and certificate password; the passwords are stored protected by
/// <see cref="SecretProtector"/>. A hand-written partial file (e.g. only BackendBaseUrl) is completed
/// the same way, keeping what it already holds.
/// </summary>
public static class AgentConfigStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // keep base64 '+' readable
    };
    private static readonly object Gate = new();

    internal static string ConfigFile => Path.Combine(AgentPaths.ConfigDirectory, "agent-config.json");

    /// <summary>Credentials from the saved config; null when there is no (complete) config yet.</summary>
    /// <exception cref="CryptographicException">The secrets can't be unprotected for this user.</exception>
    public static AgentCredentials? Load()
    {
        var c = Read();
        if (c is null || string.IsNullOrEmpty(c.Username)
            || string.IsNullOrEmpty(c.ProtectedPassword) || string.IsNullOrEmpty(c.ProtectedCertPassword))
            return null;
        var protector = SecretProtector.CreateDefault();
        return new AgentCredentials(c.Username, protector.Unprotect(c.ProtectedPassword),
            protector.Unprotect(c.ProtectedCertPassword), c.SftpPort, c.WebDavSslPort);
    }

    /// <summary>Reads the config, creating (and saving) whatever it still lacks.</summary>
    /// <exception cref="IOException">The config file exists but can't be read.</exception>
    public static AgentConfig LoadOrCreate()
    {
        lock (Gate)
        {
            // A config that exists but can't be read now (locked, half-written, broken) is never replaced.
            var c = Read() ?? (File.Exists(ConfigFile)
                ? throw new IOException("the agent config can't be read: " + ConfigFile)
                : new AgentConfig());
            var changed = false;
            if (string.IsNullOrEmpty(c.AgentId)) { c.AgentId = Guid.NewGuid().ToString("D"); changed = true; }
            if (string.IsNullOrEmpty(c.Username)) { c.Username = "scan-" + RandomNumberGenerator.GetHexString(8, lowercase: true); changed = true; }
            if (string.IsNullOrEmpty(c.ProtectedPassword) || string.IsNullOrEmpty(c.ProtectedCertPassword))
            {
                var protector = SecretProtector.CreateDefault();
                c.ProtectorScheme = protector.Scheme;
                if (string.IsNullOrEmpty(c.ProtectedPassword)) c.ProtectedPassword = protector.Protect(NewSecret());
                if (string.IsNullOrEmpty(c.ProtectedCertPassword)) c.ProtectedCertPassword = protector.Protect(NewSecret());
                changed = true;
            }
            if (c.CreatedUtc == default) { c.CreatedUtc = DateTimeOffset.UtcNow; changed = true; }
            if (changed) Save(c);
            return c;
        }
    }

    /// <summary>Telemetry settings from the saved config (defaults when there is none yet).</summary>
    public static AgentTelemetrySettings LoadTelemetrySettings() => (Read() ?? new AgentConfig()).ToTelemetrySettings();

    public static AgentTelemetrySettings ToTelemetrySettings(this AgentConfig c) =>
        new(c.AgentId, c.BackendBaseUrl, c.StatusIntervalSeconds, c.CounterIntervalSeconds, c.OidMapCacheTtlDays);

    /// <summary>The saved config, or null when the file is missing or unreadable.</summary>
    internal static AgentConfig? Read()
    {
        try
        {
            return File.Exists(ConfigFile)
                ? JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(ConfigFile), Json)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static void Save(AgentConfig c)
    {
        Directory.CreateDirectory(AgentPaths.ConfigDirectory);
        var tmp = ConfigFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(c, Json));
        File.Move(tmp, ConfigFile, overwrite: true);
    }

    private static string NewSecret() =>
        RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789", 20);
}
