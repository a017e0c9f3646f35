using System.Diagnostics;

namespace PriraRix.Common.Ui;

/// <summary>Opens a macOS System Settings pane from an "x-apple.systempreferences:" link; nothing on other systems.</summary>
public static class MacSettingsLinks
{
    public static void Open(string url)
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("open") { ArgumentList = { url }, UseShellExecute = false });
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }
}
