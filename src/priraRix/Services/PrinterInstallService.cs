using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using PriraRix.Client.DesktopApp.ViewModels;
using PriraRix.Common.Printing;

namespace PriraRix.Client.DesktopApp.Services;

/// <summary>
/// 설치 단계(5)의 OS 작업: 드라이버 준비(기본 드라이버 ZIP 또는 AIO-BE 드라이버) + 프린터 큐 생성.
/// * macOS·Linux: CUPS — lpadmin 에 드라이버의 PPD 와 socket://&lt;ip&gt;:9100, 큐 이름은 CupsQueueNaming, 기본은 lpadmin -d.
/// * Windows    : 드라이버 트리를 ASCII 경로로 mirror(WindowsDriverPathHelper) → pnputil/Add-PrinterDriver,
///                TCP/IP 포트 + 프린터 생성 (관리자 권한: UAC 로 PowerShell 실행).
/// </summary>
public sealed class PrinterInstallService
{
    private const int RawPort = 9100;

    private readonly DriverApiService _drivers;
    private readonly IPrinterDiscovery _discovery;

    public PrinterInstallService(DriverApiService drivers, IPrinterDiscovery discovery)
    {
        _drivers = drivers;
        _discovery = discovery;
    }

    /// <summary>
    /// 모델의 드라이버를 받아 풀고 설치한 뒤, 풀린 폴더를 돌려준다.
    /// 제조사 기본 드라이버(스플래시가 동기화한 ZIP)가 있으면 그것을, 없으면 AIO-BE 의 드라이버를 받는다.
    /// </summary>
    /// <param name="progress">다운로드 진행(0..1, 전체 바이트 수).</param>
    public async Task<string> InstallDriverAsync(DeviceRow d, Action<double, long>? progress, CancellationToken ct)
    {
        var zip = DefaultDriverPaths.ForModel(d.OidMap?.ModelType, d.TypeCode);
        if (zip is null || !File.Exists(zip))
        {
            var model = d.OidMap?.ModelName ?? d.Model;
            var info = await _drivers.GetInfoAsync(model, OsType, Architecture, ct: ct).ConfigureAwait(false);
            var candidate = info?.Driver
                ?? throw new InvalidOperationException($"'{model}' 모델의 드라이버를 찾을 수 없습니다.");
            var total = candidate.FileSizeBytes ?? 0;
            zip = await _drivers.DownloadOrCacheAsync(candidate, p => progress?.Invoke(p, total), ct).ConfigureAwait(false);
        }

        var dir = Path.Combine(DefaultDriverPaths.CacheDir, "unpacked", Path.GetFileNameWithoutExtension(zip));
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        ZipFile.ExtractToDirectory(zip, dir);

        if (OperatingSystem.IsWindows())
        {
            await InstallWindowsDriverAsync(dir, ct).ConfigureAwait(false);
        }
        else
        {
            _ = FindPpd(dir); // CUPS 는 큐를 만들 때 PPD 를 복사해 설치한다 — 여기서는 있는지만 본다.
        }
        return dir;
    }

    /// <summary>
    /// 장치의 큐 이름마다(<see cref="DeviceRow.AllQueueNames"/>) 큐를 만들고, 만든 큐 이름을 돌려준다.
    /// <paramref name="defaultName"/> 과 같은 표시 이름의 큐를 기본 프린터로 지정한다.
    /// </summary>
    public async Task<IReadOnlyList<string>> AddQueuesAsync(DeviceRow d, string driverDir, string? defaultName, CancellationToken ct)
    {
        var uri = $"socket://{DeviceAddress(d.Ip)}";
        var created = new List<string>();

        if (OperatingSystem.IsWindows())
        {
            var inf = FindInf(driverDir);
            var driverName = InfDriverName(inf);
            var host = d.Ip.Split(':')[0];
            var port = "IP_" + host;
            var script = new StringBuilder();
            script.AppendLine($"if (-not (Get-PrinterPort -Name {Ps(port)} -ErrorAction SilentlyContinue)) {{ Add-PrinterPort -Name {Ps(port)} -PrinterHostAddress {Ps(host)} -PortNumber {RawPort} }}");
            foreach (var name in d.AllQueueNames())
            {
                script.AppendLine($"if (-not (Get-Printer -Name {Ps(name)} -ErrorAction SilentlyContinue)) {{ Add-Printer -Name {Ps(name)} -DriverName {Ps(driverName)} -PortName {Ps(port)} }}");
                if (string.Equals(name, defaultName, StringComparison.Ordinal))
                    script.AppendLine($"Get-CimInstance Win32_Printer -Filter \"Name='{name.Replace("'", "''")}'\" | Invoke-CimMethod -MethodName SetDefaultPrinter | Out-Null");
                created.Add(name);
            }
            await RunElevatedPowerShellAsync(script.ToString(), ct).ConfigureAwait(false);
            return created;
        }

        var ppd = FindPpd(driverDir);
        var existing = await _discovery.ListAsync(ct).ConfigureAwait(false);
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var display in d.AllQueueNames())
        {
            var queue = CupsQueueNaming.Resolve(display, existing, reserved);
            await RunAsync("lpadmin", ["-p", queue, "-E", "-v", uri, "-P", ppd, "-D", display,
                "-o", "printer-is-shared=false"], ct).ConfigureAwait(false);
            if (string.Equals(display, defaultName, StringComparison.Ordinal))
                await RunAsync("lpadmin", ["-d", queue], ct).ConfigureAwait(false);
            created.Add(queue);
        }
        return created;
    }

    private static string OsType =>
        OperatingSystem.IsWindows() ? "WINDOWS" : OperatingSystem.IsMacOS() ? "MACOS" : "LINUX";

    private static string Architecture =>
        RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";

    // 주소에 포트가 없으면 RAW 인쇄 포트(9100)를 붙인다.
    private static string DeviceAddress(string ip) => ip.Contains(':') ? ip : $"{ip}:{RawPort}";

    private static string FindPpd(string dir) =>
        Directory.EnumerateFiles(dir, "*.ppd", SearchOption.AllDirectories).FirstOrDefault()
        ?? throw new FileNotFoundException("드라이버 파일(PPD)을 찾을 수 없습니다.");

    private static string FindInf(string dir) =>
        Directory.EnumerateFiles(dir, "*.inf", SearchOption.AllDirectories).FirstOrDefault()
        ?? throw new FileNotFoundException("드라이버 파일(INF)을 찾을 수 없습니다.");

    // INF 의 모델 섹션 첫 줄 ("드라이버 이름" = 설치 섹션, 하드웨어 ID) 에서 드라이버 이름을 읽는다.
    private static string InfDriverName(string inf)
    {
        foreach (var line in File.ReadLines(inf))
        {
            var m = Regex.Match(line, "^\\s*\"([^\"]+)\"\\s*=\\s*[^,]+,");
            if (m.Success) return m.Groups[1].Value;
        }
        throw new InvalidOperationException("드라이버 이름을 INF 에서 찾을 수 없습니다.");
    }

    private static async Task InstallWindowsDriverAsync(string dir, CancellationToken ct)
    {
        var inf = FindInf(dir);
        // pnputil 은 한글 경로·파일명을 잘못 해석하는 경우가 있어 ASCII 경로로 mirror 한다.
        if (WindowsDriverPathHelper.ContainsNonAscii(inf))
            inf = WindowsDriverPathHelper.MirrorTreeToAsciiPkg(dir, inf);
        var driverName = InfDriverName(inf);
        var script = $"pnputil.exe /add-driver {Ps(inf)} /install | Out-Null\r\n" +
                     $"if (-not (Get-PrinterDriver -Name {Ps(driverName)} -ErrorAction SilentlyContinue)) {{ Add-PrinterDriver -Name {Ps(driverName)} }}";
        await RunElevatedPowerShellAsync(script, ct).ConfigureAwait(false);
    }

    private static string Ps(string s) => "'" + s.Replace("'", "''") + "'";

    // UAC 창(“예”)으로 관리자 권한을 받아 스크립트를 실행한다. 실패하면 남긴 오류 파일의 내용으로 예외.
    private static async Task RunElevatedPowerShellAsync(string script, CancellationToken ct)
    {
        var work = Path.Combine(Path.GetTempPath(), "prirarix-install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var ps1 = Path.Combine(work, "install.ps1");
        var err = Path.Combine(work, "error.txt");
        await File.WriteAllTextAsync(ps1,
            "$ErrorActionPreference = 'Stop'\r\ntry {\r\n" + script + "\r\n} catch { $_ | Out-File -Encoding utf8 " + Ps(err) + "; exit 1 }",
            new UTF8Encoding(true), ct).ConfigureAwait(false);
        try
        {
            using var p = Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{ps1}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            }) ?? throw new InvalidOperationException("PowerShell 을 시작하지 못했습니다.");
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            if (p.ExitCode != 0)
                throw new InvalidOperationException(File.Exists(err) ? File.ReadAllText(err).Trim() : $"PowerShell 종료 코드 {p.ExitCode}");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            throw new InvalidOperationException("관리자 권한을 허용하지 않아 설치하지 못했습니다.");
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch { /* 임시 폴더 정리 실패는 무시 */ }
        }
    }

    private static async Task RunAsync(string file, string[] args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(file + " 을(를) 시작하지 못했습니다.");
        var stderr = p.StandardError.ReadToEndAsync(ct);
        _ = p.StandardOutput.ReadToEndAsync(ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(1));
        await p.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{file} 실패 ({p.ExitCode}): {(await stderr.ConfigureAwait(false)).Trim()}");
    }
}
