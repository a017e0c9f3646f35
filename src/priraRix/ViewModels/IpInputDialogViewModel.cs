/*
 * Runs the modal for adding a printer by a typed IPv4 address. The text is validated, then the
 * address is probed with an SNMP v2c get and, if that yields nothing, with a parallel TCP connect
 * race. A device that answers is handed to the onConfirm callback; otherwise the user can confirm
 * an offline add and pick a type or a searched model. ViewState picks the visible panel, the
 * dialog size and the labels, and starts or stops the type slideshow. Guide topics load steps from
 * GuideService into a carousel whose index drives the dots, the current step and an image load
 * that drops stale results.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriraRix.Client.DesktopApp.Services;
using PriraRix.Client.DesktopApp.ViewModels.Controls;
using PriraRix.Common.Printing;
using PriraRix.Snmp.OidMapping;
using PriraRix.Snmp.Snmp;

namespace PriraRix.Client.DesktopApp.ViewModels;

/// <summary>
/// Owns all data and commands for the "직접 IP 입력하기" modal card, and drives its
/// interior view states (IP input ↔ checking ↔ offline confirm ↔ type select ↔ guide).
/// </summary>
public partial class IpInputDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Called with address, sysName or model label, resolved OID map, a flag that is true on the
    /// AddAsync paths and false on the offline paths, and a type code; a false return means the add
    /// was refused, and the dialog goes back to Input showing GetRejectMessage or the default text.
    /// </summary>
    private readonly Func<string, string, PriraRix.Snmp.Models.OidMap?, bool, string?, bool> _onConfirm;
    private readonly GuideService _guideService;
    private readonly ModelApiService _modelApi;
    private readonly OidMapClient _oidMapClient;
    private readonly IPrinterDiscovery _printerDiscovery;

    /// <summary>
    /// When true, AddAsync ends with an error instead of offering the offline add for a device that
    /// answered neither SNMP nor TCP.
    /// </summary>
    public bool IsScanOnly { get; set; }

    /// <summary>
    /// Returns a message explaining why the confirm step was blocked,
    /// or null when no block condition applies.
    /// </summary>
    public Func<string?>? GetRejectMessage { get; set; }

    /// <summary>
    /// Every derived view flag, size and label reads ViewState, so they are all re-notified here;
    /// OnViewStateChanged also starts or stops the slideshow.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsInputView), nameof(IsCheckingView), nameof(IsOfflineConfirmView), nameof(IsOfflineTypeSelectView), nameof(IsTypeSelectView), nameof(IsGuideView), nameof(ModelSelectActionLabel), nameof(DialogWidth), nameof(DialogHeight), nameof(GuideNextActionLabel))]
    private IpInputView _viewState;

    [ObservableProperty]
    private string _ipText = "";

    [ObservableProperty]
    private Avalonia.Media.Imaging.Bitmap? _typeABitmap;

    /// <summary>
    /// Slide position and its timer; the timer is null whenever the slideshow is stopped.
    /// </summary>
    private int _typeAIndex;
    private Avalonia.Threading.DispatcherTimer? _typeATimer;

    /// <summary>
    /// Overwritten by AddAsync with the validated address; the offline confirm commands add this
    /// value, not IpText.
    /// </summary>
    [ObservableProperty]
    private string _checkingIp = "192.168.1.42";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogHeight))]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _resolvedSysName;

    [ObservableProperty]
    private string _modelQuery = "";

    /// <summary>
    /// View the guide returns to, and whether the open guide is the model-name topic, which
    /// switches the next-action label and target.
    /// </summary>
    private IpInputView _guideReturnState = IpInputView.TypeSelect;
    private bool _guideIsModelNameTopic;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DialogHeight))]
    private bool _noModelMatch;

    [ObservableProperty]
    private string _guideTitle = "";

    public ObservableCollection<CarouselDotItem> Dots { get; } = new();

    [ObservableProperty]
    private ModelSearchItem? _selectedModel;

    [ObservableProperty]
    private bool _isGuideLoading;

    [ObservableProperty]
    private string? _guideError;

    [ObservableProperty]
    private int _carouselIndex;

    [ObservableProperty]
    private int _carouselTotal;

    [ObservableProperty]
    private GuideStepDto? _currentStep;

    [ObservableProperty]
    private string? _currentMediaUrl;

    [ObservableProperty]
    private Bitmap? _currentBitmap;

    /// <summary>
    /// Replaced by the resolved guide's step list; UpdateCurrent indexes it with CarouselIndex.
    /// </summary>
    private List<GuideStepDto> _steps = new();

    public IpInputDialogViewModel(
        Func<string, string, PriraRix.Snmp.Models.OidMap?, bool, string?, bool> onConfirm,
        GuideService guideService,
        ModelApiService modelApi,
        OidMapClient oidMapClient,
        IPrinterDiscovery printerDiscovery)
    {
        _onConfirm = onConfirm;
        _guideService = guideService;
        _modelApi = modelApi;
        _oidMapClient = oidMapClient;
        _printerDiscovery = printerDiscovery;
    }

    public MainWindowViewModel? Owner { get; set; }

    public override bool AllowScrimDismiss => false;

    public bool IsInputView => ViewState == IpInputView.Input;
    public bool IsCheckingView => ViewState == IpInputView.Checking;
    public bool IsOfflineConfirmView => ViewState == IpInputView.OfflineConfirm;
    public bool IsOfflineTypeSelectView => ViewState == IpInputView.OfflineTypeSelect;
    public bool IsTypeSelectView => ViewState == IpInputView.TypeSelect;
    public bool IsGuideView => ViewState == IpInputView.Guide;

    /// <summary>
    /// Guide is widest at 580, Checking narrowest at 340, OfflineConfirm 500, and every other view
    /// 480.
    /// </summary>
    public double DialogWidth => IsGuideView ? 580
        : IsInputView ? 480
        : IsTypeSelectView ? 480
        : IsOfflineTypeSelectView ? 480
        : IsOfflineConfirmView ? 500
        : IsCheckingView ? 340
        : 480;

    /// <summary>
    /// Heights grow by 14 when the error text or no-match hint is shown, e.g. Input is 248 without
    /// an error and 262 with one; OfflineConfirm falls through to NaN, which Avalonia treats as
    /// size-to-content.
    /// </summary>
    public double DialogHeight
    {
        get
        {
            if (IsGuideView) return 523;
            if (IsInputView) return string.IsNullOrEmpty(ErrorMessage) ? 248 : 262;
            if (IsTypeSelectView) return NoModelMatch ? 262 : 248;
            if (IsOfflineTypeSelectView) return NoModelMatch ? 262 : 248;
            if (IsCheckingView) return 160;
            return double.NaN;
        }
    }

    /// <summary>
    /// The slideshow runs only while one of the two type-select views is showing.
    /// </summary>
    partial void OnViewStateChanged(IpInputView value)
    {
        if (value is IpInputView.OfflineTypeSelect or IpInputView.TypeSelect)
            StartTypeASlideshow();
        else
            StopTypeASlideshow();
    }

    /// <summary>
    /// Stops any running timer first so re-entering a type-select view never leaves two timers
    /// ticking; shows slide 0 at once, then advances every 2 seconds and wraps, e.g. index 2
    /// becomes (2+1)%3 = 0.
    /// </summary>
    private void StartTypeASlideshow()
    {
        StopTypeASlideshow();
        _typeAIndex = 0;
        TypeABitmap = LoadTypeABitmap(0);
        _typeATimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _typeATimer.Tick += (_, _) =>
        {
            _typeAIndex = (_typeAIndex + 1) % TypeAImageUris.Length;
            TypeABitmap = LoadTypeABitmap(_typeAIndex);
        };
        _typeATimer.Start();
    }

    private void StopTypeASlideshow()
    {
        _typeATimer?.Stop();
        _typeATimer = null;
    }

    private static readonly Uri[] TypeAImageUris =
    {
        new Uri("avares://priraRix/img/printer-large.png"),
        new Uri("avares://priraRix/img/printer-large-2.png"),
        new Uri("avares://priraRix/img/printer-large-3.png"),
    };

    /// <summary>
    /// Static cache shared by all instances; a slot stays null after a failed load, so the next
    /// request tries again.
    /// </summary>
    private static readonly Avalonia.Media.Imaging.Bitmap?[] _typeABitmaps = new Avalonia.Media.Imaging.Bitmap?[TypeAImageUris.Length];

    /// <summary>
    /// Returns the cached bitmap when present; any load exception is swallowed, so the result, and
    /// TypeABitmap, can be null.
    /// </summary>
    private static Avalonia.Media.Imaging.Bitmap? LoadTypeABitmap(int index)
    {
        if (_typeABitmaps[index] is not null) return _typeABitmaps[index];
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(TypeAImageUris[index], null);
            _typeABitmaps[index] = new Avalonia.Media.Imaging.Bitmap(stream);
        }
        catch { }
        return _typeABitmaps[index];
    }

    private static bool IsValidIpv4(string s)
    {
        var parts = s.Split('.');
        if (parts.Length != 4) return false;
        foreach (var p in parts)
        {
            if (p.Length < 1 || p.Length > 3) return false;
            foreach (var c in p)
            {
                if (c < '0' || c > '9') return false;
            }

            if (int.Parse(p) > 255) return false;
        }

        return true;
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        var ip = (IpText ?? "").Trim();
        if (!IsValidIpv4(ip))
        {
            ErrorMessage = "올바른 IPv4 주소를 입력해 주세요 (예: 192.168.1.42).";
            return;
        }

        ErrorMessage = null;
        CheckingIp = ip;
        ViewState = IpInputView.Checking;
        ResolvedSysName = null;

        string? sysName = null;
        try
        {
            // Any SNMP failure, timeout or cancellation is swallowed, leaving sysName null so the
            // TCP fallback runs; the 7 second token caps the whole get on top of the 2.5 second
            // per-try timeout and one retry.
            using var snmp = new SnmpClient(ip, port: 161, version: SnmpVersion.V2c, community: "public",
                timeout: TimeSpan.FromSeconds(2.5), retries: 1);
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(7));
            var vb = await snmp.GetAsync(SnmpDiscovery.HrDeviceDescrOid, cts.Token);
            // Strips surrounding whitespace and trailing NUL characters from the returned string.
            sysName = vb?.Value?.AsString()?.Trim().TrimEnd('\0');
        }
        catch
        {
        }

        if (!string.IsNullOrWhiteSpace(sysName))
        {
            ResolvedSysName = sysName;

            var resolved = await ModelNameResolver.ResolveAsync(_oidMapClient, sysName);

            // Blocks only a model that resolved and is flagged unsupported; an unresolved model is
            // still confirmed with a null map. The message uses DisplayName, falling back to
            // ModelName when it is blank.
            if (resolved is not null && !resolved.IsConnectSupported)
            {
                var displayName = string.IsNullOrWhiteSpace(resolved.DisplayName)
                    ? resolved.ModelName
                    : resolved.DisplayName;
                ErrorMessage = $"{displayName} 은(는) priraRix 설치 지원 대상 기종이 아닙니다.";
                ViewState = IpInputView.Input;
                return;
            }

            if (!_onConfirm(ip, sysName, resolved, true, null))
            {
                ErrorMessage = GetRejectMessage?.Invoke() ?? "이미 추가된 IP 입니다.";
                ViewState = IpInputView.Input;
                return;
            }

            StopTypeASlideshow();
            Owner?.CloseModal();
            return;
        }

        // Any open port among 9100, 631 and 80 counts as a live device, added with type code "A"
        // and no sysName.
        if (await TryTcpProbeAsync(ip, new[] { 9100, 631, 80 }))
        {
            if (!_onConfirm(ip, null, null, true, "A"))
            {
                ErrorMessage = GetRejectMessage?.Invoke() ?? "이미 추가된 IP 입니다.";
                ViewState = IpInputView.Input;
                return;
            }

            StopTypeASlideshow();
            Owner?.CloseModal();
            return;
        }

        if (IsScanOnly)
        {
            ErrorMessage = "스캔 전용 설치에서는 응답하지 않는 장치를 추가할 수 없습니다.";
            ViewState = IpInputView.Input;
            return;
        }

        ViewState = IpInputView.OfflineConfirm;
    }

    /// <summary>
    /// Starts a connect to every port at once, all sharing one 1.5 second token, and takes results
    /// in completion order. The first true cancels the rest and returns true; if every probe fails,
    /// false. For example, 9100 refused returns false and is dropped, then 80 connecting returns
    /// true and cancels 631. Each probe catches all exceptions, so reading winner.Result does not
    /// throw.
    /// </summary>
    private static async Task<bool> TryTcpProbeAsync(string ip, int[] ports)
    {
        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
        var pending = new List<Task<bool>>();
        foreach (var port in ports)
            pending.Add(ProbeAsync(port));

        while (pending.Count > 0)
        {
            var winner = await Task.WhenAny(pending).ConfigureAwait(false);
            pending.Remove(winner);
            if (winner.Result)
            {
                cts.Cancel();
                return true;
            }
        }

        return false;

        async Task<bool> ProbeAsync(int port)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(ip, port, cts.Token).ConfigureAwait(false);
                return client.Connected;
            }
            catch
            {
                return false;
            }
        }
    }

    [RelayCommand]
    private void AddOffline()
    {
        // Keeps an earlier model selection when coming back here; the search resets only when
        // nothing is selected.
        if (SelectedModel is null) ResetModelSelect();
        ViewState = IpInputView.OfflineTypeSelect;
    }

    [RelayCommand]
    private void ConfirmOfflineType(string type)
    {
        if (!_onConfirm(CheckingIp, null, null, false, type))
        {
            ErrorMessage = GetRejectMessage?.Invoke() ?? "이미 추가된 IP 입니다.";
            ViewState = IpInputView.Input;
            return;
        }

        StopTypeASlideshow();
        Owner?.CloseModal();
    }

    /// <summary>
    /// Adds the address with no model, using the generic type code.
    /// </summary>
    [RelayCommand]
    private void AddGenericOffline()
    {
        if (!_onConfirm(CheckingIp, null, null, false, DeviceRow.GenericTypeCode))
        {
            ErrorMessage = GetRejectMessage?.Invoke() ?? "이미 추가된 IP 입니다.";
            ViewState = IpInputView.Input;
            return;
        }

        StopTypeASlideshow();
        Owner?.CloseModal();
    }

    [RelayCommand]
    private void BackToOfflineConfirm() => ViewState = IpInputView.OfflineConfirm;

    [RelayCommand]
    private void RetryInput() => ViewState = IpInputView.Input;

    [RelayCommand]
    private void Cancel()
    {
        StopTypeASlideshow();
        Owner?.CloseModal();
    }

    [RelayCommand]
    private void GotoTypeSelect()
    {
        ResetModelSelect();
        ViewState = IpInputView.TypeSelect;
    }

    [RelayCommand]
    private void BackToInput() => ViewState = IpInputView.Input;

    /// <summary>
    /// Returns to whichever view opened the guide, which can be Input rather than TypeSelect.
    /// </summary>
    [RelayCommand]
    private void BackToTypeSelect() => ViewState = _guideReturnState;

    public string GuideNextActionLabel => _guideIsModelNameTopic ? "모델명 입력하러 가기" : "IP 입력하러 가기";

    /// <summary>
    /// From the model-name guide opened on Input, moves on to a freshly reset TypeSelect; opened
    /// elsewhere, returns there. The IP guide always leads back to Input.
    /// </summary>
    [RelayCommand]
    private void GuideNextAction()
    {
        if (_guideIsModelNameTopic)
        {
            if (_guideReturnState == IpInputView.Input)
                GotoTypeSelect();
            else
                ViewState = _guideReturnState;
            return;
        }

        BackToInput();
    }

    /// <summary>
    /// Each call searches at most 20 models; NoModelMatch is set only when non-blank text returns
    /// nothing, so an empty query never shows the hint. ConfigureAwait(true) resumes on the
    /// captured context before setting it.
    /// </summary>
    public Func<string, CancellationToken, Task<IEnumerable<object>>> ModelPopulator => async (text, ct) =>
    {
        var results = await _modelApi.SearchAsync(text ?? "", limit: 20, ct: ct).ConfigureAwait(true);
        NoModelMatch = !string.IsNullOrWhiteSpace(text) && results.Count == 0;
        return results;
    };

    private void ResetModelSelect()
    {
        ModelQuery = "";
        SelectedModel = null;
        NoModelMatch = false;
    }

    private bool HasSelectedModel => SelectedModel is not null;

    public string ModelSelectActionLabel => ViewState == IpInputView.OfflineTypeSelect ? "추가" : "IP 확인 방법 보기";

    /// <summary>
    /// HasSelectedModel is a plain property, so the command's CanExecute must be re-queried
    /// whenever the selection changes.
    /// </summary>
    partial void OnSelectedModelChanged(ModelSearchItem? value) => ProceedModelSelectCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// In the offline type-select view this adds the device with the chosen model; otherwise it
    /// opens the IP-finding guide for that model, returning to TypeSelect.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelectedModel))]
    private async Task ProceedModelSelect()
    {
        var selected = SelectedModel!;

        if (ViewState == IpInputView.OfflineTypeSelect)
        {
            await ConfirmOfflineWithModel(selected);
            return;
        }

        _guideReturnState = IpInputView.TypeSelect;
        _guideIsModelNameTopic = false;
        GuideTitle = $"{selected.DisplayName} — IP 주소 확인 방법";
        await LoadGuideAsync("find-printer-ip", null, selected.ModelName);
    }

    private async Task ConfirmOfflineWithModel(ModelSearchItem model)
    {
        PriraRix.Snmp.Models.OidMap? oidMap = null;
        // Resolution uses ModelName, or DisplayName when it is null; a failure is swallowed and
        // the device is confirmed with a null map, the model label and its type code.
        try { oidMap = await ModelNameResolver.ResolveAsync(_oidMapClient, model.ModelName ?? model.DisplayName); }
        catch { }
        if (!_onConfirm(CheckingIp, model.Label, oidMap, false, model.TypeCode))
        {
            ErrorMessage = GetRejectMessage?.Invoke() ?? "이미 추가된 IP 입니다.";
            ViewState = IpInputView.Input;
            return;
        }

        StopTypeASlideshow();
        Owner?.CloseModal();
    }

    [RelayCommand]
    private async Task ShowFindModelNameGuide()
    {
        // Records the current view so Back and the next action return to it.
        _guideReturnState = ViewState;
        _guideIsModelNameTopic = true;
        GuideTitle = "사용중인 제품의 모델명을 확인해 주세요.";
        await LoadGuideAsync("find-model-name");
    }

    /// <summary>
    /// One-based form of CarouselIndex for display.
    /// </summary>
    public int CarouselDisplayIndex => CarouselIndex + 1;

    partial void OnCarouselIndexChanged(int value)
    {
        OnPropertyChanged(nameof(CarouselDisplayIndex));
        OnPropertyChanged(nameof(CanCarouselPrev));
        OnPropertyChanged(nameof(CanCarouselNext));
        UpdateActiveDot();
    }

    /// <summary>
    /// Rebuilds one dot per step, marking the dot at CarouselIndex active.
    /// </summary>
    partial void OnCarouselTotalChanged(int value)
    {
        Dots.Clear();
        for (var i = 0; i < value; i++)
            Dots.Add(new CarouselDotItem { IsActive = i == CarouselIndex });
        OnPropertyChanged(nameof(CanCarouselNext));
        OnPropertyChanged(nameof(ProgressMaximum));
    }

    private void UpdateActiveDot()
    {
        for (var i = 0; i < Dots.Count; i++)
            Dots[i].IsActive = i == CarouselIndex;
    }

    [RelayCommand]
    private void OpenImageZoom()
    {
        if (CurrentBitmap is not null)
            Owner?.ShowZoomedImage(CurrentBitmap);
    }

    public bool CanCarouselPrev => CarouselIndex > 0;

    /// <summary>
    /// False with no steps, and on the last step.
    /// </summary>
    public bool CanCarouselNext => CarouselTotal > 0 && CarouselIndex < CarouselTotal - 1;

    /// <summary>
    /// Never below 1, so a progress bar has a positive maximum even with no steps.
    /// </summary>
    public double ProgressMaximum => Math.Max(1, CarouselTotal);

    /// <summary>
    /// Switches to the guide view first so the loading state is visible, then clears the previous
    /// guide. Index is reset to 0 before the total, so the rebuilt dots mark the first one active.
    /// An empty or missing step list shows a not-registered message, and an exception shows its
    /// message; loading is cleared either way.
    /// </summary>
    private async Task LoadGuideAsync(string topic, string? manufacturer = null, string? modelName = null)
    {
        ViewState = IpInputView.Guide;

        IsGuideLoading = true;
        GuideError = null;
        _steps.Clear();
        CarouselIndex = 0;
        CarouselTotal = 0;
        CurrentStep = null;
        CurrentMediaUrl = null;

        try
        {
            var guide = await _guideService.ResolveAsync(topic, manufacturer, modelName);
            if (guide?.Steps is null || guide.Steps.Count == 0)
            {
                GuideError = "가이드가 아직 등록되어 있지 않습니다.";
                return;
            }

            _steps = guide.Steps;
            // Set before UpdateCurrent so the dots exist when step 0 is shown.
            CarouselTotal = _steps.Count;
            UpdateCurrent();
        }
        catch (Exception ex)
        {
            GuideError = "가이드를 불러오지 못했습니다: " + ex.Message;
        }
        finally
        {
            IsGuideLoading = false;
        }
    }

    [RelayCommand]
    private void CarouselPrev()
    {
        if (CarouselIndex > 0)
        {
            CarouselIndex--;
            UpdateCurrent();
        }
    }

    [RelayCommand]
    private void CarouselNext()
    {
        if (CarouselIndex < CarouselTotal - 1)
        {
            CarouselIndex++;
            UpdateCurrent();
        }
    }

    /// <summary>
    /// Does nothing without steps; otherwise clears any zoomed image, selects the step at
    /// CarouselIndex, builds its absolute media URL and clears the old bitmap before loading the
    /// new one.
    /// </summary>
    private void UpdateCurrent()
    {
        if (_steps.Count == 0) return;

        Owner?.ShowZoomedImage(null);

        CurrentStep = _steps[CarouselIndex];
        CurrentMediaUrl = string.IsNullOrWhiteSpace(CurrentStep.MediaUrl)
            ? null
            : _guideService.AbsoluteUrl(CurrentStep.MediaUrl);
        CurrentBitmap = null;

        // Not awaited, so navigation returns at once while the image loads.
        LoadCurrentImageAsync(CurrentMediaUrl);
    }

    /// <summary>
    /// After the download, recomputes the URL of whichever step is now current; if it differs, the
    /// bitmap is dropped. For example, leaving step 1 for step 2 during step 1's download discards
    /// step 1's image. A kept bitmap is assigned on the UI thread.
    /// </summary>
    private async Task LoadCurrentImageAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;

        var bmp = await _guideService.GetBitmapAsync(url);
        var here = string.IsNullOrWhiteSpace(CurrentStep?.MediaUrl) ? null : _guideService.AbsoluteUrl(CurrentStep.MediaUrl);
        if (here != url) return; // user already clicked away to a different step

        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => CurrentBitmap = bmp);
    }
}
