using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Renci.SshNet;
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

    [Fact]
    public async Task WorkerStartsBothServersOnTheConfiguredPortsAndRestartsThemIntoTheNewFolder()
    {
        static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
        var file = Path.Combine(AgentPaths.ConfigDirectory, "agent-config.json");
        AgentConfigStore.LoadOrCreate();
        var saved = File.ReadAllText(file);
        var cfg = JsonNode.Parse(saved)!;
        cfg["sftpPort"] = FreePort();
        cfg["webDavSslPort"] = FreePort();
        cfg["folder"] = "scanA";
        File.WriteAllText(file, cfg.ToJsonString());
        var creds = AgentConfigStore.Load()!;
        var downloads = Path.Combine(TestHome.Root, "Downloads");

        AgentRuntimeStatus.WebDavRunning = AgentRuntimeStatus.SftpRunning = false;
        var worker = new AgentWorker(creds, NullLogger<AgentWorker>.Instance, NullLoggerFactory.Instance);
        using var http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        })
        {
            BaseAddress = new Uri($"https://127.0.0.1:{creds.WebDavSslPort}"),
            DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{creds.Username}:{creds.Password}"))) },
        };
        try
        {
            await worker.StartAsync(CancellationToken.None);
            for (var i = 0; i < 100 && !(AgentRuntimeStatus.WebDavRunning && AgentRuntimeStatus.SftpRunning); i++) await Task.Delay(100);

            // WebDAV 로 받은 파일이 SFTP 의 등록 폴더(/scanA)에 보인다 — 두 서버가 같은 스캔 폴더
            Assert.Equal(HttpStatusCode.Created, (await http.PutAsync("/a.pdf", new StringContent("a"))).StatusCode);
            using (var sftp = new SftpClient("127.0.0.1", creds.SftpPort, creds.Username, creds.Password))
            {
                sftp.Connect();
                Assert.Equal("a", sftp.ReadAllText("/scanA/a.pdf"));
            }

            // 설정 저장 후 UI 훅으로 재시작 → 새 폴더로 받는다
            cfg["folder"] = "scanB";
            File.WriteAllText(file, cfg.ToJsonString());
            await AgentRuntimeStatus.RestartServers!();
            Assert.True(AgentRuntimeStatus.WebDavRunning && AgentRuntimeStatus.SftpRunning);
            Assert.Equal(HttpStatusCode.Created, (await http.PutAsync("/b.pdf", new StringContent("b"))).StatusCode);
            Assert.True(File.Exists(Path.Combine(downloads, "scanB", "b.pdf")));

            await worker.StopAsync(CancellationToken.None);
            Assert.False(AgentRuntimeStatus.WebDavRunning || AgentRuntimeStatus.SftpRunning);
            Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", creds.SftpPort));
            Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", creds.WebDavSslPort));
        }
        finally
        {
            worker.Dispose();
            File.WriteAllText(file, saved);
        }
    }
}
