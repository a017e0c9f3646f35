using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging.Abstractions;
using PriraRix.Client.Agent;
using PriraRix.Client.Agent.Devices;
using PriraRix.Client.Agent.Ui;
using PriraRix.Common.Agent;
using PriraRix.Common.Devices;
using PriraRix.Common.Security;
using PriraRix.Mfp.Core;
using PriraRix.Mfp.Core.Models;
using PriraRix.Mfp.Core.Vendors.Lexmark;
using PriraRix.Tests.Mfp;
using PriraRix.Tests.Wizard;

namespace PriraRix.Tests.Agent;

// Scan connectivity against the stand-in printers' web side in-process on 127.0.0.1. The agent's windows run in
// the one headless Avalonia session of the test run (WizardHost.Session: Avalonia allows a single Application).
// On 127.0.0.1 the service finds no local address toward the printer (LocalNetwork skips loopback), so the tests
// enter the cycle where a ReadyToUpdate drift does: PromptAndApplyAsync, with its dialogs answered like a user.
[Collection("agent")]
public class ScanConnectivityTests(StandInPrinters printers) : IClassFixture<StandInPrinters>
{
    private const string OldPc = "127.0.0.5", NewPc = "127.0.0.9";
    private static readonly HeadlessUnitTestSession Session = WizardHost.Session;

    private static AgentCredentials Creds() { AgentConfigStore.LoadOrCreate(); return AgentConfigStore.Load()!; }

    private static async Task<AbbrEntry?> EntryAsync(string mfp, string name, string? password = null)
    {
        using var s = await MfpSession.OpenAsync(mfp, cylarelPassword: password);
        var hit = (await s.Abbr.FindByNameAsync(name)).SingleOrDefault();
        return hit is null ? null : await s.Abbr.GetAsync(hit.AbbrNo);
    }

    /// <summary>A WebDAV scan entry as the wizard registers it, and the device record the agent makes of its intent
    /// (saved directly: ingesting the shared inbox would take other tests' intents).</summary>
    private static async Task<ManagedDevice> RegisterAsync(string mfp, string name, string? password = null, string? stored = null)
    {
        var c = Creds();
        using (var s = await MfpSession.OpenAsync(mfp, cylarelPassword: password))
            await s.Abbr.CreateWebDavAsync(new WebDavInput(name, OldPc, c.WebDavSslPort, "/", c.Username, c.Password, Ssl: true));
        var dev = Target(mfp, name, "webdav");
        dev.DeviceId = "prov-" + mfp;
        dev.Identity.Model = name;
        dev.Scan.State = CapabilityState.Managed;
        dev.Scan.ManagedByUs = true;
        dev.Scan.RegisteredLaptopIp = OldPc;
        dev.Scan.CylarelAdminPasswordProtected = stored is null ? null : SecretProtector.CreateDefault().Protect(stored);
        ManagedDeviceStore.Save(dev);
        return ManagedDeviceStore.ScanIpManaged().Single(d => d.DeviceId == dev.DeviceId);
    }

    private static void Click(Window w, string text) =>
        w.GetLogicalDescendants().OfType<Button>().Single(b => (b.Content as TextBlock)?.Text == text)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static async Task<T> Opened<T>(ConcurrentQueue<Window> opened) where T : Window
    {
        for (var i = 0; i < 800; i++)
        {
            while (opened.TryDequeue(out var w)) if (w is T t) return t;
            await Task.Delay(25);
        }
        throw new TimeoutException(typeof(T).Name + " did not open");
    }

    /// <summary>The service's ask step for a drift to NewPc; the scan change dialog (and the password prompt) answered.</summary>
    private static async Task AskAsync(string deviceId, string choice, string? password = null)
    {
        var opened = new ConcurrentQueue<Window>();
        using var hook = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => opened.Enqueue((Window)s!));
        var ask = (Task)typeof(ScanConnectivityService).GetMethod("PromptAndApplyAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(new ScanConnectivityService(), [ManagedDeviceStore.Get(deviceId)!, NewPc, CancellationToken.None])!;
        Click(await Opened<ScanChangeDialog>(opened), choice);
        if (password is not null)
        {
            var prompt = await Opened<CylarelPasswordPromptDialog>(opened);
            prompt.GetLogicalDescendants().OfType<TextBox>().Single().Text = password;
            Click(prompt, "확인");
        }
        await ask;
    }

    [Fact]
    public Task ScanChangeDialogLaterChangeAndStopManaging() => Session.Dispatch(async () =>
    {
        var id = (await RegisterAsync(printers.Km, "agent-km")).DeviceId;

        await AskAsync(id, "나중에");
        Assert.Equal(OldPc, (await EntryAsync(printers.Km, "agent-km"))!.WebDav!.Host);
        Assert.Equal(OldPc, ManagedDeviceStore.Get(id)!.Scan.RegisteredLaptopIp);

        await AskAsync(id, "변경");
        var dav = (await EntryAsync(printers.Km, "agent-km"))!.WebDav!;
        Assert.Equal((NewPc, Creds().WebDavSslPort, true), (dav.Host, dav.Port, dav.Ssl)); // the agent's WebDAV is TLS only
        Assert.Equal(NewPc, ManagedDeviceStore.Get(id)!.Scan.RegisteredLaptopIp);

        await AskAsync(id, "사용 안 함");
        Assert.Null(await EntryAsync(printers.Km, "agent-km"));
        Assert.DoesNotContain(ManagedDeviceStore.ScanIpManaged(), d => d.DeviceId == id);
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task ChangedCylarelAdminPasswordIsAskedForAndKept() => Session.Dispatch(async () =>
    {
        var id = (await RegisterAsync(printers.Cylarel, "agent-cy", StandInPrinters.CylarelPassword, stored: "before-it-changed")).DeviceId;

        await AskAsync(id, "변경", password: StandInPrinters.CylarelPassword);

        var dav = (await EntryAsync(printers.Cylarel, "agent-cy", StandInPrinters.CylarelPassword))!.WebDav!;
        Assert.Equal((NewPc, true), (dav.Host, dav.Ssl));
        Assert.Equal(StandInPrinters.CylarelPassword, MfpScanUpdater.DecryptCylarelPassword(ManagedDeviceStore.Get(id)!));
        return true;
    }, CancellationToken.None);

    private static ManagedDevice Target(string mfp, string name, string proto) => new()
    {
        Mfp = { LastIp = mfp },
        Scan = { Target = new ScanTarget { Kind = ScanTargetKind.Ip, Value = OldPc, EntryName = name, Proto = proto } },
    };

    [Fact]
    public async Task UpdaterRewritesALexmarkSftpShortcutAndKeepsAnSftpTargetItCannotRecreate()
    {
        var c = Creds();
        var folder = ScanLocation.SftpRegisteredFolder();
        using (var s = await MfpSession.OpenAsync(printers.Lexmark))
            await ((LexmarkAbbrService)s.Abbr).CreateNetworkShortcutAsync("agent-lx", OldPc, folder,
                LexmarkAbbrService.ConnectionTypeSftp, c.SftpPort, c.Username, c.Password);

        Assert.True(await MfpScanUpdater.UpdateAsync(Target(printers.Lexmark, "agent-lx", "sftp"), NewPc, CancellationToken.None));
        using (var s = await MfpSession.OpenAsync(printers.Lexmark))
        {
            Assert.Single(await s.Abbr.FindByNameAsync("agent-lx"));
            var dest = Assert.Single(await ((LexmarkAbbrService)s.Abbr).ListNetworkDestinationsAsync(), d => d.Name == "agent-lx");
            Assert.Equal((@"\\" + NewPc + @"\" + folder.TrimStart('/'), "Sftp"), (dest.Address, dest.Kind));
        }

        // KM has no SFTP shortcut: refused before anything is deleted
        using (var s = await MfpSession.OpenAsync(printers.Km))
            await s.Abbr.CreateWebDavAsync(new WebDavInput("agent-km-sftp", OldPc, c.WebDavSslPort));
        Assert.False(await MfpScanUpdater.UpdateAsync(Target(printers.Km, "agent-km-sftp", "sftp"), NewPc, CancellationToken.None));
        Assert.NotNull(await EntryAsync(printers.Km, "agent-km-sftp"));
    }

    [Fact]
    public Task NotifyChoiceInTheScanConnectionsWindowReachesTheService() => Session.Dispatch(async () =>
    {
        new AgentPreferences { ScanNotify = ScanNotifyMode.Immediate }.Save();
        var service = new ScanConnectivityService();
        await service.StartAsync(CancellationToken.None); // hands the windows RequestScanReeval / ChangeNow / DisableNow
        try
        {
            var window = new ScanConnectionsWindow();
            window.Show();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();

            var never = window.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Text == "알리지 않음");
            var at = never.TranslatePoint(new Point(2, never.Bounds.Height / 2), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);

            Assert.Equal(ScanNotifyMode.Never, AgentPreferences.Load().ScanNotify);
            var nudge = (SemaphoreSlim)typeof(ScanConnectivityService).GetField("_nudge", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!;
            Assert.Equal(1, nudge.CurrentCount); // the next cycle starts now and reads the saved choice
            window.Close();
        }
        finally
        {
            await service.StopAsync(CancellationToken.None);
            new AgentPreferences().Save();
        }
        return true;
    }, CancellationToken.None);

    /// <summary>The user's pick in the folder dialog: a storage provider whose folder picker answers with Dir.</summary>
    public class PickedFolder : DispatchProxy
    {
        public string Dir = "";

        public static T Make<T>(string dir) where T : class
        {
            var p = Create<T, PickedFolder>();
            ((PickedFolder)(object)p).Dir = dir;
            return p;
        }

        protected override object? Invoke(MethodInfo? m, object?[]? args) => m!.Name switch
        {
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Make<IStorageFolder>(Dir)]),
            "get_Path" => new Uri(Dir),
            "Dispose" => null,
            _ => throw new NotSupportedException(m.Name),
        };
    }

    [Fact]
    public Task ScanFolderChangeInThePopoverRestartsTheServersIntoIt() => Session.Dispatch(async () =>
    {
        static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
        var file = Path.Combine(AgentPaths.ConfigDirectory, "agent-config.json");
        AgentConfigStore.LoadOrCreate();
        var cfg = JsonNode.Parse(File.ReadAllText(file))!;
        var saved = new[] { "sftpPort", "webDavSslPort", "folder" }.ToDictionary(k => k, k => cfg[k]?.DeepClone());
        cfg["sftpPort"] = FreePort();
        cfg["webDavSslPort"] = FreePort();
        File.WriteAllText(file, cfg.ToJsonString());
        var creds = AgentConfigStore.Load()!;
        var dir = Path.Combine(TestHome.Root, "picked-scans");
        var worker = new AgentWorker(creds, NullLogger<AgentWorker>.Instance, NullLoggerFactory.Instance);
        try
        {
            await worker.StartAsync(CancellationToken.None);
            var popover = new PopoverWindow();
            typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(popover, PickedFolder.Make<IStorageProvider>(dir));
            popover.Show();
            Click(popover, "변경");
            bool Shown() => popover.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == dir);
            for (var i = 0; i < 400 && !Shown(); i++) await Task.Delay(25);

            Assert.True(Shown());
            Assert.Equal(dir, ScanLocation.CurrentTarget());
            Assert.True(AgentRuntimeStatus.WebDavRunning && AgentRuntimeStatus.SftpRunning);
            using var http = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
            });
            using var put = new HttpRequestMessage(HttpMethod.Put, $"https://127.0.0.1:{creds.WebDavSslPort}/picked.pdf")
            {
                Content = new StringContent("scan"),
                Headers = { Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{creds.Username}:{creds.Password}"))) },
            };
            Assert.Equal(HttpStatusCode.Created, (await http.SendAsync(put)).StatusCode);
            Assert.True(File.Exists(Path.Combine(dir, "picked.pdf")));
            popover.Close();
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
            worker.Dispose();
            var now = JsonNode.Parse(File.ReadAllText(file))!; // only what this test changed: other classes set backendBaseUrl meanwhile
            foreach (var (k, v) in saved) now[k] = v;
            File.WriteAllText(file, now.ToJsonString());
        }
        return true;
    }, CancellationToken.None);
}
