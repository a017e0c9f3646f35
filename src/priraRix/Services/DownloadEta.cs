/*
 * Builds a progress label of the prefix plus whole percent, adding an estimated time left only
 * between 2% and 99% and after half a second; one overload infers speed from the fraction, the
 * other from bytes copied this session.
 */
using System;

namespace PriraRix.Client.DesktopApp.Services;

/// <summary>진행률 + (완료까지 약 N분) 남은 시간 표시 문자열.</summary>
public static class DownloadEta
{
    public static string Label(string prefix, double fraction, long totalBytes, TimeSpan elapsed)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        var pct = (int)(fraction * 100);
        string main = $"{prefix} {pct}%";
        if (fraction > 0.02 && fraction < 0.99 && totalBytes > 0 && elapsed.TotalSeconds >= 0.5)
        {
            var downloaded = fraction * totalBytes;
            var speed = downloaded / elapsed.TotalSeconds; // bytes/s
            if (speed > 1)
            {
                // For example, 100 MB at 0.25 after 10 s gives 2.5 MB/s and (75 MB)/(2.5 MB/s) =
                // 30 s, shown as "30초".
                var remainSec = (totalBytes - downloaded) / speed;
                main += " · 약 " + FormatRemain(remainSec) + " 남음";
            }
        }
        return main;
    }

    public static string Label(string prefix, long copied, long totalBytes, long copiedThisSession, TimeSpan elapsed)
    {
        double frac = totalBytes > 0 ? Math.Clamp((double)copied / totalBytes, 0, 1) : 0;
        var pct = (int)(frac * 100);
        string main = $"{prefix} {pct}%";
        if (frac > 0.02 && frac < 0.99 && totalBytes > 0 && copiedThisSession > 0 && elapsed.TotalSeconds >= 0.5)
        {
            // Speed counts only this session's bytes, so bytes already copied before a resume do
            // not inflate it.
            var speed = copiedThisSession / elapsed.TotalSeconds;
            if (speed > 1)
                main += " · 약 " + FormatRemain((totalBytes - copied) / speed) + " 남음";
        }
        return main;
    }

    private static string FormatRemain(double sec)
    {
        if (sec <= 1) return "1초";
        if (sec < 60) return $"{(int)Math.Ceiling(sec)}초";
        // For example, 125.4 s gives "2분 5초".
        var min = (int)(sec / 60);
        var s = (int)(sec % 60);
        return s > 0 ? $"{min}분 {s}초" : $"{min}분";
    }
}
