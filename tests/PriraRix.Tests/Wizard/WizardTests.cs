using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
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

namespace PriraRix.Tests.Wizard;

// The wizard's backend in these tests: a listener on 127.0.0.1 whose answers each test sets, with the agent
// config's BackendBaseUrl (where the wizard takes its backend address from) pointing at it; and one headless
// Avalonia session running the wizard's App. Both are made once per test run.
static class WizardHost
{
    public static readonly ConcurrentDictionary<string, (string Type, byte[] Body)> Routes = new();
    public static readonly string BaseUrl = StartBackend();
    public static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(App));

    public static void Set(string path, string type, string body) => Routes[path] = (type, Encoding.UTF8.GetBytes(body));

    private static string StartBackend()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                if (Routes.TryGetValue(ctx.Request.Url!.AbsolutePath, out var r))
                {
                    ctx.Response.ContentType = r.Type;
                    await ctx.Response.OutputStream.WriteAsync(r.Body);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });

        // 설정 파일에는 BackendBaseUrl 만 바꾼다 (나머지는 AgentConfigStore 가 채운다).
        var file = Path.Combine(AgentPaths.ConfigDirectory, "agent-config.json");
        Directory.CreateDirectory(AgentPaths.ConfigDirectory);
        var config = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();
        config["backendBaseUrl"] = url;
        File.WriteAllText(file, config.ToJsonString());
        return url;
    }
}

public class WizardTests
{
    private static readonly HeadlessUnitTestSession Session = WizardHost.Session;

    private static (MainWindowViewModel, MainWindow) OpenMainWindow()
    {
        _ = WizardHost.BaseUrl;
        var vm = App.Services.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Pump(window);
        return (vm, window);
    }

    private static void Pump(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
    }

    private static bool Shows<TView>(Window window) => window.GetVisualDescendants().OfType<TView>().Any();

    [Fact]
    public Task MainWindowGoesFromWelcomeToInstallTypeAndBack() => Session.Dispatch(() =>
    {
        var (vm, window) = OpenMainWindow();
        Assert.True(Shows<WelcomePageView>(window));

        ((WelcomePageViewModel)vm.CurrentPage!).StartCommand.Execute(null);
        Pump(window);
        Assert.Equal(2, vm.CurrentStep);
        Assert.True(Shows<InstallTypePageView>(window));
        Assert.True(vm.Steps[0].IsDone && vm.Steps[1].IsActive);

        var page = (InstallTypePageViewModel)vm.CurrentPage!;
        Assert.True(page.IsBoth);
        page.Choose(InstallType.Scan);
        Assert.Equal(InstallType.Scan, vm.InstallType);
        Assert.True(page.IsScan && !page.IsBoth);

        vm.PrevCommand.Execute(null);
        Pump(window);
        Assert.Equal(1, vm.CurrentStep);
        Assert.True(Shows<WelcomePageView>(window));

        // 처음부터 다시: 설치 유형은 기본값(Both)으로 돌아간다.
        vm.ResetCommand.Execute(null);
        Assert.Equal(InstallType.Both, vm.InstallType);
        window.Close();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task EulaDialogShowsTheBackendsText() => Session.Dispatch(async () =>
    {
        const string eula = "# 최종 사용자 사용권 계약\n\n제1조 (목적) 이 계약은 시험용 문서입니다.";
        WizardHost.Set("/api/legal/eula", "text/markdown; charset=utf-8", eula);
        var (vm, window) = OpenMainWindow();

        ((WelcomePageViewModel)vm.CurrentPage!).OpenEulaCommand.Execute(null);
        var dialog = Assert.IsType<LegalDocDialogViewModel>(vm.ModalContent);
        for (var i = 0; i < 100 && dialog.IsLoading; i++) await Task.Delay(50);

        Assert.Null(dialog.ErrorMessage);
        Assert.Equal(eula, dialog.Content);
        Pump(window);
        Assert.Contains(window.GetVisualDescendants().OfType<SelectableTextBlock>(), t => t.Text == eula);

        dialog.CloseCommand.Execute(null);
        Assert.False(vm.IsModalOpen);
        window.Close();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task UpdateDialogOpensForANewerVersionAndLaterClosesIt() => Session.Dispatch(async () =>
    {
        WizardHost.Set("/api/public/updates/latest", "application/json",
            """{"status":200,"code":"OK","content":{"latestVersion":"99.0.0","mandatory":false,"releaseNotes":"- 시험"}}""");
        var (vm, window) = OpenMainWindow();

        // StartupAsync runs this once the main window is up.
        var check = typeof(App).GetMethod("CheckForUpdateAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        await (Task)check.Invoke(null, [vm])!;

        var dialog = Assert.IsType<UpdateDialogViewModel>(vm.ModalContent);
        Assert.Equal("99.0.0", dialog.LatestVersion);
        Assert.True(dialog.CanPostpone);
        Pump(window);
        Assert.True(Shows<UpdateDialogView>(window));

        dialog.PostponeCommand.Execute(null);
        Assert.Null(vm.ModalContent);
        window.Close();
        return true;
    }, CancellationToken.None);

    private static byte[] DriverZip(string ppd)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("driver.ppd").Open()))
            w.Write(ppd);
        return ms.ToArray();
    }

    private static void ServeDefaultDriver(string maker, byte[] zip, string sha256)
    {
        _ = WizardHost.BaseUrl;
        var path = $"/files/{maker}.zip";
        WizardHost.Routes[path] = ("application/zip", zip);
        WizardHost.Set("/api/public/default-drivers", "application/json",
            $$"""{"status":200,"code":"OK","content":[{"manufacturer":"{{maker}}","osType":"MACOS","downloadUrl":"{{path}}","sha256":"{{sha256}}","sizeBytes":{{zip.Length}}}]}""");
    }

    [Fact]
    public async Task DriverSyncDownloadsAndVerifiesTheDefaultZip()
    {
        var zip = DriverZip("*PPD-Adobe: \"4.3\"\n*ModelName: \"KM\"\n");
        ServeDefaultDriver("KM", zip, Convert.ToHexString(SHA256.HashData(zip)));
        var progress = new List<string>();

        await new DefaultDriverSyncService().SyncAsync(progress.Add);

        Assert.Equal(zip, File.ReadAllBytes(DefaultDriverPaths.ForManufacturer("KM")));
        Assert.Contains(progress, p => p.StartsWith("기본 드라이버 받는 중"));
    }

    [Fact]
    public async Task DriverSyncFailsFatallyOnAHashMismatch()
    {
        ServeDefaultDriver("LXK", DriverZip("*PPD-Adobe: \"4.3\"\n"), new string('0', 64));

        var ex = await Assert.ThrowsAsync<DefaultDriverSyncService.DriverSyncFatalException>(
            () => new DefaultDriverSyncService().SyncAsync());

        Assert.Contains("LXK", ex.Message);
        Assert.False(File.Exists(DefaultDriverPaths.ForManufacturer("LXK")));
        Assert.False(File.Exists(DefaultDriverPaths.ForManufacturer("LXK") + ".tmp"));
    }

    [Fact]
    public async Task DriverSyncFailsFatallyWhenTheListFailsAndNothingIsCached()
    {
        _ = WizardHost.BaseUrl;
        WizardHost.Routes.TryRemove("/api/public/default-drivers", out _);
        if (Directory.Exists(DefaultDriverPaths.CacheDir))
            foreach (var zip in Directory.GetFiles(DefaultDriverPaths.CacheDir, "*.zip")) File.Delete(zip);

        await Assert.ThrowsAsync<DefaultDriverSyncService.DriverSyncFatalException>(
            () => new DefaultDriverSyncService().SyncAsync());
    }
}
