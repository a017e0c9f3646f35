/*
 * Shows a Windows tray icon that runs a caller-supplied action on the UI thread when clicked. On
 * other platforms it returns at once. If creation throws, the error message is written to the
 * console instead.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// Windows 전용 트레이 아이콘.
/// 클릭 콜백을 Dispatcher.UIThread.Post로 감싸 UI 스레드에서만 실행한다.
/// </summary>
public static class WinTrayIcon
{
    /// <summary>
    /// Kept in static fields, so the icon and its collection stay referenced after Create returns.
    /// </summary>
    private static TrayIcon? _icon;
    private static TrayIcons? _icons;

    public static void Create(Application app, Action onClick)
    {
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            _icon = new TrayIcon
            {
                ToolTipText = "priraRix",
                IsVisible = true,
                Icon = AppIcons.Window()
            };

            // 핸들러를 Dispatcher.UIThread.Post로 감싸 UI 스레드에서만 실행
            _icon.Clicked += (_, _) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Exceptions from the callback are swallowed, so they don't propagate out of
                    // the posted work item.
                    try { onClick(); } catch { }
                });
            };

            _icons = [_icon];
            TrayIcon.SetIcons(app, _icons);
            Console.WriteLine("[Agent.UI] 트레이 아이콘 생성 완료");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Agent.UI] 트레이 아이콘 생성 실패: {ex.Message}");
        }
    }
}
