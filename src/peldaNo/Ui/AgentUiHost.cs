using Microsoft.Extensions.Hosting;
using PriraRix.Client.Agent.Internal;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// 데몬(호스트)과 트레이 GUI를 한 프로세스에서 돌립니다.
/// 호스트는 백그라운드 서비스로 먼저 시작하고, Avalonia App은 메인 스레드에서 돌며,
/// GUI가 끝나면 호스트를 멈춥니다. 트레이가 없는 OS(Linux 등)에서는 호스트만 종료 신호까지 돕니다.
/// </summary>
public static class AgentUiHost
{
    public static void RunWithTray(HostApplicationBuilder builder, string[] args)
    {
        // WinExe는 자체 콘솔이 없으므로 부모 콘솔에 붙여 진단 출력을 보이게 합니다.
        if (OperatingSystem.IsWindows())
            WinConsole.AttachToParent();

        // 비활성 세션(macOS 사용자 전환)이면 서버를 보류 — AgentWorker가 시작 시 읽음.
        AgentRuntimeStatus.ShouldServe = MacSessionMonitor.IsActiveConsoleSession;

        using var host = builder.Build();
        host.Start();

        // 세션 활성↔비활성 전환에 맞춰 서버 재개/중지(훅은 AgentWorker가 주입).
        MacSessionMonitor.Start(
            () => AgentRuntimeStatus.ResumeServers?.Invoke() ?? Task.CompletedTask,
            () => AgentRuntimeStatus.PauseServers?.Invoke() ?? Task.CompletedTask);

        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            // 호스트가 먼저 멈추면(서비스 중지·Ctrl+C) GUI도 닫습니다.
            host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(App.RequestShutdown);
            App.Run(args); // 명시적 종료(RequestShutdown)까지 메인 스레드 점유
            host.StopAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
        }
        else
        {
            // 종료 신호(Ctrl+C, SIGTERM)까지 대기한 뒤 호스트를 멈춥니다.
            host.WaitForShutdown();
        }
    }
}
