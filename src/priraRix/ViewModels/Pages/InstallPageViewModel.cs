using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriraRix.Client.DesktopApp.Services;
using PriraRix.Common.Agent;
using PriraRix.Common.Devices;
using PriraRix.Common.Security;
using PriraRix.Mfp.Core.Models;
using PriraRix.Mfp.Core.Vendors.Lexmark;

namespace PriraRix.Client.DesktopApp.ViewModels.Pages;

/// <summary>
/// 5단계: 설치 진행. 선택한 장치마다 (설치 유형에 따라)
/// 드라이버 설치 → 프린터 큐 등록 → 스캔 주소록 등록, 성공한 것은 에이전트에 넘길 의도(intent) 파일로 남긴다.
/// 실패는 <see cref="FailedInstallItem"/> 으로 모아 "실패 N건 보기"에서 다시 시도한다.
/// </summary>
public partial class InstallPageViewModel : PageViewModelBase
{
    public const string PhaseDriver = "드라이버 설치";
    public const string PhaseQueue = "프린터 큐 등록";
    public const string PhaseScan = "스캔 주소록 등록";

    private readonly PrinterInstallService _installer;
    private readonly List<FailedInstallItem> _failures = new();
    private bool _started;

    public InstallPageViewModel(PrinterInstallService installer)
    {
        _installer = installer;
        CanGoNext = false;
    }

    public override int StepNumber => 5;

    public ObservableCollection<TaskItem> Tasks { get; } = new();

    public IReadOnlyList<FailedInstallItem> Failures => _failures;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private bool _isRunning;

    public string Title => IsRunning ? "설치를 진행하고 있어요." : "설치가 끝났어요.";

    public string Description => IsRunning
        ? "창을 닫지 말고 잠시 기다려 주세요."
        : _failures.Count == 0 ? "다음을 눌러 마무리하세요." : "실패한 항목은 '실패 보기'에서 다시 시도할 수 있습니다.";

    public override Task OnEnterAsync()
    {
        if (_started) return Task.CompletedTask;
        _started = true;
        var type = Owner!.InstallType;
        if (type != InstallType.Scan)
        {
            Tasks.Add(new TaskItem(PhaseDriver) { PhaseGroupKey = "driver" });
            Tasks.Add(new TaskItem(PhaseQueue) { PhaseGroupKey = "driver" });
        }
        if (type != InstallType.Driver)
            Tasks.Add(new TaskItem(PhaseScan) { PhaseGroupKey = "scan" });
        _ = RunAsync();
        return Task.CompletedTask;
    }

    public override async Task<bool> ConfirmLeaveAsync()
    {
        if (_failures.Count == 0) return true;
        var dialog = new ConfirmProceedWithFailuresDialogViewModel(_failures.Count) { Owner = Owner };
        Owner!.ShowModal(dialog);
        return await dialog.Result;
    }

    private async Task RunAsync()
    {
        IsRunning = true;
        RaiseState();
        var devices = Owner!.SelectedDevices.ToList();
        var driverDirs = new Dictionary<DeviceRow, string>();

        if (TaskFor(PhaseDriver) is { } driverTask)
        {
            // 드라이버 설치 전 관리자(시스템) 권한 안내 — 확인을 누르면 진행한다.
            var notice = new AdminPrivilegeDialogViewModel { Owner = Owner };
            Owner.ShowModal(notice);
            await notice.Result;

            await RunPhaseAsync(driverTask, devices, async d =>
            {
                if (await InstallDriverAsync(d, driverTask) is { } dir) driverDirs[d] = dir;
            });
            await RunPhaseAsync(TaskFor(PhaseQueue)!, devices.Where(driverDirs.ContainsKey).ToList(),
                d => RegisterQueuesAsync(d, driverDirs[d]));
        }

        if (TaskFor(PhaseScan) is { } scanTask)
            await RunPhaseAsync(scanTask, devices.Where(IsScanTarget).ToList(), RegisterScanAsync);

        IsRunning = false;
        RaiseState();
    }

    private TaskItem? TaskFor(string phase) => Tasks.FirstOrDefault(t => t.Label == phase);

    private static bool IsScanTarget(DeviceRow d) => d.ScanSupported && !string.IsNullOrWhiteSpace(d.ScanName);

    private async Task RunPhaseAsync(TaskItem task, IReadOnlyList<DeviceRow> devices, Func<DeviceRow, Task> work)
    {
        task.Status = "running";
        for (var i = 0; i < devices.Count; i++)
        {
            task.Detail = $"{i + 1}/{devices.Count} · {devices[i].Model}";
            await work(devices[i]);
        }
        task.Detail = "";
        task.FailureCount = _failures.Count(f => f.Phase == task.Label);
        task.Status = task.FailureCount > 0 ? "error" : "done";
    }

    private void Fail(DeviceRow d, string phase, string reason) =>
        _failures.Add(new FailedInstallItem(d.Ip, d.Model, phase, reason));

    private async Task<string?> InstallDriverAsync(DeviceRow d, TaskItem task)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            return await _installer.InstallDriverAsync(d, (fraction, total) =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    task.Detail = DownloadEta.Label("드라이버 받는 중", fraction, total, sw.Elapsed)), default);
        }
        catch (Exception ex)
        {
            Fail(d, PhaseDriver, ex.Message);
            return null;
        }
    }

    private async Task RegisterQueuesAsync(DeviceRow d, string driverDir)
    {
        var defaultName = d.IsDefaultPrinter
            ? d.PrinterName.Trim()
            : d.ExtraPrinterNames.FirstOrDefault(e => e.IsDefaultPrinter)?.Name.Trim();
        try
        {
            var queues = await _installer.AddQueuesAsync(d, driverDir, defaultName, default);
            ManagedDeviceStore.WriteIntent(Intent(d, IntentAction.PrintInstalled, i => i.Queues = queues.ToList()));
        }
        catch (Exception ex)
        {
            Fail(d, PhaseQueue, ex.Message);
        }
    }

    private async Task RegisterScanAsync(DeviceRow d)
    {
        try
        {
            AgentConfigStore.LoadOrCreate(); // 에이전트 스캔 계정이 아직 없으면 만든다
            var dest = ScanDestinationDefaults.Resolve(d.Ip);
            var name = d.ScanName.Trim();
            using var session = await MfpSessionOpener.OpenAsync(d, Owner!, default);

            // 같은 이름의 주소록은 (4단계에서 변경하기로 한 것) 지우고 새로 등록한다.
            foreach (var hit in await session.Abbr.FindByNameAsync(name, default))
                await session.Abbr.DeleteAsync(hit, default);

            string proto;
            int port;
            if (session.Abbr is LexmarkAbbrService lexmark)
            {
                (proto, port) = ("sftp", dest.SftpPort);
                await lexmark.CreateNetworkShortcutAsync(name, dest.Host, dest.SftpFolder,
                    LexmarkAbbrService.ConnectionTypeSftp, dest.SftpPort, dest.User, dest.Password);
            }
            else
            {
                (proto, port) = ("webdav", dest.WebDavSslPort);
                await session.Abbr.CreateWebDavAsync(new WebDavInput(name, dest.Host, dest.WebDavSslPort, dest.Folder,
                    dest.User, dest.Password, Ssl: true));
            }

            ManagedDeviceStore.WriteIntent(Intent(d, IntentAction.ScanRegistered, i =>
            {
                i.ScanTarget = new ScanTarget { Kind = ScanTargetKind.Ip, Value = dest.Host, EntryName = name, Proto = proto, Port = port };
                i.RegisteredLaptopIp = dest.Host;
                if (!string.IsNullOrEmpty(d.CylarelAdminPassword))
                    i.CylarelAdminPasswordProtected = SecretProtector.CreateDefault().Protect(d.CylarelAdminPassword);
            }));
        }
        catch (Exception ex)
        {
            Fail(d, PhaseScan, MfpErrorText.ScanRegistrationReason(ex));
        }
    }

    private static DeviceIntent Intent(DeviceRow d, IntentAction action, Action<DeviceIntent> fill)
    {
        var intent = new DeviceIntent
        {
            Model = d.OidMap?.ModelName ?? d.Model,
            Manufacturer = d.OidMap?.Manufacturer,
            MfpIp = d.Ip,
            Action = action,
        };
        fill(intent);
        return intent;
    }

    /// <summary>"실패 N건 보기": 그 단계의 실패 목록 — 다시 시도하면 실패한 장치만 그 단계부터 다시 한다.</summary>
    [RelayCommand]
    private void ShowFailures(TaskItem task)
    {
        var items = _failures.Where(f => f.Phase == task.Label).ToList();
        var dialog = new FailureListDialogViewModel(items, IsRunning ? null! : () => RetryAsync(task)) { Owner = Owner! };
        Owner!.ShowModal(dialog);
    }

    private async Task RetryAsync(TaskItem task)
    {
        var ips = _failures.Where(f => f.Phase == task.Label).Select(f => f.Ip).ToHashSet();
        var devices = Owner!.SelectedDevices.Where(d => ips.Contains(d.Ip)).ToList();
        _failures.RemoveAll(f => f.Phase == task.Label);
        IsRunning = true;
        task.IsRetryingSelf = true;
        foreach (var other in Tasks.Where(t => t != task)) other.IsBlockedByOtherRetry = true;
        RaiseState();

        if (task.PhaseGroupKey == "scan")
        {
            await RunPhaseAsync(task, devices, RegisterScanAsync);
        }
        else
        {
            // 드라이버·큐 실패는 드라이버부터 다시 (받아 둔 드라이버는 캐시에서 바로 쓴다).
            var queueTask = TaskFor(PhaseQueue)!;
            _failures.RemoveAll(f => f.Phase == PhaseQueue && ips.Contains(f.Ip));
            var driverTask = TaskFor(PhaseDriver)!;
            var dirs = new Dictionary<DeviceRow, string>();
            await RunPhaseAsync(driverTask, devices, async d =>
            {
                if (await InstallDriverAsync(d, driverTask) is { } dir) dirs[d] = dir;
            });
            await RunPhaseAsync(queueTask, devices.Where(dirs.ContainsKey).ToList(), d => RegisterQueuesAsync(d, dirs[d]));
        }

        task.IsRetryingSelf = false;
        foreach (var t in Tasks)
        {
            t.IsBlockedByOtherRetry = false;
            t.FailureCount = _failures.Count(f => f.Phase == t.Label);
        }
        IsRunning = false;
        RaiseState();
    }

    private void RaiseState()
    {
        CanGoNext = !IsRunning;
        if (Owner is not null) Owner.InstallFailureCount = _failures.Count;
        OnPropertyChanged(nameof(Description));
    }
}
