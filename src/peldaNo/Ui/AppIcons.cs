using Avalonia.Controls;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// Windows 앱/트레이 아이콘. 임베디드 리소스 app-icon.ico 를 읽어 한 번만 로드한다.
/// </summary>
internal static class AppIcons
{
    private static WindowIcon? _icon;
    private static bool _loaded;

    public static WindowIcon? Window()
    {
        if (_loaded) return _icon;
        _loaded = true;
        try
        {
            using var stream = typeof(AppIcons).Assembly.GetManifestResourceStream("app-icon.ico");
            if (stream != null) _icon = new WindowIcon(stream);
        }
        catch { /* 아이콘 로드 실패 → 아이콘 없이 표시 */ }
        return _icon;
    }
}
