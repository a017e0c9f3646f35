using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriraRix.Common.Agent;

/// <summary>What the agent does when the laptop's IP no longer matches a printer's scan entry.</summary>
public enum ScanNotifyMode
{
    /// <summary>Ask (scan change dialog) once the new IP has settled.</summary>
    Immediate,
    /// <summary>Don't ask; leave the entry as it is.</summary>
    Never,
}

/// <summary>User preferences of the agent (preferences.json under ~/.prirarix), changed from the agent's windows.</summary>
public sealed class AgentPreferences
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string FilePath => Path.Combine(AgentPaths.ConfigDirectory, "preferences.json");

    public ScanNotifyMode ScanNotify { get; set; } = ScanNotifyMode.Immediate;

    /// <summary>Saved preferences, or the defaults when none are saved (or the file is unreadable).</summary>
    public static AgentPreferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AgentPreferences>(File.ReadAllText(FilePath), Json) ?? new AgentPreferences();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        return new AgentPreferences();
    }

    public void Save()
    {
        Directory.CreateDirectory(AgentPaths.ConfigDirectory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>How long a new IP must stay the same before the agent asks ("about 30 seconds").</summary>
    public TimeSpan SettleFor() => TimeSpan.FromSeconds(30);

    /// <summary>Re-check interval while a change is pending, short enough to ask soon after the settle time.</summary>
    public TimeSpan PollWhilePending() => TimeSpan.FromSeconds(10);
}
