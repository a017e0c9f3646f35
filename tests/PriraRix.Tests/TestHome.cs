using System.Runtime.CompilerServices;

namespace PriraRix.Tests;

// Every test runs with HOME pointed at a fresh temporary folder, so AgentPaths
// (~/.prirarix, ~/Downloads/...) never touches the real user profile.
static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "prirarix-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("USERPROFILE", Root);
    }
}
