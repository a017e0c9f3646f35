using PriraRix.Common.Agent;

namespace PriraRix.Common;

/// <summary>
/// The backend base URL for the wizard's services. It is the agent config's BackendBaseUrl, so pointing
/// that one setting at another server points the wizard and the agent there together.
/// </summary>
public static class AioBackendDefaults
{
    public static string Resolve()
    {
        var url = AgentConfigStore.Read()?.BackendBaseUrl;
        return string.IsNullOrWhiteSpace(url) ? new AgentConfig().BackendBaseUrl : url.Trim();
    }
}
