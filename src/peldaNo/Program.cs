/*
 * Starts the agent process. It installs crash handlers that append to crash.log, loads or creates
 * the local settings and configures Serilog. It then registers singletons for the SNMP OID map,
 * the telemetry API client, printer discovery, monitoring and collection, and the hosted
 * background services. Finally it hands the unbuilt builder to the tray UI host. LoadOrCreate runs
 * at startup, before the lazy Load factory can be resolved, so the settings file already exists
 * when that factory runs.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using PriraRix.Client.Agent.Telemetry;
using PriraRix.Client.Agent.Ui;
using PriraRix.Common.Agent;
using PriraRix.Common.Printing;
using PriraRix.Snmp;
using PriraRix.Snmp.OidMapping;

// 미관측 예외가 업무 중인 에이전트를 조용히 죽이지 않도록 전역 캐치로 crash.log에 남깁니다.
AppDomain.CurrentDomain.UnhandledException += (_, e) =>
{
    // Write errors are swallowed, because a throw inside this handler would add a second failure
    // while the process may be terminating.
    try
    {
        Directory.CreateDirectory(AgentPaths.LogDirectory);
        File.AppendAllText(
            Path.Combine(AgentPaths.LogDirectory, "crash.log"),
            $"{DateTimeOffset.Now:o} UnhandledException IsTerminating={e.IsTerminating}\n{e.ExceptionObject}\n\n");
    }
    catch
    {
        // 로깅 실패 때문에 2차 예외를 만들지 않음.
    }
};

// This handler records task exceptions that were never awaited or inspected.
TaskScheduler.UnobservedTaskException += (_, e) =>
{
    try
    {
        Directory.CreateDirectory(AgentPaths.LogDirectory);
        File.AppendAllText(
            Path.Combine(AgentPaths.LogDirectory, "crash.log"),
            $"{DateTimeOffset.Now:o} UnobservedTaskException\n{e.Exception}\n\n");
    }
    catch
    {
    }

    // Marked observed even if the log write failed.
    e.SetObserved();
};

var builder = Host.CreateApplicationBuilder(args);

builder.Services.Configure<Microsoft.Extensions.Hosting.WindowsServiceLifetimeOptions>(o =>
    o.ServiceName = "PriraRix.Agent");

// ── 설정 (사용자 로컬) ──
var telemetry = AgentConfigStore.LoadOrCreate().ToTelemetrySettings();
builder.Services.AddSingleton(telemetry);
// The factory runs on first resolution, after LoadOrCreate above has written the settings. The
// null-forgiving operator relies on that order.
builder.Services.AddSingleton(_ => AgentConfigStore.Load()!);   // 스캔 서버 자격 증명(LoadOrCreate가 방금 만든 설정)

// ── Serilog ──
builder.Services.AddSerilog((services, lc) => lc
    .ReadFrom.Configuration(builder.Configuration)
    .ReadFrom.Services(services)
    .Enrich.FromLogContext()
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .WriteTo.File(Path.Combine(AgentPaths.LogDirectory, "agent-.log"),
        rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30, fileSizeLimitBytes: 1L * 1024 * 1024 * 1024,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"));

// ── DI: SNMP 공용 코어 + 프린터 서비스 ──
builder.Services.AddSingleton<OidMapClient>(_ => new OidMapClient(
    telemetry.BackendBaseUrl,
    cacheDirectory: AgentPaths.OidMapCacheDir,
    persistentCacheTtl: TimeSpan.FromDays(telemetry.OidMapCacheTtlDays)));

// The telemetry client and the OID map client share the backend base URL from the loaded settings.
builder.Services.AddSingleton(sp => new TelemetryApiClient(
    telemetry.BackendBaseUrl,
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TelemetryApiClient>>()));

builder.Services.AddSingleton<IPrinterDiscovery>(_ => PrinterDiscoveryFactory.Create());

builder.Services.AddSingleton<PrinterMonitor>(sp => new PrinterMonitor(sp.GetRequiredService<OidMapClient>()));

builder.Services.AddSingleton(sp => new PrinterTelemetryCollector(
    sp.GetRequiredService<IPrinterDiscovery>(),
    sp.GetRequiredService<PrinterMonitor>(),
    telemetry.AgentId,
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PrinterTelemetryCollector>>()));

// 서버에서 받은 수집 주기를 서비스 재시작 없이 반영합니다.
builder.Services.AddSingleton<TelemetryScheduleProvider>();
// Resolves the registered singleton so that the hosted service and its consumers share one
// instance with the same schedule.
builder.Services.AddHostedService(
    sp => sp.GetRequiredService<TelemetryScheduleProvider>());
builder.Services.AddHostedService<StatusCollectorService>();
builder.Services.AddHostedService<CounterCollectorService>();

// ── 업데이트 확인·체크인, 스캔 연결 관리 ──
builder.Services.AddHostedService<PriraRix.Client.Agent.AgentUpdateService>();
builder.Services.AddHostedService<PriraRix.Client.Agent.ScanConnectivityService>();
// 스캔 수신 서버(WebDAV·SFTP)
builder.Services.AddHostedService<PriraRix.Client.Agent.AgentWorker>();

// 수집기가 로컬 네트워크 응답을 받으면 권한 현황(verified)을 기록합니다.
LocalNetworkSignal.Record = RecordLocalNetworkPermission;

// Receives the builder rather than a built host, so building and running the host happen inside
// the UI host.
AgentUiHost.RunWithTray(builder, args);
// Ends the top-level statements, so the local function below is only reached through the delegate.
return;

// 로컬 네트워크 권한 상태를 기록합니다. 확인됨(verified)은 항상, 그 외 상태는 아직 판정되지 않았을 때만 덮어씁니다.
static void RecordLocalNetworkPermission(string state)
{
    try
    {
        var status = AgentPermissionStatus.TryRead(AgentPaths.PermissionStatusFile) ?? new AgentPermissionStatus();
        // For example, a stored "verified" with an incoming "denied" is kept, while a stored
        // "unknown" or "requested" is replaced.
        var overwrite = state == "verified" || string.IsNullOrEmpty(status.LocalNetwork);
        if (!overwrite)
            overwrite = status.LocalNetwork is "unknown" or "requested";
        if (overwrite)
            status.LocalNetwork = state;
        // The timestamp is refreshed even when the stored state is kept.
        status.CheckedUtc = DateTimeOffset.UtcNow;
        Directory.CreateDirectory(AgentPaths.ConfigDirectory);
        // The whole status file is rewritten. Any failure is swallowed, so the collector that
        // calls this is never interrupted.
        File.WriteAllText(AgentPaths.PermissionStatusFile, status.ToJson());
    }
    catch
    {
    }
}
