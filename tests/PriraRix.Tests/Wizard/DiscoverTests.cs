using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using PriraRix.Client.DesktopApp;
using PriraRix.Client.DesktopApp.Services;
using PriraRix.Client.DesktopApp.ViewModels;
using PriraRix.Client.DesktopApp.ViewModels.Controls;
using PriraRix.Client.DesktopApp.ViewModels.Pages;
using PriraRix.Client.DesktopApp.Views.Pages;
using PriraRix.Snmp.OidMapping;
using PriraRix.Snmp.Snmp;
using PriraRix.Stubs.Printer;

namespace PriraRix.Tests.Wizard;

// Step 3 (discover). The broadcast and the /24 sweep never run here: the found-printer test hands the page's
// broadcast loop a discovery aimed at a stand-in printer's SNMP agent on 127.0.0.1; everything else is on the
// wizard's test backend (WizardHost, 127.0.0.1).
public class DiscoverTests
{
    private static readonly HeadlessUnitTestSession Session = WizardHost.Session;
    private static readonly string Repo = FindRepo();

    private static DiscoverPageViewModel NewPage()
    {
        _ = WizardHost.BaseUrl;
        var page = App.Services.GetRequiredService<DiscoverPageViewModel>();
        page.Owner = new MainWindowViewModel(App.Services);
        return page;
    }

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public Task FoundPrinterIsEnrichedFromItsOidMapIntoADeviceRow() => Session.Dispatch(async () =>
    {
        var maps = JsonNode.Parse(File.ReadAllText(Path.Combine(Repo, "stubs/Backend/Data/oid-maps.json")))!.AsArray();
        var cylarel = maps.First(m => (string?)m!["modelName"] == "Cylarel A920WE")!;
        WizardHost.Set("/api/oid/maps", "application/json",
            new JsonObject { ["status"] = 200, ["code"] = "OK", ["content"] = cylarel.DeepClone() }.ToJsonString());
        using var cts = new CancellationTokenSource();
        using var agent = new SnmpAgent(IPAddress.Loopback, 0, Path.Combine(Repo, "stubs/Printer/data/cylarel-a920we.json"));
        _ = agent.RunAsync(cts.Token);
        var page = NewPage();

        // 발견 이후 부분: 응답한 장비마다 DeviceRow 를 만들고 OID 맵으로 보강한다.
        var discovery = new SnmpDiscovery
        {
            Port = agent.Port, SendRetries = 1, ListenTimeout = TimeSpan.FromSeconds(1),
            BroadcastAddresses = [IPAddress.Loopback],
        };
        var collected = new ConcurrentBag<DeviceRow>();
        var enrich = new ConcurrentBag<Task>();
        var loop = typeof(DiscoverPageViewModel).GetMethod("RunBroadcastLoopAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await (Task)loop.Invoke(page, [discovery, App.Services.GetRequiredService<OidMapClient>(),
            new ConcurrentDictionary<string, byte>(), collected, enrich, cts.Token])!;
        await Task.WhenAll(enrich);
        cts.Cancel();

        var row = Assert.Single(collected);
        Assert.Equal("127.0.0.1", row.Ip);
        Assert.Equal("cylarel A920WE 컬러 복합기", row.Model);
        Assert.Equal(row.Model, row.PrinterName);
        Assert.True(row.IsColorYes && row.ScanSupported && row.ShowIdentifyButton);
        Assert.Equal("A", row.TypeCode);
        return true;
    }, CancellationToken.None);

    [Fact]
    public void ADeviceRowTellsItsViewWhenItComesOnline()
    {
        var row = new DeviceRow("10.0.0.9", "cylarel Printer", "10.0.0.9", "A", false, DeviceStatus.Offline);
        var changed = new List<string?>();
        row.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        row.Status = DeviceStatus.Online;

        Assert.True(row.IsOnline && !row.IsOffline);
        Assert.Contains(nameof(DeviceRow.IsOnline), changed);
        Assert.Contains(nameof(DeviceRow.IsOffline), changed);
    }

    [Fact]
    public Task IpDialogRejectsABadAddressAndAddsAnUnansweringOneAsOffline() => Session.Dispatch(async () =>
    {
        var page = NewPage();
        page.AddManualIpCommand.Execute(null);
        var dialog = Assert.IsType<IpInputDialogViewModel>(page.Owner!.ModalContent);

        dialog.IpText = "192.168.1";
        await dialog.AddCommand.ExecuteAsync(null);
        Assert.Equal(IpInputView.Input, dialog.ViewState);
        Assert.StartsWith("올바른 IPv4 주소", dialog.ErrorMessage);

        // 127.0.0.1 에는 SNMP(161)도 9100/631/80 도 없다 → 오프라인 확인.
        dialog.IpText = "127.0.0.1";
        await dialog.AddCommand.ExecuteAsync(null);
        Assert.Equal(IpInputView.OfflineConfirm, dialog.ViewState);

        dialog.AddOfflineCommand.Execute(null);
        Assert.Equal(IpInputView.OfflineTypeSelect, dialog.ViewState);
        dialog.AddGenericOfflineCommand.Execute(null);

        Assert.False(page.Owner.IsModalOpen);
        var row = Assert.Single(page.Owner.DiscoveredDevices);
        Assert.True(row.IsOffline && row.IsManualEntry && row.IsSelected);
        Assert.Equal(DeviceRow.GenericTypeCode, row.TypeCode);
        Assert.Same(row, Assert.Single(page.Owner.SelectedDevices));
        Assert.True(page.CanGoNext);

        page.RemoveDeviceCommand.Execute(row);
        Assert.Empty(page.Owner.DiscoveredDevices);
        Assert.False(page.CanGoNext);
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task ScanOnlyInstallRefusesAnUnansweringAddress() => Session.Dispatch(async () =>
    {
        var page = NewPage();
        page.Owner!.InstallType = InstallType.Scan;
        page.AddManualIpCommand.Execute(null);
        var dialog = Assert.IsType<IpInputDialogViewModel>(page.Owner.ModalContent);

        dialog.IpText = "127.0.0.1";
        await dialog.AddCommand.ExecuteAsync(null);

        Assert.Equal(IpInputView.Input, dialog.ViewState);
        Assert.StartsWith("스캔 전용 설치에서는", dialog.ErrorMessage);
        Assert.Empty(page.Owner.DiscoveredDevices);
        return true;
    }, CancellationToken.None);

    [Fact]
    public void ModelNameResolverTriesVendorModelThenCanonicalThenWhole()
    {
        Assert.Equal(
            ["Lexmark CS622DP3", "CS622DP3", "Lexmark CS622", "CS622", "Lexmark CS622DP3 CXTPC.230.037"],
            ModelNameResolver.ExtractCandidates("Lexmark CS622DP3 CXTPC.230.037\0"));
    }

    [Fact]
    public Task IdentifyGuideShowsTheBackendsStepsAndZoomsTheImage() => Session.Dispatch(async () =>
    {
        WizardHost.Routes["/guide-img.png"] = ("image/png", File.ReadAllBytes(Path.Combine(Repo, "stubs/Backend/Data/guides/panel-menu.png")));
        var steps = new JsonArray();
        for (var i = 1; i <= 3; i++)
            steps.Add(new JsonObject { ["stepOrder"] = i, ["titleKo"] = $"단계 {i}", ["descriptionKo"] = $"설명 {i}", ["mediaUrl"] = "/guide-img.png" });
        WizardHost.Set("/api/public/guides/resolve", "application/json",
            new JsonObject { ["status"] = 200, ["content"] = new JsonObject { ["topic"] = "find-printer-ip", ["steps"] = steps } }.ToJsonString());
        var page = NewPage();
        var row = new DeviceRow("127.0.0.1", "cylarel A920WE 컬러 복합기", "127.0.0.1", "A", false, DeviceStatus.Online);
        page.Owner!.DiscoveredDevices.Add(row);

        // 목록 행의 "상세 보기" 단추로 연다 (페이지 뷰 → IdentifyDeviceCommand).
        var window = new Window { Content = new DiscoverPageView { DataContext = page } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        // 모델을 모르는 행(OID 맵 없음)에는 컬러/흑백 뱃지가 없다.
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text is "컬러" or "흑백" && t.IsEffectivelyVisible);
        var detail = window.GetVisualDescendants().OfType<Button>()
            .Single(b => b.IsEffectivelyVisible && b.Content is TextBlock { Text: "상세 보기" });
        detail.Command!.Execute(detail.CommandParameter);
        var guide = Assert.IsType<IdentifyDeviceDialogViewModel>(page.Owner.ModalContent);
        await Until(() => guide.CurrentBitmap is not null);

        Assert.Equal((1, 3, false, true), (guide.CarouselDisplayIndex, guide.CarouselTotal, guide.CanCarouselPrev, guide.CanCarouselNext));
        guide.CarouselNextCommand.Execute(null);
        guide.CarouselNextCommand.Execute(null);
        guide.CarouselNextCommand.Execute(null);   // 마지막에서 멈춘다
        Assert.Equal((3, false), (guide.CarouselDisplayIndex, guide.CanCarouselNext));
        Assert.Equal("단계 3", guide.CurrentStep!.TitleKo);
        Assert.Equal([false, false, true], guide.Dots.Select(d => d.IsActive));

        await Until(() => guide.CurrentBitmap is not null);
        guide.OpenImageZoomCommand.Execute(null);
        Assert.Same(guide.CurrentBitmap, page.Owner.ZoomedImage);
        guide.CarouselPrevCommand.Execute(null);   // 단계를 옮기면 확대가 닫힌다
        Assert.Null(page.Owner.ZoomedImage);
        guide.CloseCommand.Execute(null);
        Assert.False(page.Owner.IsModalOpen);
        window.Close();
        return true;
    }, CancellationToken.None);

    private static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "PriraRix.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
