using CommunityToolkit.Mvvm.ComponentModel;

namespace PriraRix.Client.DesktopApp.ViewModels;

// 캐러셀(스테이지 이미지 순환) 점 표시기용 항목입니다.
public partial class CarouselDotItem : ObservableObject
{
    /// <summary>
    /// Set through the generated IsActive property; writing the field skips PropertyChanged.
    /// </summary>
    [ObservableProperty] private bool _isActive;
}
