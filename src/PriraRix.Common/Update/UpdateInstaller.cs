using System.Diagnostics;
using System.Security.Cryptography;
using PriraRix.Common.Agent;

namespace PriraRix.Common.Update;

/// <summary>Downloads the installer of an <see cref="UpdateCheckResult"/> and starts it.</summary>
public static class UpdateInstaller
{
    private static string UpdateDir => Path.Combine(AgentPaths.ConfigDirectory, "updates");

    /// <summary>
    /// Downloads the installer into ~/.prirarix/updates (progress 0..1) and checks its SHA-256 when the
    /// backend gives one. Returns the installer's path.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateCheckResult update, Action<double>? progress = null, CancellationToken ct = default)
    {
        var url = update.Download ?? throw new InvalidOperationException("업데이트 다운로드 주소가 없습니다.");
        var resolved = await PublicDownloadResolver.ResolveAsync(UpdateChecker.Http, url, ct).ConfigureAwait(false);
        var direct = resolved.DownloadUrl ?? throw new InvalidOperationException("다운로드 URL 없음: " + url);

        Directory.CreateDirectory(UpdateDir);
        var name = Path.GetFileName(update.AssetName ?? "");
        if (string.IsNullOrWhiteSpace(name)) name = "update-" + update.LatestVersion;
        var target = Path.Combine(UpdateDir, name);
        var tmp = target + ".part";
        try
        {
            using var resp = await UpdateChecker.Http.GetAsync(direct, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var total = resolved.FileSizeBytes ?? update.AssetSize ?? resp.Content.Headers.ContentLength ?? -1;
            await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = File.Create(tmp))
            {
                var buffer = new byte[81920];
                long copied = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    copied += read;
                    if (total > 0) progress?.Invoke(Math.Clamp((double)copied / total, 0, 1));
                }
            }

            if (!string.IsNullOrWhiteSpace(resolved.FileHashSha256))
            {
                string actual;
                await using (var fs = File.OpenRead(tmp))
                    actual = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false));
                if (!string.Equals(actual, resolved.FileHashSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new IOException($"설치 파일 무결성 검증 실패 (SHA-256). expected={resolved.FileHashSha256}, got={actual}");
            }

            File.Move(tmp, target, overwrite: true);
            progress?.Invoke(1.0);
            return target;
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>
    /// Starts the installer: Windows .msi (msiexec, /passive unless <paramref name="interactive"/>) or .exe,
    /// macOS .pkg / .dmg (Installer via "open"), elsewhere a .sh script. False when it can't be started or
    /// fails within its first seconds.
    /// </summary>
    public static async Task<bool> RunInstallerAsync(string path, CancellationToken ct = default, bool interactive = false)
    {
        var psi = StartInfo(path, interactive);
        if (psi is null || !File.Exists(path)) return false;
        Process? p;
        try { p = Process.Start(psi); }
        catch (System.ComponentModel.Win32Exception) { return false; }
        if (p is null) return false;
        using (p)
        {
            using var quick = CancellationTokenSource.CreateLinkedTokenSource(ct);
            quick.CancelAfter(TimeSpan.FromSeconds(3));
            try { await p.WaitForExitAsync(quick.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return true; } // still running
            return p.ExitCode == 0;
        }
    }

    private static ProcessStartInfo? StartInfo(string path, bool interactive)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (OperatingSystem.IsWindows())
        {
            if (ext == ".msi")
            {
                var msi = new ProcessStartInfo("msiexec.exe") { ArgumentList = { "/i", path } };
                if (!interactive) msi.ArgumentList.Add("/passive");
                return msi;
            }
            return ext == ".exe" ? new ProcessStartInfo(path) { UseShellExecute = true } : null;
        }
        if (OperatingSystem.IsMacOS())
            return ext is ".pkg" or ".dmg" ? new ProcessStartInfo("open") { ArgumentList = { path } } : null;
        return ext == ".sh" ? new ProcessStartInfo("/bin/sh") { ArgumentList = { path } } : null;
    }
}
