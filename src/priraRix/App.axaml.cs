/*
 * Builds the dependency-injection container once the framework finishes initializing and installs
 * global input behaviors. On the desktop it then shows a splash window while startup work runs
 * asynchronously. If that work succeeds, the splash is swapped for the main window, and an update
 * check and a check-in run in the background. The static Services provider is the shared state
 * here: it must be built before StartupAsync resolves anything from it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PriraRix.Client.DesktopApp.ViewModels;
using PriraRix.Client.DesktopApp.Services;
using PriraRix.Client.DesktopApp.Views;
using PriraRix.Snmp.OidMapping;
using Microsoft.Extensions.DependencyInjection;
using PriraRix.Common;
using PriraRix.Common.Printing;
using PriraRix.Common.Update;
using PriraRix.Common.Agent;
using PriraRix.Client.DesktopApp.ViewModels.Pages;

namespace PriraRix.Client.DesktopApp;

public class App : Application
{
    /// <summary>
    /// Set only in OnFrameworkInitializationCompleted and null until then, so code that resolves
    /// from it must run after that point.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var services = new ServiceCollection();
        ConfigureServices(services);
        // Built before the behaviors and StartupAsync, because StartupAsync reads Services.
        Services = services.BuildServiceProvider();

        Behaviors.KoreanImeFixBehavior.InstallGlobalHandler();
        Behaviors.BlockedCharactersBehavior.EnsureInstalled();

        // Only a classic desktop lifetime gets the splash and main window here; other lifetimes
        // get no window from this method.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // 스플래시(로딩) 창 먼저 데스크톱 소유 — startup async가 끝나면 MainWindow로 교체.
            desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;

            var splash = new SplashWindow();
            desktop.MainWindow = splash;
            // Not awaited, so framework initialization returns at once; progress and errors reach
            // the splash through the UI dispatcher.
            _ = StartupAsync(desktop, splash);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async System.Threading.Tasks.Task StartupAsync(
        IClassicDesktopStyleApplicationLifetime desktop, SplashWindow splash)
    {
        // Windows Arm64가 아니면 시작 시 기본 드라이버를 동기화한다.
        // 동기화 실패(오프라인 시작 등) 때문에 앱 자체가 종료/예외에 빠지지 않도록 끝까지 감싼다.
        try
        {
            if (!IsWindowsArm64)
            {
                var sync = Services.GetRequiredService<DefaultDriverSyncService>();
                // The status callback may be invoked off the UI thread, so each message is posted
                // to the dispatcher before touching the splash.
                await sync.SyncAsync(status =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => splash.SetStatus(status)));
            }
        }
        catch (DefaultDriverSyncService.DriverSyncFatalException ex)
        {
            // 로딩 창에 안내 + 확인 버튼. 확인 시 재시도.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                splash.ShowError(ex.Message, onRetry: () =>
                {
                    splash.ResetToLoading();
                    // Retry re-runs the whole StartupAsync from the top with the same splash
                    // window, again without awaiting it.
                    _ = StartupAsync(desktop, splash);
                },
                onExit: () => desktop.Shutdown(1)));
            // Returning here leaves the splash on screen; the main window is created only when the
            // sync succeeds or is skipped.
            return;
        }
#pragma warning disable CA1031, ERP022 // startup 동기화 실패가 앱 시작/종료를 막지 않도록 광범위 catch.
        catch (Exception ex)
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                splash.ShowError("실행 준비 중 오류가 발생했습니다.\n" + ex.Message, onRetry: () =>
                {
                    splash.ResetToLoading();
                    _ = StartupAsync(desktop, splash);
                },
                onExit: () => desktop.Shutdown(1)));
            return;
        }
#pragma warning restore CA1031, ERP022

        // MainWindowViewModel is a singleton, so the window and the later update dialog share this
        // same instance.
        var vm = Services.GetRequiredService<MainWindowViewModel>();
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            var main = new MainWindow { DataContext = vm };
            desktop.MainWindow = main;
            main.Show();
            // The main window becomes desktop.MainWindow and is shown before the splash closes;
            // with OnLastWindowClose, closing the splash first would leave no window open and end
            // the app.
            splash.Close();
        });

        // 패치 자동 체크 — 메인 창이 뜬 뒤 백그라운드로. 새 버전이 있으면 업데이트 다이얼로그를 띄운다.
        _ = CheckForUpdateAsync(vm);

        // DAU 리포트 — 메인 창이 뜬 뒤 백그라운드로 이 agentId를 체크인한다.
        _ = ReportCheckinAsync();
    }

    /// <summary>
    /// True only for Windows on an Arm64 OS architecture; for example, Windows x64 or Linux Arm64
    /// give false, so the driver sync runs.
    /// </summary>
    private static bool IsWindowsArm64 =>
        OperatingSystem.IsWindows()
        && System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64;

    private static async System.Threading.Tasks.Task CheckForUpdateAsync(MainWindowViewModel owner)
    {
        try
        {
            var update = await UpdateChecker.CheckAsync(System.Reflection.Assembly.GetEntryAssembly());
            // A null result means there is nothing to offer, so no dialog is shown.
            if (update is null) return;
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                owner.ShowModal(new ViewModels.UpdateDialogViewModel(owner, update)));
        }
#pragma warning disable CA1031, ERP022 // 업데이트 확인 실패는 조용히 무시 — 패치 서버가 없어도 앱은 정상 동작해야 한다.
        catch
        {
            // 오프라인/패치 서버 미배포 등 — 조용히 건너뛴다.
        }
#pragma warning restore CA1031, ERP022
    }

    private static async System.Threading.Tasks.Task ReportCheckinAsync()
    {
        try
        {
            AgentConfigStore.LoadOrCreate();
            var settings = AgentConfigStore.LoadTelemetrySettings();
            await CheckinReporter.ReportAsync(settings.AgentId, System.Reflection.Assembly.GetEntryAssembly());
        }
#pragma warning disable CA1031, ERP022 // 체크인 실패는 조용히 무시한다.
        catch
        {
        }
#pragma warning restore CA1031, ERP022
    }

    /// <summary>
    /// Singletons live for the whole app, while page and dialog view models are transient, so each
    /// resolve yields fresh state.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<MainWindowViewModel>();
        services.AddTransient<WelcomePageViewModel>();
        services.AddTransient<InstallTypePageViewModel>();
        services.AddTransient<DiscoverPageViewModel>();
        services.AddTransient<ConfigurePageViewModel>();
        services.AddTransient<InstallPageViewModel>();
        services.AddTransient<CompletePageViewModel>();
        services.AddSingleton<LegalDocService>();
        services.AddSingleton<GuideService>();
        services.AddSingleton<ModelApiService>();
        services.AddSingleton<DriverApiService>();
        services.AddSingleton<PrinterInstallService>();
        services.AddSingleton<DefaultDriverSyncService>();
        // The factory runs on first resolve, so the backend address is resolved then rather than
        // at registration.
        services.AddSingleton(_ => new OidMapClient(AioBackendDefaults.Resolve()));
        services.AddSingleton<IPrinterDiscovery>(_ => PrinterDiscoveryFactory.Create());
        services.AddTransient<LegalDocDialogViewModel>();
    }
}
