/*
 * Starts the desktop setup app from the tray agent. Launch picks a path by OS, and it swallows any
 * exception from either path so the caller never sees a failed start. On macOS it opens the bundle
 * at its fixed path if that directory exists, and otherwise asks `open -a` to find the app by
 * name. On Windows it searches for the executable and does nothing when none is found. Other OSes
 * are ignored.
 */
using System.Diagnostics;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// 설정 마법사(데스크톱 앱)를 실행한다.
/// OS별로 실행 경로만 다르다.
/// </summary>
public static class InstallWizardLauncher
{
    private const string MacAppPath = "/Applications/priraRix.app";
    private const string MacAppName = "priraRix";

    // exe(EXE/AppHost) 이름 = 사용자 노출 제품명. 레거시(전역) 폴백도 유지.
    private const string DesktopExe = "priraRix.exe";
    /// <summary>
    /// Checked after DesktopExe within each root, so when both files sit in one folder the newer
    /// name is launched.
    /// </summary>
    private const string LegacyDesktopExe = "PriraRix.Client.DesktopApp.exe";

    public static void Launch()
    {
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                LaunchMacOS();
            }
            else if (OperatingSystem.IsWindows())
            {
                LaunchWindows();
            }
        }
        catch
        {
            // 실행 실패는 트레이 메뉴 동작을 막지 않는다.
        }
    }

    private static void LaunchMacOS()
    {
        if (Directory.Exists(MacAppPath))
        {
            Process.Start(new ProcessStartInfo("open") { UseShellExecute = false, ArgumentList = { MacAppPath } });
            return;
        }

        Process.Start(new ProcessStartInfo("open")
        {
            UseShellExecute = false,
            ArgumentList = { "-a", MacAppName },
        });
    }

    private static void LaunchWindows()
    {
        var desktopExe = ResolveDesktopAppExe();
        // Null means no root held either file; the agent then shows nothing rather than failing.
        if (desktopExe is null)
        {
            return;
        }

        Process.Start(new ProcessStartInfo(desktopExe) { UseShellExecute = true });
    }

    private static string? ResolveDesktopAppExe()
    {
        var roots = new List<string>();

        // 1) Agent 실행파일 옆(설치 폴더).
        var agentDir = Path.GetDirectoryName(Environment.ProcessPath);
        if (!string.IsNullOrEmpty(agentDir))
        {
            roots.Add(agentDir);
        }

        // 2) 기본 설치 경로: C:\Program Files\PriraRix.
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PriraRix"));

        // Roots are tried in insertion order, so the agent's own folder beats Program Files. For
        // example, with priraRix.exe in both, the copy beside the agent is returned.
        foreach (var root in roots)
        {
            foreach (var name in new[] { DesktopExe, LegacyDesktopExe })
            {
                var candidate = Path.Combine(root, name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }
}
