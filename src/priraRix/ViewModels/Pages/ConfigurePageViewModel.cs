using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriraRix.Common.Devices;
using PriraRix.Common.Printing;

namespace PriraRix.Client.DesktopApp.ViewModels.Pages;

/// <summary>
/// 4단계 — 선택한 장치(<see cref="MainWindowViewModel.SelectedDevices"/>)마다
/// 프린터(큐) 이름·추가 이름·기본 프린터·스캔 주소록 이름을 받는다.
/// "설치 시작" 은 입력을 검증하고, 각 복합기 주소록에 같은 이름이 있는지 확인한 뒤 5단계로 넘어간다.
/// </summary>
public partial class ConfigurePageViewModel : PageViewModelBase
{
    public const string PrinterNameRequiredMessage = "프린터 이름을 입력해 주세요.";
    public const string PrinterNameDuplicateMessage = "같은 프린터 이름이 이미 있습니다. 다른 이름을 입력해 주세요.";

    // 변경을 구독 중인 행 (OnLeave 에서 해제)
    private readonly List<DeviceRow> _watched = new();
    private bool _syncingDefault;

    public override int StepNumber => 4;

    public bool ShowPrinterSettings => Owner?.InstallType != InstallType.Scan;
    public bool ShowScanSettings => Owner?.InstallType != InstallType.Driver;

    // 프린터를 설치할 때만 기본 프린터를 고른다.
    public bool ShowDefaultPrinterOption => ShowPrinterSettings;

    public string InstallSummary
    {
        get
        {
            var kind = Owner?.InstallType switch
            {
                InstallType.Driver => "프린터",
                InstallType.Scan => "스캔",
                _ => "프린터와 스캔",
            };
            return $"선택한 장치 {Owner?.SelectedDevices.Count ?? 0}대 · {kind} 설치";
        }
    }

    [ObservableProperty] private bool _canStartInstall;
    [ObservableProperty] private bool _isCheckingAddressBook;

    public override Task OnEnterAsync()
    {
        Unwatch();
        foreach (var d in Owner?.SelectedDevices ?? [])
        {
            d.PropertyChanged += OnRowChanged;
            d.ExtraPrinterNames.CollectionChanged += OnExtrasChanged;
            foreach (var e in d.ExtraPrinterNames)
                e.PropertyChanged += OnExtraChanged;
            _watched.Add(d);
        }
        OnPropertyChanged(nameof(ShowPrinterSettings));
        OnPropertyChanged(nameof(ShowScanSettings));
        OnPropertyChanged(nameof(ShowDefaultPrinterOption));
        OnPropertyChanged(nameof(InstallSummary));
        Validate();
        return base.OnEnterAsync();
    }

    public override Task OnLeaveAsync()
    {
        Unwatch();
        return base.OnLeaveAsync();
    }

    private void Unwatch()
    {
        foreach (var d in _watched)
        {
            d.PropertyChanged -= OnRowChanged;
            d.ExtraPrinterNames.CollectionChanged -= OnExtrasChanged;
            foreach (var e in d.ExtraPrinterNames)
                e.PropertyChanged -= OnExtraChanged;
        }
        _watched.Clear();
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DeviceRow.IsDefaultPrinter))
            KeepSingleDefault(sender!, ((DeviceRow)sender!).IsDefaultPrinter);
        else if (e.PropertyName is nameof(DeviceRow.PrinterName) or nameof(DeviceRow.ScanName))
            Validate();
    }

    private void OnExtraChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ExtraQueueName.IsDefaultPrinter))
            KeepSingleDefault(sender!, ((ExtraQueueName)sender!).IsDefaultPrinter);
        else if (e.PropertyName == nameof(ExtraQueueName.Name))
            Validate();
    }

    private void OnExtrasChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (ExtraQueueName x in e.OldItems ?? Array.Empty<ExtraQueueName>())
            x.PropertyChanged -= OnExtraChanged;
        foreach (ExtraQueueName x in e.NewItems ?? Array.Empty<ExtraQueueName>())
            x.PropertyChanged += OnExtraChanged;
        Validate();
    }

    // 기본 프린터는 전체(본 이름 + 추가 이름)에서 하나뿐 — 새로 고른 것 외에는 모두 끈다.
    private void KeepSingleDefault(object chosen, bool isOn)
    {
        if (!isOn || _syncingDefault) return;
        _syncingDefault = true;
        try
        {
            foreach (var d in _watched)
            {
                if (!ReferenceEquals(d, chosen)) d.IsDefaultPrinter = false;
                foreach (var x in d.ExtraPrinterNames)
                    if (!ReferenceEquals(x, chosen)) x.IsDefaultPrinter = false;
            }
        }
        finally
        {
            _syncingDefault = false;
        }
    }

    /// <summary>
    /// 모든 입력을 검증해 각 오류 칸(PrinterNameError / ExtraQueueName.NameError / ScanNameError)을 채우고
    /// <see cref="CanStartInstall"/> 를 갱신한다.
    /// </summary>
    public bool Validate()
    {
        var devices = Owner?.SelectedDevices ?? [];
        var ok = devices.Count > 0;
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in devices)
        {
            if (ShowPrinterSettings)
            {
                d.PrinterNameError = PrinterNameError(d.PrinterName, true, taken);
                ok &= d.PrinterNameError is null;
                foreach (var x in d.ExtraPrinterNames)
                {
                    // 한 번도 입력하지 않은 빈 추가 칸은 설치에서 빠질 뿐 오류가 아니다.
                    x.NameError = PrinterNameError(x.Name, x.HasHadContent, taken);
                    ok &= x.NameError is null;
                }
            }

            if (ShowScanSettings && NeedsScanName(d))
            {
                d.ScanNameError = ScanEntryNameRules.TooLong(d.ScanName.Trim()) ? ScanEntryNameRules.TooLongErrorMessage : null;
                ok &= d.ScanNameError is null && !string.IsNullOrWhiteSpace(d.ScanName);
            }
        }
        CanStartInstall = ok;
        return ok;
    }

    private static bool NeedsScanName(DeviceRow d) => d.IsOnline && d.ScanSupported;

    private static string? PrinterNameError(string? name, bool required, HashSet<string> taken)
    {
        var n = (name ?? "").Trim();
        if (n.Length == 0) return required ? PrinterNameRequiredMessage : null;
        if (PrinterNameRules.ContainsBlocked(n)) return PrinterNameRules.BlockedCharsErrorMessage;
        if (PrinterNameRules.TooLong(n)) return PrinterNameRules.TooLongErrorMessage;
        // 이번에 만들 큐끼리 겹치면 안 된다: 보이는 이름이 같거나, CUPS 큐 이름 꼴(공백→_ 등)이 같은 경우.
        var sameLabel = !taken.Add(PrinterNameRules.CompareKey(n));
        var sameQueue = !OperatingSystem.IsWindows() && !taken.Add("queue:" + CupsQueueNaming.Sanitize(n));
        return sameLabel || sameQueue ? PrinterNameDuplicateMessage : null;
    }

    [RelayCommand]
    private async Task StartInstallAsync()
    {
        if (Owner is null || !Validate()) return;

        if (ShowScanSettings)
        {
            IsCheckingAddressBook = true;
            try
            {
                foreach (var d in Owner.SelectedDevices.Where(NeedsScanName).ToList())
                {
                    if (!await CheckAddressBookAsync(d)) return;
                }
            }
            finally
            {
                IsCheckingAddressBook = false;
            }
        }

        await Owner.NextCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// 복합기 주소록에 같은 이름이 있으면 덮어쓸지 묻는다. 계속 진행해도 되면 true.
    /// 주소록을 읽지 못하면 "중복 없음" 으로 넘기지 않고 사유를 스캔 이름 아래에 보인다.
    /// </summary>
    private async Task<bool> CheckAddressBookAsync(DeviceRow d)
    {
        var name = d.ScanName.Trim();
        try
        {
            using var session = await MfpSessionOpener.OpenAsync(d, Owner!, CancellationToken.None);
            var hits = await session.Abbr.FindByNameAsync(name);
            if (hits.Count == 0) return true;

            var dialog = new DuplicateScanNameDialogViewModel(name, $"{d.Model} ({d.Ip})", hits.Count) { Owner = Owner! };
            Owner!.ShowModal(dialog);
            return await dialog.Result;
        }
        catch (Exception ex)
        {
            d.ScanNameError = MfpErrorText.DuplicateCheckReason(ex);
            return false;
        }
    }
}
