using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PriraRix.Client.DesktopApp.ViewModels.Pages;

namespace PriraRix.Client.DesktopApp.ViewModels;

// 메인 윈도우 VM. 전체 상태머신 + 페이지 네비게이션
public partial class MainWindowViewModel : ViewModelBase
{
    private readonly IServiceProvider _services;
    private Dictionary<int, IPageViewModel> _pages = null!;

    public MainWindowViewModel(IServiceProvider services)
    {
        _services = services;
        // StepIndicator는 각 항목이 라이트/다크 테마 브러시로 직접 렌더링합니다.
        Steps = new ObservableCollection<StepIndicatorItem>(BuildSteps());
        // 테마 변경 시 전 항목의 색 조회를 다시 수행합니다.
        if (Avalonia.Application.Current is { } app)
            app.ActualThemeVariantChanged += (_, _) =>
            {
                foreach (var s in Steps) s.RaiseDerived();
            };
        // 페이지들이 Owner로 이 VM을 참조할 수 있도록 먼저 생성
        _pages = BuildPages();
        _ = NavigateAsync(1);
    }

    public string AppVersionText => $"v{PriraRix.Common.Update.UpdateChecker.CurrentVersion()}";

    // 선택된 장치 목록.
    public ObservableCollection<DeviceRow> SelectedDevices { get; } = new();

    // 네트워크 스캔으로 발견된 장치 목록.
    public ObservableCollection<DeviceRow> DiscoveredDevices { get; } = new();

    // 5단계(설치)에서 남은 실패 건수 — 완료 페이지 문구에 쓴다.
    public int InstallFailureCount { get; set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoNext), nameof(CanGoPrev), nameof(StepLabel))]
    private int _currentStep = 1;   // 1-based

    [ObservableProperty] private ViewModelBase? _currentPage;
    [ObservableProperty] private InstallType _installType;
    [ObservableProperty]
    private ViewModelBase? _modalContent;

    // 이미지 확대 보기. null이면 닫힘.
    [ObservableProperty]
    private Avalonia.Media.Imaging.Bitmap? _zoomedImage;

    public bool IsModalOpen => ModalContent is not null;

    partial void OnModalContentChanged(ViewModelBase? value) => OnPropertyChanged(nameof(IsModalOpen));

    // 환영 페이지의 사용권 계약 보기 등, 다른 페이지에서 모달을 여는 데 사용
    public void ShowModal(ViewModelBase vm) => ModalContent = vm;
    public void CloseModal() => ModalContent = null;

    // 가이드 캐러셀 이미지를 모달에서 확대해 보여줍니다.
    public void ShowZoomedImage(Avalonia.Media.Imaging.Bitmap bitmap) => ZoomedImage = bitmap;
    [RelayCommand]
    private void CloseImageZoom() => ZoomedImage = null;

    public ObservableCollection<StepIndicatorItem> Steps { get; }

    private const int TotalSteps = 6;

    // header에서 바인딩할 문자열
    public string StepLabel => $"Step {CurrentStep} / {TotalSteps}";

    public bool CanGoNext => CurrentStep < TotalSteps && _pages.TryGetValue(CurrentStep, out var p) && p.CanGoNext;
    public bool CanGoPrev => CurrentStep > 1 && CurrentStep < TotalSteps;   // 완료(6)에서 뒤로 못 감

    [RelayCommand]
    private async Task NextAsync()
    {
        if (!CanGoNext) return;
        if (_pages.TryGetValue(CurrentStep, out var page) && !await page.ConfirmLeaveAsync())
            return;  // 사용자가 이동 확인을 거부
        await NavigateAsync(CurrentStep + 1);
    }

    [RelayCommand]
    private async Task PrevAsync()
    {
        if (!CanGoPrev) return;
        await NavigateAsync(CurrentStep - 1);
    }

    [RelayCommand]
    private async Task ResetAsync()
    {
        // 현재 페이지 정리
        if (CurrentPage is IPageViewModel current)
        {
            await current.OnLeaveAsync();
            CurrentPage = null; // NavigateAsync 가 같은 페이지를 한 번 더 정리하지 않도록
        }

        // 모든 페이지 state 리셋: 새로 생성하여 초기 상태로
        _pages = BuildPages();

        // 입력 상태(설치 유형/선택 장치) 초기화 — 재실행은 처음부터 다시
        InstallType = InstallType.Both;
        SelectedDevices.Clear();
        DiscoveredDevices.Clear();

        await NavigateAsync(1);
    }

    [RelayCommand]
    private void Close()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown(0);
    }

    [RelayCommand]
    private void Minimize()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
            window.WindowState = Avalonia.Controls.WindowState.Minimized;
    }

    // 페이지가 CanGoNext 변화를 알릴 때 (예: 스캔 결과가 오면 호출)
    public void RaiseCanGoNextChanged() => OnPropertyChanged(nameof(CanGoNext));

    private async Task NavigateAsync(int step)
    {
        // 이전 페이지 정리
        if (CurrentPage is IPageViewModel prev)
            await prev.OnLeaveAsync();

        CurrentStep = step;
        RefreshSteps();

        if (!_pages.TryGetValue(step, out var page)) { CurrentPage = null; return; }

        // CanGoNext 반응 연동
        if (page is INotifyPropertyChanged npc)
        {
            npc.PropertyChanged -= OnPagePropChanged;
            npc.PropertyChanged += OnPagePropChanged;
        }

        CurrentPage = (ViewModelBase)page;
        await page.OnEnterAsync();
        RaiseCanGoNextChanged();
    }

    private void OnPagePropChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IPageViewModel.CanGoNext))
            RaiseCanGoNextChanged();
    }

    private void RefreshSteps()
    {
        for (int i = 0; i < Steps.Count; i++)
        {
            int number = i + 1;
            var s = Steps[i];
            s.IsActive = number == CurrentStep;
            s.IsDone   = number < CurrentStep;
        }
    }

    // 페이지 인스턴스의 참조를 보유하기 위한 딕셔너리
    private Dictionary<int, IPageViewModel> BuildPages()
    {
        // 각 페이지를 DI에서 Resolve해서 Owner 주입 (state 초기화를 위해 ResetAsync에서 재생성)
        return new Dictionary<int, IPageViewModel>
        {
            [1] = WireUp(_services.GetRequiredService<WelcomePageViewModel>()),
            [2] = WireUp(_services.GetRequiredService<InstallTypePageViewModel>()),
            [3] = WireUp(_services.GetRequiredService<DiscoverPageViewModel>()),
            [4] = WireUp(_services.GetRequiredService<ConfigurePageViewModel>()),
            [5] = WireUp(_services.GetRequiredService<InstallPageViewModel>()),
            [6] = WireUp(_services.GetRequiredService<CompletePageViewModel>()),
        };
    }

    private TPage WireUp<TPage>(TPage page) where TPage : IPageViewModel
    {
        if (page is PageViewModelBase pb)
            pb.Owner = this;
        return page;
    }

    private static IEnumerable<StepIndicatorItem> BuildSteps() =>
    [
        new(1, "환영합니다"),
        new(2, "설치 유형 선택하기"),
        new(3, "장치 탐색하기"),
        new(4, "설치 구성 요소 선택하기"),
        new(5, "설치 진행하기"),
        new(6, "설치 완료", isLast: true),
    ];
}
