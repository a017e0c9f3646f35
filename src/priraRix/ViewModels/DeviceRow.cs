using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriraRix.Snmp.Models;

namespace PriraRix.Client.DesktopApp.ViewModels;

/// <summary>
/// 추가 출력자원 큐 이름 한 건.
/// 본 프린터 외의 각 출력자원 이름 입력칸을 구분하고 (X) 로 개별 제거한다.
/// 본 객체는 이름과 편집 상태(기본 프린터/오류)만 가진다.
/// </summary>
public partial class ExtraQueueName : ObservableObject
{
    private readonly DeviceRow _owner;

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string? _nameError;
    [ObservableProperty] private bool _isDefaultPrinter;

    /// <summary>한 번이라도 공백 아닌 이름이 입력되었는지 여부.</summary>
    public bool HasHadContent { get; private set; }

    public ExtraQueueName(DeviceRow owner)
    {
        _owner = owner;
    }

    partial void OnNameChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            HasHadContent = true;
        }
    }

    [RelayCommand]
    private void Remove()
    {
        _owner.ExtraPrinterNames.Remove(this);
    }
}

public partial class DeviceRow : ObservableObject
{
    public const string GenericTypeCode = "GENERIC";

    /// <summary>본 프린터 + 추가 출력자원을 순서대로 훑으면서 공백 아닌 이름만 (Trim) 반환한다.</summary>
    public IEnumerable<string> AllQueueNames()
    {
        var p = (PrinterName ?? "").Trim();
        if (p.Length > 0)
        {
            yield return p;
        }
        foreach (var e in ExtraPrinterNames)
        {
            var n = (e.Name ?? "").Trim();
            if (n.Length > 0)
            {
                yield return n;
            }
        }
    }

    /// <summary>추가 출력자원 큐 이름 목록(있으면 입력칸 확장 표시, (X) 로 개별 제거).</summary>
    public ObservableCollection<ExtraQueueName> ExtraPrinterNames { get; } = new();

    public bool HasExtraPrinterNames => ExtraPrinterNames.Count > 0;

    public DeviceRow(
        string id,
        string model,
        string ip,
        string type,
        bool installed,
        DeviceStatus status,
        int responseMs = 0,
        OidMap? oidMap = null,
        string? rawSysName = null)
    {
        Id = id;
        Model = model;
        Ip = ip;
        TypeCode = type;
        IsInstalled = installed;
        Status = status;
        ResponseMs = responseMs;
        OidMap = oidMap;
        RawSysName = rawSysName;
        PrinterName = model;

        ExtraPrinterNames.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasExtraPrinterNames));
    }

    public string Id { get; }

    [RelayCommand]
    private void AddPrinterName()
    {
        ExtraPrinterNames.Add(new ExtraQueueName(this));
    }

    /// <summary>SNMP broadcast 에 응답하기까지 걸린 시간(ms).
    /// 0 이면 측정 안 됨(직접 추가·유니캐스트 행 등), 그 외에는 ≥ 1 정수.</summary>
    public int ResponseMs { get; }

    /// <summary>장치가 온라인 상태인지 여부.</summary>
    public bool IsOnline => Status == DeviceStatus.Online;

    /// <summary>장치가 오프라인 상태인지 여부.</summary>
    public bool IsOffline => Status == DeviceStatus.Offline;

    public bool IsNotInstalled => !IsInstalled;

    /// <summary>식별(SNMP) 원본 sysName 문자열.
    ///    EnrichFromOidMap 에서 PrinterName 이 이 값과 같으면 friendly 이름으로 바꾼다.
    /// </summary>
    public string? RawSysName { get; }

    /// <summary>SNMP broadcast 응답 시간을 표시용으로 변환한 문자열.
    /// 0 → 빈 문자열(측정 안 됨), 1+ → "응답 {ms}ms" 형식.</summary>
    public string ResponseText => ResponseMs > 0 ? $"응답 {ResponseMs}ms" : "";

    /// <summary>식별(SNMP) 으로 알아낸 Oid 카탈로그 매칭 결과(없으면 null).
    ///    컬러/흑백·스캔·연결 지원 여부 판정에 쓰인다.</summary>
    public OidMap? OidMap { get; private set; }

    /// <summary>이 장비의 관리자 비밀번호. UI 에는 노출하지 않는다.</summary>
    public string? CylarelAdminPassword { get; set; }

    public bool ScanSupported => OidMap?.IsScanModel ?? false;

    public bool IsNotScanSupported => IsOnline && OidMap is not null && !OidMap.IsScanModel;

    public bool IsNotConnectSupported => OidMap is not null && !OidMap.IsConnectSupported;

    public bool ShowIdentifyButton => IsOnline && !IsNotScanSupported;

    /// <summary>
    /// 스캔 이름을 건드린 뒤, 온라인·스캔 지원 장비인데 비어 있으면 true.
    /// </summary>
    public bool ScanNameMissing => IsScanNameTouched && IsOnline && ScanSupported && string.IsNullOrWhiteSpace(ScanName);

    /// <summary>
    /// 컬러/흑백 뱃지(UI 표시) 용 — Oid 카탈로그의 IsColorModel 을 그대로 사용한다.
    /// </summary>
    public bool? IsColor => OidMap?.IsColorModel;
    public bool HasColorInfo => OidMap is not null;
    public string ColorLabel => IsColor switch
    {
        true => "컬러",
        false => "흑백",
        _ => "",
    };

    public bool IsColorYes => IsColor == true;
    public bool IsColorNo => IsColor == false;

    /// <summary>
    /// SNMP 식별 결과를 한 번에 반영한다.
    ///    PrinterName 이 비었거나 RawSysName 그대로면 friendly 이름으로 바꾼다.
    ///</summary>
    public void EnrichFromOidMap(OidMap? oidMap, string friendlyModel, string typeCode)
    {
        OidMap = oidMap;
        Model = friendlyModel;
        TypeCode = typeCode;
        if (string.IsNullOrEmpty(PrinterName)
            || PrinterName.Equals(RawSysName, StringComparison.Ordinal))
        {
            PrinterName = friendlyModel;
        }
        OnPropertyChanged(nameof(IsColor));
        OnPropertyChanged(nameof(HasColorInfo));
        OnPropertyChanged(nameof(ColorLabel));
        OnPropertyChanged(nameof(IsColorYes));
        OnPropertyChanged(nameof(IsColorNo));
        OnPropertyChanged(nameof(ScanSupported));
        OnPropertyChanged(nameof(ScanNameMissing));
        OnPropertyChanged(nameof(IsNotScanSupported));
        OnPropertyChanged(nameof(IsNotConnectSupported));
        OnPropertyChanged(nameof(ShowIdentifyButton));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotInstalled))]
    private bool _isInstalled;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// True only for a manual-entry row.
    /// </summary>
    [ObservableProperty]
    private bool _isManualEntry;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOnline))]
    [NotifyPropertyChangedFor(nameof(IsOffline))]
    [NotifyPropertyChangedFor(nameof(ScanNameMissing))]
    [NotifyPropertyChangedFor(nameof(IsNotScanSupported))]
    [NotifyPropertyChangedFor(nameof(ShowIdentifyButton))]
    private DeviceStatus _status;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScanNameMissing))]
    private bool _isScanNameTouched;

    /// <summary>
    /// 기본 프린터로 지정된 행 여부.
    /// 본 행 자체는 값 보관만 — 자기 값이 바뀌어도 다른 행을 직접 건드리지 않는다.
    /// </summary>
    [ObservableProperty]
    private bool _isDefaultPrinter;

    /// <summary>
    /// 본 프린터 이름(printerName)의 검증 안내 메시지(없으면 null).
    /// </summary>
    [ObservableProperty]
    private string? _printerNameError;

    /// <summary>
    /// 스캔 ID(scanName)의 검증 안내 메시지(없으면 null).
    /// </summary>
    [ObservableProperty]
    private string? _scanNameError;

    [ObservableProperty]
    private string _printerName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScanNameMissing))]
    private string _scanName = string.Empty;

    [ObservableProperty]
    private string _model = "";

    /// <summary>
    /// Catalog type code. Initial value comes from the constructor's type argument;
    /// EnrichFromOidMap replaces it.
    /// </summary>
    [ObservableProperty]
    private string _typeCode = "A";

    public string Ip { get; }

    partial void OnScanNameChanged(string value)
    {
        IsScanNameTouched = true;
    }
}
