using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using PriraRix.Common.Agent;

namespace PriraRix.Client.DesktopApp;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogFatal("AppDomain.UnhandledException", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogFatal("TaskScheduler.UnobservedTaskException", e.Exception);
            e.SetObserved();
        };

        try
        {
            using var instanceGuard = SingleInstanceGuard.TryAcquire();
            if (instanceGuard is null)
            {
                SingleInstanceGuard.NotifyRunningInstance();
                return;
            }

            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // Avalonia가 창을 띄우기 전에 실패하면 별도 전용 오류 창을 만들지 않고
            // 로그만 남긴 뒤 종료한다.
            LogFatal("StartWithClassicDesktopLifetime", ex);
            Environment.Exit(1);
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

    private static void LogFatal(string source, Exception? ex)
    {
        try
        {
            var dir = AgentPaths.LogDirectory;
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, $"desktopapp-fatal-{DateTime.Now:yyyyMMdd}.log");
            File.AppendAllText(file,
                $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {source}{Environment.NewLine}{ex?.ToString() ?? "(exception 정보 없음)"}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // 로그 기록 자체가 실패해도 프로세스 종료를 막지 않는다.
        }
    }
}

/// <summary>
/// 설치 앱(priraRix.exe) 전용 단일 인스턴스 보장 — Win32 mutex + named pipe 핑.
/// 두 번째 실행 시 기존 창을 최상위로 올리고 조용히 종료한다.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    private const string MutexName = "Local\\PriraRixDesktopApp";
    private const string PipeNamePrefix = "PriraRixDesktopApp";
    private const string ProcessName = "priraRix";
    private const byte ActivateByte = 1;
    private const int ConnectTimeoutMs = 500;

    private readonly Mutex? _mutex;
    private CancellationTokenSource? _cts;
    private Task? _server;
    private bool _disposed;

    private SingleInstanceGuard(Mutex? mutex, bool listen)
    {
        _mutex = mutex;
        if (listen && OperatingSystem.IsWindows())
        {
            StartListening();
        }
    }

    [SupportedOSPlatform("windows")]
    private void StartListening()
    {
        _cts = new CancellationTokenSource();
        _server = Task.Run(() => RunPipeServerAsync(_cts.Token));
    }

    /// <summary>
    /// 현재 프로세스가 첫 인스턴스면 가드를 반환한다. 이미 실행 중이면 null.
    /// </summary>
    public static SingleInstanceGuard? TryAcquire()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new SingleInstanceGuard(null, listen: false);
        }

        Mutex? mutex = null;
        try
        {
            mutex = new Mutex(initiallyOwned: false, MutexName);
            bool owned;
            try
            {
                owned = mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // 이전 주인이 비정상 종료 — 버려진 mutex 를 인수해 취급한다.
                owned = true;
            }

            if (!owned)
            {
                mutex.Dispose();
                return null;
            }

            return new SingleInstanceGuard(mutex, listen: true);
        }
        catch
        {
            mutex?.Dispose();
            // mutex를 만들 수 없는 환경 — 단일 인스턴스 보장 없이 계속 실행한다.
            return new SingleInstanceGuard(null, listen: false);
        }
    }

    /// <summary>
    /// 기존 인스턴스의 pipe에 ActivateByte 하나를 보낸다. 연결 실패는 조용히 무시한다 —
    /// 재실행을 오류 대화상자로 드러내지 않는다.
    /// </summary>
    public static void NotifyRunningInstance()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            AllowForegroundForRunningInstances();
            using var client = new NamedPipeClientStream(
                ".",
                GetPipeName(),
                PipeDirection.Out);
            client.Connect(ConnectTimeoutMs);
            client.WriteByte(ActivateByte);
        }
        catch
        {
            // 기존 인스턴스 종료 중이거나 pipe가 사라진 경우 — 조용히 끝낸다.
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task RunPipeServerAsync(CancellationToken ct)
    {
        var pipeName = GetPipeName();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                server.ReadByte();
                ActivateExistingWindow();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // pipe 생성/대기 오류 — 다시 시도한다.
            }
        }
    }

    private static void ActivateExistingWindow()
    {
        try
        {
            // Post(): 백그라운드 pipe 스레드에서 올 수 있으므로 UI 스레드 예외로 앱이 죽지 않게
            // 비동기로 마샬한다.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (Avalonia.Application.Current?.ApplicationLifetime
                    is not IClassicDesktopStyleApplicationLifetime desktop)
                {
                    return;
                }

                var window = desktop.MainWindow;
                if (window is null)
                {
                    return;
                }

                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                window.Show();
                window.Activate();

                // Topmost를 토글해 Z-Order를 올린다.
                window.Topmost = true;
                window.Topmost = false;
            });
        }
        catch
        {
            // 창 활성화 실패는 조용히 무시한다 — 이미 실행 중이며 그대로 종료해도 된다.
        }
    }

    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    [SupportedOSPlatform("windows")]
    private static void AllowForegroundForRunningInstances()
    {
        var currentPid = Environment.ProcessId;
        foreach (var process in Process.GetProcessesByName(ProcessName))
        {
            try
            {
                if (process.Id != currentPid)
                {
                    _ = AllowSetForegroundWindow(process.Id);
                }
            }
            catch
            {
                // 이미 종료 중인 프로세스 — 조용히 무시한다.
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static string GetPipeName()
    {
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? "unknown";
        return $"{PipeNamePrefix}-{sid}";
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _cts?.Cancel();
        }
        catch
        {
            // 이미 정리된 cancellation source는 무시한다.
        }

        try
        {
            // 서버 대기 동안 종료를 막지 않도록 짧게만 기다린다.
            _server?.Wait(ConnectTimeoutMs);
        }
        catch
        {
            // 서버 종료를 기다리는 중 오류는 무시한다 — 프로세스가 곧 끝난다.
        }

        _cts?.Dispose();
        if (_mutex is not null)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch
            {
                // 이미 해제된 mutex는 무시한다.
            }

            _mutex.Dispose();
        }
    }
}
