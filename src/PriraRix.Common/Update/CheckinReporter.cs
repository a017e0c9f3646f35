using System.Net.Http.Json;
using System.Reflection;

namespace PriraRix.Common.Update;

/// <summary>
/// Reports "this agent id runs this program version" to the backend (<c>POST /api/public/checkin</c>),
/// so installs show up even on PCs where nobody opens the tray. Throws when the backend refuses or is unreachable.
/// </summary>
public static class CheckinReporter
{
    private const string CheckinPath = "/api/public/checkin";

    public static async Task ReportAsync(string agentId, Assembly? assembly = null, string? baseUrl = null, CancellationToken ct = default)
    {
        var asm = assembly ?? Assembly.GetEntryAssembly() ?? typeof(CheckinReporter).Assembly;
        var url = PublicDownloadResolver.EnsureAbsoluteHttpUrl(baseUrl ?? AioBackendDefaults.Resolve(), CheckinPath);
        var body = new
        {
            agentId,
            app = UpdateChecker.AppName(asm),
            version = UpdateChecker.CurrentVersion(asm),
            osType = UpdateChecker.OsType,
            architecture = UpdateChecker.Architecture,
        };
        using var resp = await UpdateChecker.Http.PostAsJsonAsync(url, body, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
    }
}
