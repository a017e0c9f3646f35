using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using PriraRix.Client.DesktopApp;
using PriraRix.Client.DesktopApp.Services;
using PriraRix.Client.DesktopApp.ViewModels;
using PriraRix.Client.DesktopApp.ViewModels.Pages;
using PriraRix.Client.DesktopApp.Views;
using PriraRix.Client.DesktopApp.Views.Pages;
using PriraRix.Common.Agent;
using PriraRix.Common.Devices;
using PriraRix.Common.Printing;
using PriraRix.Mfp.Core;
using PriraRix.Mfp.Core.Vendors.Lexmark;
using PriraRix.Snmp.Models;
using PriraRix.Stubs.Printer;
using PriraRix.Stubs.Printer.Web;
using PriraRix.Tests.Mfp;

namespace PriraRix.Tests.Wizard;

// 설치 단계는 ~/.prirarix/inbox 에 의도 파일을 쓴다: 그것을 읽고 지우는 다른 시험과 겹치지 않게 따로(마지막에) 돈다.
[CollectionDefinition("install", DisableParallelization = true)]
public class InstallCollection;

/// <summary>
/// A CUPS scheduler of the test's own: private config/state under a temp folder, listening on its own unix socket
/// only (no TCP, Browsing off, no sharing), so it never touches the machine's CUPS or sends anything anywhere.
/// lpadmin/lp (child processes) and libcups in this process both reach it through CUPS_SERVER.
/// </summary>
sealed class PrivateCups : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "prirarix-cups-" + Guid.NewGuid().ToString("N")[..8]);
    private readonly Process _cupsd;

    [DllImport("libc", EntryPoint = "setenv")] private static extern int SetEnv(string name, string value, int overwrite);
    [DllImport("libc", EntryPoint = "unsetenv")] private static extern int UnsetEnv(string name);

    public PrivateCups()
    {
        foreach (var sub in new[] { "etc", "state", "cache", "spool", "log", "tmp" }) Directory.CreateDirectory(Path.Combine(_dir, sub));
        File.SetUnixFileMode(Path.Combine(_dir, "tmp"), (UnixFileMode)0b1_111_111_111); // 필터(lp 사용자)가 임시 파일을 쓴다
        var sock = Path.Combine(_dir, "cups.sock");
        File.WriteAllText(Path.Combine(_dir, "etc/cupsd.conf"),
            $"Listen {sock}\nBrowsing No\nBrowseLocalProtocols none\nDefaultShared No\nLogLevel warn\n" +
            "<Location />\n  Order allow,deny\n  Allow localhost\n</Location>\n<Policy default>\n  <Limit All>\n    Order deny,allow\n  </Limit>\n</Policy>\n");
        File.WriteAllText(Path.Combine(_dir, "etc/cups-files.conf"),
            $"ServerRoot {_dir}/etc\nStateDir {_dir}/state\nCacheDir {_dir}/cache\nRequestRoot {_dir}/spool\nTempDir {_dir}/tmp\n" +
            $"ErrorLog {_dir}/log/error_log\nAccessLog {_dir}/log/access_log\nPageLog {_dir}/log/page_log\nSystemGroup root\n");
        _cupsd = Process.Start(new ProcessStartInfo("cupsd",
            ["-f", "-c", $"{_dir}/etc/cupsd.conf", "-s", $"{_dir}/etc/cups-files.conf"]))!;
        for (var i = 0; i < 100 && !File.Exists(sock); i++) Thread.Sleep(100);
        Environment.SetEnvironmentVariable("CUPS_SERVER", sock);
        SetEnv("CUPS_SERVER", sock, 1);
    }

    public static string Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CUPS_SERVER", null);
        UnsetEnv("CUPS_SERVER");
        _cupsd.Kill();
        _cupsd.WaitForExit();
        Directory.Delete(_dir, recursive: true);
    }
}

[Collection("install")]
public class InstallTests(StandInPrinters printers) : IClassFixture<StandInPrinters>
{
    private static readonly HeadlessUnitTestSession Session = WizardHost.Session;
    private static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    private static string FindRepo(string dir) =>
        File.Exists(Path.Combine(dir, "PriraRix.slnx")) ? dir : FindRepo(Path.GetDirectoryName(dir)!);

    private static OidMap Map(string model) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(Repo, "stubs/Backend/Data/oid-maps.json")))!.AsArray()
            .Select(n => n.Deserialize<OidMap>()!).Single(m => m.ModelName == model);

    private static DeviceRow Device(string model, string ip, string scanName = "") =>
        new("id-" + ip, model, ip, "A", false, DeviceStatus.Online, oidMap: Map(model)) { ScanName = scanName };

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Page 5 for these devices and install type, entered; the admin notice (when shown) is confirmed.</summary>
    private static async Task<(MainWindowViewModel, InstallPageViewModel)> InstallAsync(InstallType type, params DeviceRow[] devices)
    {
        // 다른 시험이 설정의 backendBaseUrl 을 바꿔 두었을 수 있다: 이 시험의 백엔드로 되돌리고 그 주소로 서비스를 만든다.
        var file = Path.Combine(AgentPaths.ConfigDirectory, "agent-config.json");
        var config = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        config["backendBaseUrl"] = WizardHost.BaseUrl;
        File.WriteAllText(file, config.ToJsonString());
        var owner = new MainWindowViewModel(App.Services) { InstallType = type };
        foreach (var d in devices) owner.SelectedDevices.Add(d);
        var installer = new PrinterInstallService(new DriverApiService(), App.Services.GetRequiredService<IPrinterDiscovery>());
        var page = new InstallPageViewModel(installer) { Owner = owner };

        // 4단계처럼 대화상자(중복 확인)의 결과로 들어온다: 그 대화상자는 결과를 넘긴 뒤에 스스로 닫는다.
        var ask = new DuplicateScanNameDialogViewModel("PC-Scan", "-") { Owner = owner };
        owner.ShowModal(ask);
        async Task EnterAsync() { if (await ask.Result) await page.OnEnterAsync(); }
        var entered = EnterAsync();
        ask.YesCommand.Execute(null);
        await entered;
        if (type != InstallType.Scan)
        {
            for (var i = 0; i < 100 && owner.ModalContent is null; i++) await Task.Delay(20);
            Assert.IsType<AdminPrivilegeDialogViewModel>(owner.ModalContent).ConfirmCommand.Execute(null);
        }
        for (var i = 0; i < 1200 && page.IsRunning; i++) await Task.Delay(50);
        Assert.False(page.IsRunning);
        return (owner, page);
    }

    private static List<DeviceIntent> Intents(string ip) =>
        Directory.GetFiles(Path.Combine(AgentPaths.ConfigDirectory, "inbox"), "*.json")
            .Select(f => JsonSerializer.Deserialize<DeviceIntent>(File.ReadAllText(f),
                new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } })!)
            .Where(i => i.MfpIp == ip).ToList();

    [Fact]
    public Task InstallsTheDriverAndQueuesOnCupsAndAJobReachesThePrinter() => Session.Dispatch(async () =>
    {
        using var cups = new PrivateCups();
        using var stop = new CancellationTokenSource();
        var spool = Path.Combine(TestHome.Root, "raw-spool");
        var raw = FreePort();
        _ = RawPrintPort.RunAsync(IPAddress.Loopback, raw, spool, stop.Token);

        // Cylarel 은 제조사 기본 드라이버가 없어 백엔드(DriverApiService)에서 받는다.
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            archive.CreateEntryFromFile(Path.Combine(Repo, "stubs/Backend/Data/drivers/km-cups/KONICA_MINOLTA_bizhub_PS.ppd"), "ppd/bizhub.ppd");
        WizardHost.Routes["/files/cy-driver.zip"] = ("application/zip", zip.ToArray());
        WizardHost.Set("/api/public/drivers/info", "application/json",
            new JsonObject { ["status"] = 200, ["content"] = new JsonObject { ["driver"] = new JsonObject {
                ["downloadUrl"] = "/files/cy-driver.zip", ["fileSizeBytes"] = zip.Length,
                ["fileHashSha256"] = Convert.ToHexString(SHA256.HashData(zip.ToArray())) } } }.ToJsonString());

        var ip = $"127.0.0.1:{raw}";
        var d = Device("Cylarel A920WE", ip);
        d.PrinterName = "Office 3F";
        d.AddPrinterNameCommand.Execute(null);
        d.ExtraPrinterNames[0].Name = "Office 3F Mono";
        d.ExtraPrinterNames[0].IsDefaultPrinter = true;
        var (_, page) = await InstallAsync(InstallType.Driver, d);

        Assert.Empty(page.Failures);
        Assert.All(page.Tasks, t => Assert.True(t.IsDone));
        var lpstat = PrivateCups.Run("lpstat", "-v", "-d");
        Assert.Contains($"device for Office_3F: socket://{ip}", lpstat);
        Assert.Contains($"device for Office_3F_Mono: socket://{ip}", lpstat);
        Assert.Contains("system default destination: Office_3F_Mono", lpstat);
        var intent = Assert.Single(Intents(ip));
        Assert.Equal((IntentAction.PrintInstalled, "Cylarel A920WE"), (intent.Action, intent.Model));
        Assert.Equal(["Office_3F", "Office_3F_Mono"], intent.Queues!);

        var file = Path.Combine(TestHome.Root, "page.txt");
        File.WriteAllText(file, "priraRix test page");
        PrivateCups.Run("lp", "-d", "Office_3F", file);
        string? job = null;
        for (var i = 0; i < 600 && string.IsNullOrEmpty(job); i++)
        {
            try { job = Directory.Exists(spool) ? Directory.GetFiles(spool).Select(File.ReadAllText).FirstOrDefault() : null; }
            catch (IOException) { /* the raw port still holds the job file */ }
            if (string.IsNullOrEmpty(job)) await Task.Delay(50);
        }
        Assert.Single(Directory.GetFiles(spool));
        Assert.StartsWith("%!PS", job);
        stop.Cancel();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task RegistersWebDavAndLexmarkSftpEntriesReplacingTheDuplicate() => Session.Dispatch(async () =>
    {
        using (var s = await MfpSession.OpenAsync(printers.Cylarel, "", null, StandInPrinters.CylarelPassword))
            await s.Abbr.CreateWebDavAsync(new PriraRix.Mfp.Core.Models.WebDavInput("PC-Scan", "10.0.0.5"));
        var cylarel = Device("Cylarel A920WE", printers.Cylarel, "PC-Scan");
        cylarel.CylarelAdminPassword = StandInPrinters.CylarelPassword;
        var lexmark = Device("Lexmark CX725de", printers.Lexmark, "PC-Scan");

        var (_, page) = await InstallAsync(InstallType.Scan, cylarel, lexmark);

        Assert.Empty(page.Failures);
        var agent = AgentConfigStore.Load()!;
        var dest = ScanDestinationDefaults.Resolve(printers.Cylarel);
        using (var s = await MfpSession.OpenAsync(printers.Cylarel, "", null, StandInPrinters.CylarelPassword))
        {
            var dav = (await s.Abbr.GetAsync(Assert.Single(await s.Abbr.FindByNameAsync("PC-Scan")).AbbrNo)).WebDav!;
            Assert.Equal((dest.Host, agent.WebDavSslPort, agent.Username, true), (dav.Host, dav.Port, dav.User, dav.Ssl));
        }
        using (var s = await MfpSession.OpenAsync(printers.Lexmark))
        {
            var sftp = Assert.Single(await ((LexmarkAbbrService)s.Abbr).ListNetworkDestinationsAsync(), x => x.Name == "PC-Scan");
            Assert.Equal(("Sftp", $@"\\{dest.Host}\{ScanLocation.SftpRegisteredFolder().TrimStart('/')}"), (sftp.Kind, sftp.Address));
        }
        var target = Assert.Single(Intents(printers.Cylarel)).ScanTarget!;
        Assert.Equal(("PC-Scan", "webdav", agent.WebDavSslPort, dest.Host), (target.EntryName, target.Proto, target.Port, target.Value));
        var lexTarget = Assert.Single(Intents(printers.Lexmark)).ScanTarget!;
        Assert.Equal(("sftp", agent.SftpPort), (lexTarget.Proto, lexTarget.Port));
        return true;
    }, CancellationToken.None);

    [Fact]
    public void ScanDestinationUsesNoBuiltInAccountWhenTheAgentHasNone()
    {
        _ = WizardHost.BaseUrl;
        var file = Path.Combine(AgentPaths.ConfigDirectory, "agent-config.json");
        var saved = File.ReadAllText(file);
        try
        {
            var config = JsonNode.Parse(saved)!.AsObject();
            config.Remove("username");
            File.WriteAllText(file, config.ToJsonString());

            Assert.Throws<InvalidOperationException>(() => ScanDestinationDefaults.Resolve());
        }
        finally
        {
            File.WriteAllText(file, saved);
        }
    }

    [Fact]
    public Task AStoppedPrinterFailsIsListedAsksBeforeLeavingAndRetrySucceedsOnceItIsBack() => Session.Dispatch(async () =>
    {
        var port = FreePort();
        var ip = $"127.0.0.1:{port}";
        var (owner, page) = await InstallAsync(InstallType.Scan, Device("KONICA MINOLTA bizhub C300i", ip, "PC-Retry"));

        var failure = Assert.Single(page.Failures);
        Assert.Equal(("주소록 등록", true), (failure.PhaseLabel, failure.Reason.StartsWith(MfpErrorText.Connection)));
        var task = Assert.Single(page.Tasks);
        Assert.Equal((true, "실패 1건 보기"), (task.IsError, task.FailureLabel));

        // 실패가 남은 채 다음으로: 확인을 묻고, 취소하면 머문다.
        var leaving = page.ConfirmLeaveAsync();
        Assert.IsType<ConfirmProceedWithFailuresDialogViewModel>(owner.ModalContent).CancelCommand.Execute(null);
        Assert.False(await leaving);

        using var stop = new CancellationTokenSource();
        _ = PrinterWeb.RunAsync(IPAddress.Loopback, new PrinterWebProfile("km", "", "KONICA MINOLTA bizhub C300i", "SN-R"), port, 0, stop.Token);
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient(); await c.ConnectAsync(IPAddress.Loopback, port); break; }
            catch (SocketException) { await Task.Delay(100); }
        }

        page.ShowFailuresCommand.Execute(task);
        var list = Assert.IsType<FailureListDialogViewModel>(owner.ModalContent);
        owner.CurrentPage = page;
        var window = new MainWindow { DataContext = owner };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == failure.Reason);
        Assert.Single(window.GetVisualDescendants().OfType<InstallPageView>());
        window.Close();
        Assert.Equal(failure, Assert.Single(list.Items));
        await list.RetryCommand.ExecuteAsync(null);

        Assert.Empty(page.Failures);
        Assert.Equal((true, 0), (task.IsDone, owner.InstallFailureCount));
        Assert.True(await page.ConfirmLeaveAsync());
        using (var s = await MfpSession.OpenAsync(ip))
            Assert.Single(await s.Abbr.FindByNameAsync("PC-Retry"));
        stop.Cancel();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task CompletePageTextsFollowTheInstallTypeAndOutcome() => Session.Dispatch(async () =>
    {
        var owner = new MainWindowViewModel(App.Services);
        var page = new CompletePageViewModel { Owner = owner };
        var seen = new List<(string, string, bool)>();
        foreach (var type in new[] { InstallType.Both, InstallType.Driver, InstallType.Scan })
        {
            owner.InstallType = type;
            await page.OnEnterAsync();
            Assert.Equal("", page.TitleSuffix);
            seen.Add((page.TitlePrefix, page.Description, page.HasSaveFolder));
        }
        Assert.Equal(3, seen.Select(s => s.Item1).Distinct().Count());
        Assert.Equal(3, seen.Select(s => s.Item2).Distinct().Count());
        Assert.Equal([true, false, true], seen.Select(s => s.Item3));
        Assert.Equal(ScanLocation.Target(), page.SaveFolderPath);

        owner.InstallFailureCount = 2;
        await page.OnEnterAsync();
        Assert.Equal(" (일부 실패)", page.TitleSuffix);
        Assert.StartsWith("2건은 설치하지 못했어요.", page.Description);
        return true;
    }, CancellationToken.None);
}
