/*
 * Resolves a device guide from GuideService as soon as the dialog is built, then shows it as a
 * carousel with one step and its image at a time. LoadGuideAsync resets the state, fetches the
 * guide by manufacturer and model name, and sets the step total, which rebuilds the dot
 * indicators. After that, every index change refreshes the dots and navigation flags, and
 * UpdateCurrent selects the step and starts loading its image without awaiting it. A finished
 * image load is applied only if it still belongs to the step being shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriraRix.Client.DesktopApp.Services;

namespace PriraRix.Client.DesktopApp.ViewModels;

public partial class IdentifyDeviceDialogViewModel : ViewModelBase
{
    private readonly GuideService _guideService;

    public IdentifyDeviceDialogViewModel(string model, string ip, string manufacturer, string modelName, GuideService guideService)
    {
        Model = model;
        Ip = ip;
        Manufacturer = manufacturer;
        DeviceModelName = modelName;
        _guideService = guideService;
        // With no model string, the title falls back to a fixed instruction text.
        GuideTitle = string.IsNullOrWhiteSpace(model) ? "조작부에서 IP/모델 확인" : model;
        // This call is not awaited. Errors thrown while resolving the guide are caught inside the
        // method and shown through GuideError.
        _ = LoadGuideAsync();
    }

    public MainWindowViewModel Owner { get; set; }
    public override bool AllowScrimDismiss => true;

    public string Model { get; }
    public string Ip { get; }
    public string Manufacturer { get; }
    public string DeviceModelName { get; }
    public string GuideTitle { get; }
    public ObservableCollection<CarouselDotItem> Dots { get; } = new();

    private List<GuideStepDto> _steps = new();

    [ObservableProperty] private bool _isGuideLoading;
    [ObservableProperty] private string _guideError;
    [ObservableProperty] private int _carouselIndex;
    [ObservableProperty] private int _carouselTotal;
    [ObservableProperty] private GuideStepDto _currentStep;
    [ObservableProperty] private string _currentMediaUrl;
    [ObservableProperty] private Bitmap _currentBitmap;

    public int CarouselDisplayIndex => CarouselIndex + 1;
    public bool CanCarouselPrev => CarouselIndex > 0;
    /// <summary>
    /// For example, a total of 3 at index 2 gives false, and a total of 0 also gives false.
    /// </summary>
    public bool CanCarouselNext => CarouselTotal > 0 && CarouselIndex < CarouselTotal - 1;
    /// <summary>
    /// The value is clamped to at least 1, so a progress display has a positive maximum even before
    /// any steps load.
    /// </summary>
    public double ProgressMaximum => Math.Max(1, CarouselTotal);

    partial void OnCarouselIndexChanged(int value)
    {
        OnPropertyChanged(nameof(CarouselDisplayIndex));
        OnPropertyChanged(nameof(CanCarouselPrev));
        OnPropertyChanged(nameof(CanCarouselNext));
        UpdateActiveDot();
    }

    /// <summary>
    /// The dots are rebuilt from scratch, and the current index is marked active. Because the index
    /// is reset to 0 before the total is set, the first dot starts active.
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

    private async Task LoadGuideAsync()
    {
        IsGuideLoading = true;
        GuideError = null;
        _steps = new();
        CarouselIndex = 0;
        CarouselTotal = 0;
        CurrentStep = null;
        CurrentMediaUrl = null;

        try
        {
            var guide = await _guideService.ResolveAsync("find-printer-ip", Manufacturer, DeviceModelName);
            // A null guide, a null step list and an empty step list are all reported the same way.
            if (guide?.Steps == null || guide.Steps.Count == 0)
            {
                GuideError = "가이드가 아직 등록되어 있지 않습니다.";
                return;
            }

            _steps = guide.Steps;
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
        // Navigation stops at the last step and does not wrap around.
        if (CarouselIndex < CarouselTotal - 1)
        {
            CarouselIndex++;
            UpdateCurrent();
        }
    }

    [RelayCommand]
    private void Close()
    {
        Owner?.CloseModal();
    }

    [RelayCommand]
    private void OpenImageZoom()
    {
        // This does nothing until the current step's image has finished loading.
        if (CurrentBitmap != null)
            Owner?.ShowZoomedImage(CurrentBitmap);
    }

    private void UpdateCurrent()
    {
        if (_steps.Count == 0) return;
        // Closes any zoomed image left over from the previous step.
        Owner?.ShowZoomedImage(null);
        CurrentStep = _steps[CarouselIndex];
        CurrentMediaUrl = !string.IsNullOrWhiteSpace(CurrentStep.MediaUrl)
            ? _guideService.AbsoluteUrl(CurrentStep.MediaUrl)
            : null;
        // Cleared so the previous step's image does not stay visible while the new one loads.
        CurrentBitmap = null;

        _ = LoadCurrentImageAsync(CurrentMediaUrl);
    }

    private async Task LoadCurrentImageAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        var bmp = await _guideService.GetBitmapAsync(url);
        // The URL is recomputed from the step shown now. If the user moved from step 1 to step 2
        // during the await, the URLs differ and step 1's bitmap is dropped.
        var current = !string.IsNullOrWhiteSpace(CurrentStep?.MediaUrl) ? _guideService.AbsoluteUrl(CurrentStep.MediaUrl) : null;
        if (current != url) return;

        // The assignment is moved onto the UI thread because the await may resume on another
        // thread.
        await Dispatcher.UIThread.InvokeAsync(() => CurrentBitmap = bmp);
    }
}
