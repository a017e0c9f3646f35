using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using PriraRix.Client.Agent;
using PriraRix.Client.Agent.Telemetry;
using PriraRix.Client.Agent.Ui;
using PriraRix.Common.Agent;

namespace PriraRix.Tests.Agent;

// The agent's tests read and write ~/.prirarix/agent-config.json: run them apart from the other classes.
[CollectionDefinition("agent", DisableParallelization = true)]
public class AgentCollection;

[Collection("agent")]
public class AgentHostTests
{
    private sealed class StopAtHostBuilt : Exception;

    /// <summary>Runs peldaNo's Program.cs up to builder.Build() and hands back the registrations and the built host.</summary>
    private static (IReadOnlyList<ServiceDescriptor> Services, IHost Host) BuildAgentHost()
    {
        IReadOnlyList<ServiceDescriptor>? services = null;
        IHost? host = null;
        var thread = Environment.CurrentManagedThreadId;
        using var sub = DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(l =>
        {
            if (l.Name != "Microsoft.Extensions.Hosting") return;
            l.Subscribe(new Observer<KeyValuePair<string, object?>>(e =>
            {
                if (Environment.CurrentManagedThreadId != thread) return;
                if (e.Key == "HostBuilding" && e.Value is IHostBuilder b)
                    b.ConfigureServices((_, s) => services = s.ToList());
                if (e.Key == "HostBuilt" && e.Value is IHost h)
                {
                    host = h;
                    throw new StopAtHostBuilt(); // RunWithTray would start the host and run until stopped
                }
            }));
        }));
        var main = typeof(AgentUiHost).Assembly.EntryPoint!;
        var ex = Assert.Throws<TargetInvocationException>(() => main.Invoke(null, [Array.Empty<string>()]));
        Assert.IsType<StopAtHostBuilt>(ex.InnerException);
        return (services!, host!);
    }

    private sealed class Observer<T>(Action<T> next) : IObserver<T>
    {
        public void OnNext(T value) => next(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }

    [Fact]
    public void ProgramHostResolvesEveryRegisteredService()
    {
        var (services, host) = BuildAgentHost();
        using (host)
        {
            foreach (var d in services.Where(d => !d.ServiceType.IsGenericTypeDefinition))
                Assert.All(host.Services.GetServices(d.ServiceType), Assert.NotNull);

            var hosted = host.Services.GetServices<IHostedService>().Select(s => s.GetType()).ToList();
            Assert.Contains(typeof(TelemetryScheduleProvider), hosted);
            Assert.Contains(typeof(StatusCollectorService), hosted);
            Assert.Contains(typeof(CounterCollectorService), hosted);
            Assert.Contains(typeof(AgentUpdateService), hosted);
            Assert.Contains(typeof(ScanConnectivityService), hosted);
            Assert.Contains(typeof(AgentWorker), hosted);
            Assert.NotNull(host.Services.GetRequiredService<AgentCredentials>().Password);
        }
    }

    [Fact]
    public async Task UpdateCheckSetsAvailableUpdateFromTheConfiguredBackend()
    {
        using var backend = new LocalBackend();
        backend.Answer("/api/public/updates/latest",
            """{"status":200,"code":"OK","content":{"latestVersion":"99.2.0","mandatory":false}}""");
        // the agent reads the backend address from its config
        var file = Path.Combine(AgentPaths.ConfigDirectory, "agent-config.json");
        AgentConfigStore.LoadOrCreate();
        var cfg = JsonNode.Parse(File.ReadAllText(file))!;
        cfg["backendBaseUrl"] = backend.BaseUrl;
        File.WriteAllText(file, cfg.ToJsonString());

        AgentRuntimeStatus.AvailableUpdate = null;
        var service = new AgentUpdateService(NullLogger<AgentUpdateService>.Instance,
            AgentConfigStore.LoadTelemetrySettings());
        var check = typeof(AgentUpdateService).GetMethod("CheckOnceAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await (Task)check.Invoke(service, [CancellationToken.None])!;

        Assert.Equal("99.2.0", AgentRuntimeStatus.AvailableUpdate?.LatestVersion);
    }
}
