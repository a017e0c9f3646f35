using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PriraRix.Common.Agent;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// 에이전트의 시스템 알림(토스트) 진입점. 업데이트 안내 등을 표시합니다.
/// 크로스플랫폼 — 팝오버 컨트롤이 아닌 OS 알림 센터를 사용합니다.
///   macOS   : 알림 센터 표시
///   Windows : Windows 토스트(ToastNotificationManager)
///             실패·비지원 환경은 조용히 무시합니다.
/// </summary>
public static class AgentNotifier
{
    /// <summary>Windows 토스트의 AUMID와 알림에 표시되는 앱 이름.</summary>
    private const string Aumid = "PriraRix.Agent";
    private const string DisplayName = "priraRix";
    private static bool _aumidReady;

    [DllImport("shell32.dll", SetLastError = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(
        [MarshalAs(UnmanagedType.LPWStr)] string appID);

    public static void Show(string title, string message)
    {
        try
        {
            if (OperatingSystem.IsMacOS())
                MacNotifier.Show(title, message);
            else if (OperatingSystem.IsWindows())
                ShowWindowsToast(title, message);
        }
        catch { /* 알림은 부가 기능 — 실패해도 에이전트는 동작 */ }
    }

    private static void ShowWindowsToast(string title, string message)
    {
        // AUMID를 먼저 등록한 뒤 Windows 토스트 API로 제목·본문 두 줄짜리 토스트를 표시.
        EnsureAumidRegistered();
        var xml = Windows.UI.Notifications.ToastNotificationManager.GetTemplateContent(
            Windows.UI.Notifications.ToastTemplateType.ToastText02);
        var texts = xml.GetElementsByTagName("text");
        texts[0].AppendChild(xml.CreateTextNode(title));
        texts[1].AppendChild(xml.CreateTextNode(message));
        var toast = new Windows.UI.Notifications.ToastNotification(xml);
        Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier(Aumid).Show(toast);
    }

    /// <summary>AUMID 속성(SetCurrentProcessExplicitAppUserModelID, 안전망)과 토스트 OriginApp용
    /// 레지스트리(HKCU\Software\Classes\AppUserModelId\PriraRix.Agent → DisplayName)를 등록.
    /// 프로세스당 1회.</summary>
    private static void EnsureAumidRegistered()
    {
        if (_aumidReady) return;
        _aumidReady = true;
        try
        {
            try { SetCurrentProcessExplicitAppUserModelID(Aumid); } catch { }
            var iconUri = ExtractToastIcon();
            using var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Classes\AppUserModelId\" + Aumid);
            key?.SetValue("DisplayName", DisplayName, RegistryValueKind.String);
            // 토스트 OriginApp에 앱 아이콘을 표시.
            if (iconUri != null) key?.SetValue("IconUri", iconUri, RegistryValueKind.String);
        }
        catch { /* 표시명만 개선하는 부가 기능 — 실패해도 토스트는 표시됨 */ }
    }

    private static string? ExtractToastIcon()
    {
        try
        {
            Directory.CreateDirectory(AgentPaths.ConfigDirectory);
            var path = Path.Combine(AgentPaths.ConfigDirectory, "toast-icon.png");
            if (!File.Exists(path))
            {
                using var res = typeof(AgentNotifier).Assembly
                    .GetManifestResourceStream("tray-icon.png");
                if (res == null) return null;
                using var f = File.Create(path);
                res.CopyTo(f);
            }
            return path;
        }
        catch { return null; }
    }
}
