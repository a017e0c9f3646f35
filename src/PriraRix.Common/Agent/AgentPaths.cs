namespace PriraRix.Common.Agent;

/// <summary>
/// Per-user locations shared by the wizard and the agent (~/.prirarix, logs under it).
/// Read on every call, so the root follows the user profile (HOME) of the running process.
/// </summary>
public static class AgentPaths
{
    public static string ConfigDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".prirarix");
    public static string LogDirectory => Path.Combine(ConfigDirectory, "logs");
    public static string PermissionStatusFile => Path.Combine(ConfigDirectory, "permission-status.json");
    public static string CertificateFile => Path.Combine(ConfigDirectory, "webdav.pfx");
    public static string OidMapCacheDir => Path.Combine(ConfigDirectory, "oidmaps");
    /// <summary>Default scan folder: the config's Folder under the user's Downloads.</summary>
    public static string ScanRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", new AgentConfig().Folder);
}
