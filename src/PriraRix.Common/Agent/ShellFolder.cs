using System.Diagnostics;

namespace PriraRix.Common.Agent;

/// <summary>Opens a folder in the desktop's file manager (Explorer / Finder / xdg-open), creating it first.</summary>
public static class ShellFolder
{
    public static void Open(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            var opener = OperatingSystem.IsWindows() ? "explorer.exe" : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
            using var p = Process.Start(new ProcessStartInfo(opener) { ArgumentList = { path }, UseShellExecute = false });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // No file manager here (or no access): nothing else to open.
        }
    }
}
