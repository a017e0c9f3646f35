using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PriraRix.Client.DesktopApp;
using PriraRix.Client.DesktopApp.ViewModels;
using PriraRix.Client.DesktopApp.ViewModels.Pages;
using PriraRix.Client.DesktopApp.Views;
using PriraRix.Client.DesktopApp.Views.Pages;
using PriraRix.Common.Devices;
using PriraRix.Common.Printing;
using PriraRix.Mfp.Core;
using PriraRix.Mfp.Core.Models;
using PriraRix.Snmp.Models;
using PriraRix.Tests.Mfp;

namespace PriraRix.Tests.Wizard;

// Step 4 (configure): rows are built the way step 3 leaves them; the printers' web side runs in-process on 127.0.0.1.
public class ConfigureTests(StandInPrinters printers) : IClassFixture<StandInPrinters>
{
    private static readonly HeadlessUnitTestSession Session = WizardHost.Session;

    private static string FindRepo(string dir) =>
        File.Exists(Path.Combine(dir, "PriraRix.slnx")) ? dir : FindRepo(Path.GetDirectoryName(dir)!);

    private static readonly List<OidMap> Maps = JsonSerializer.Deserialize<List<OidMap>>(
        File.ReadAllText(Path.Combine(FindRepo(AppContext.BaseDirectory), "stubs/Backend/Data/oid-maps.json")))!;

    private static DeviceRow Row(string ip, string modelName = "KONICA MINOLTA bizhub C300i")
    {
        var map = Maps.Single(m => m.ModelName == modelName);
        return new DeviceRow(ip, map.DisplayName, ip, "A", false, DeviceStatus.Online, 0, map);
    }

    // 각 테스트는 자기 MainWindowViewModel 로 4단계를 연다 (WizardTests 의 싱글턴과 섞이지 않게).
    private static async Task<(MainWindowViewModel, ConfigurePageViewModel)> OpenStep4(InstallType type, params DeviceRow[] rows)
    {
        _ = WizardHost.BaseUrl;
        var vm = new MainWindowViewModel(App.Services) { InstallType = type };
        foreach (var r in rows) vm.SelectedDevices.Add(r);
        var navigate = typeof(MainWindowViewModel).GetMethod("NavigateAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await (Task)navigate.Invoke(vm, [4])!;
        return (vm, Assert.IsType<ConfigurePageViewModel>(vm.CurrentPage));
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public Task PageShowsEachDeviceWithItsModelNameAndMovesTheDefaultPrinter() => Session.Dispatch(async () =>
    {
        var (vm, page) = await OpenStep4(InstallType.Both, Row("10.0.0.1"), Row("10.0.0.2", "Cylarel A920WE"));
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.SelectedDevices[0].AddPrinterNameCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();

        var view = window.GetVisualDescendants().OfType<ConfigurePageView>().Single();
        var names = view.GetVisualDescendants().OfType<TextBox>().Where(t => t.Classes.Contains("printerNameInput")).ToList();
        Assert.Equal(["bizhub C300i", "", "A920WE"], names.Select(t => t.Text ?? ""));
        Assert.Equal(2, view.GetVisualDescendants().OfType<TextBox>().Count(t => t.MaxLength == ScanEntryNameRules.MaxLength && t.IsEffectivelyVisible));
        Assert.Equal("선택한 장치 2대 · 프린터와 스캔 설치", page.InstallSummary);

        // 기본 프린터 표시는 행 사이를 옮겨 다닌다 (전체에서 하나).
        var pills = view.GetVisualDescendants().OfType<RadioButton>().ToList();
        pills[0].IsChecked = true;
        pills[2].IsChecked = true;
        Assert.Equal((false, false, true), (vm.SelectedDevices[0].IsDefaultPrinter,
            vm.SelectedDevices[0].ExtraPrinterNames[0].IsDefaultPrinter, vm.SelectedDevices[1].IsDefaultPrinter));
        vm.SelectedDevices[0].ExtraPrinterNames[0].IsDefaultPrinter = true;
        Assert.False(vm.SelectedDevices[1].IsDefaultPrinter);
        window.Close();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task PrinterNameMustBePresentShortAndOfAllowedCharacters() => Session.Dispatch(async () =>
    {
        var (_, page) = await OpenStep4(InstallType.Driver, Row("10.0.0.1"));
        var d = page.Owner!.SelectedDevices[0];
        Assert.True(page.CanStartInstall);

        foreach (var (name, error) in new[]
                 {
                     ("  ", ConfigurePageViewModel.PrinterNameRequiredMessage),
                     ("복합기:2층", PrinterNameRules.BlockedCharsErrorMessage),
                     (new string('가', 31), PrinterNameRules.TooLongErrorMessage),
                 })
        {
            d.PrinterName = name;
            Assert.Equal((error, false), (d.PrinterNameError, page.CanStartInstall));
        }

        d.PrinterName = "2층 복합기 (컬러)";
        Assert.Equal((null, true), (d.PrinterNameError, page.CanStartInstall));
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task ExtraQueueNamesAreCheckedOnceTypedAndMustNotMakeTheSameQueue() => Session.Dispatch(async () =>
    {
        var (_, page) = await OpenStep4(InstallType.Driver, Row("10.0.0.1"));
        var d = page.Owner!.SelectedDevices[0];
        d.AddPrinterNameCommand.Execute(null);
        var extra = d.ExtraPrinterNames[0];
        Assert.Equal((null, true), (extra.NameError, page.CanStartInstall)); // 비워 둔 새 칸은 설치에서 빠질 뿐

        extra.Name = "흑백용";
        extra.Name = "";
        Assert.Equal(ConfigurePageViewModel.PrinterNameRequiredMessage, extra.NameError);

        extra.Name = "bizhub_C300i"; // CUPS 큐 이름 꼴로는 "bizhub C300i" 와 같다
        Assert.Equal((ConfigurePageViewModel.PrinterNameDuplicateMessage, false), (extra.NameError, page.CanStartInstall));

        extra.RemoveCommand.Execute(null);
        Assert.True(page.CanStartInstall);
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task ScanNameIsRequiredAndShortOnlyWhereScanIsSetUp() => Session.Dispatch(async () =>
    {
        var (_, page) = await OpenStep4(InstallType.Both, Row("10.0.0.1"));
        var d = page.Owner!.SelectedDevices[0];
        Assert.False(page.CanStartInstall);

        d.ScanName = "열한글자가넘는스캔이름";
        Assert.Equal((ScanEntryNameRules.TooLongErrorMessage, false), (d.ScanNameError, page.CanStartInstall));
        d.ScanName = "";
        Assert.Equal((null, true, false), (d.ScanNameError, d.ScanNameMissing, page.CanStartInstall));
        d.ScanName = "홍길동";
        Assert.True(page.CanStartInstall);

        // 드라이버만 설치하면 스캔 이름은 묻지 않는다.
        var (_, driverOnly) = await OpenStep4(InstallType.Driver, Row("10.0.0.2"));
        Assert.True(driverOnly.CanStartInstall);
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task StartInstallAsksBeforeOverwritingAnEntryOfTheSameNameAndReportsAnUnreachablePrinter() => Session.Dispatch(async () =>
    {
        using (var s = await MfpSession.OpenAsync(printers.Km))
            await s.Abbr.CreateWebDavAsync(new WebDavInput("중복이름", "10.0.0.5", 8443, "/scans", "u", "p", Ssl: true));
        var km = Row(printers.Km);
        km.ScanName = "중복이름";
        var (vm, page) = await OpenStep4(InstallType.Both, km);

        var run = page.StartInstallCommand.ExecuteAsync(null);
        await Until(() => vm.ModalContent is DuplicateScanNameDialogViewModel);
        var dialog = (DuplicateScanNameDialogViewModel)vm.ModalContent!;
        Assert.Equal(("중복이름", $"bizhub C300i ({printers.Km})", 1), (dialog.ScanName, dialog.DeviceLabel, dialog.DuplicateCount));
        dialog.NoCommand.Execute(null);
        await run;
        Assert.Equal((4, false), (vm.CurrentStep, page.IsCheckingAddressBook));

        run = page.StartInstallCommand.ExecuteAsync(null);
        await Until(() => vm.ModalContent is DuplicateScanNameDialogViewModel);
        ((DuplicateScanNameDialogViewModel)vm.ModalContent!).YesCommand.Execute(null);
        await run;
        // 5단계가 연 첫 안내(관리자 권한)는 중복 대화상자가 닫히면서 같이 닫히지 않는다.
        Assert.Equal(5, vm.CurrentStep);
        Assert.IsType<AdminPrivilegeDialogViewModel>(vm.ModalContent);

        // 주소록을 읽지 못하면 "중복 없음" 으로 넘어가지 않는다.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var down = Row($"127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}");
        probe.Stop();
        down.ScanName = "홍길동";
        var (vm2, page2) = await OpenStep4(InstallType.Scan, down);
        await page2.StartInstallCommand.ExecuteAsync(null);
        Assert.Equal((4, MfpErrorText.Connection), (vm2.CurrentStep, down.ScanNameError![..MfpErrorText.Connection.Length]));
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task CylarelAsksItsAdminPasswordAgainUntilTheRightOneIsGiven() => Session.Dispatch(async () =>
    {
        var cy = Row(printers.Cylarel, "Cylarel A920WE");
        cy.ScanName = "새이름";
        var (vm, page) = await OpenStep4(InstallType.Both, cy);

        var run = page.StartInstallCommand.ExecuteAsync(null);
        await Until(() => vm.ModalContent is CylarelPasswordDialogViewModel);
        var first = (CylarelPasswordDialogViewModel)vm.ModalContent!;
        first.Password = "wrong";
        first.ConfirmCommand.Execute(null);

        await Until(() => vm.ModalContent is CylarelPasswordDialogViewModel again && again != first);
        var second = (CylarelPasswordDialogViewModel)vm.ModalContent!;
        Assert.True(second.IsRetry);
        second.Password = StandInPrinters.CylarelPassword;
        second.ConfirmCommand.Execute(null);

        await run;
        Assert.Equal((5, StandInPrinters.CylarelPassword), (vm.CurrentStep, cy.CylarelAdminPassword));
        return true;
    }, CancellationToken.None);
}
