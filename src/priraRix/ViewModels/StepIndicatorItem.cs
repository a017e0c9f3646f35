/*
 * Represents one step in the sidebar list. Number, Title and IsLast are fixed at construction,
 * while IsActive and IsDone are set from outside and drive the derived TitleColor and
 * TitleFontWeight. Changing either flag re-notifies both derived properties, and so does calling
 * RaiseDerived after a theme switch, so bindings re-read the brush for the current theme variant.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PriraRix.Client.DesktopApp.ViewModels;

// 왼쪽 사이드바 단계 표시 항목
public partial class StepIndicatorItem : ViewModelBase
{
    public StepIndicatorItem(int number, string title, bool isLast = false)
    {
        Number = number;
        Title = title;
        IsLast = isLast;
    }

    public int    Number { get; }
    public string Title  { get; }
    public bool   IsLast { get; }

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isDone;

    /// <summary>
    /// Active wins over done, so a step flagged as both gets the brand brush.
    /// </summary>
    public IBrush TitleColor      => IsActive ? Brush("BrushBrand2") : IsDone ? Brush("BrushGray5") : Brush("BrushBlack2");
    public string TitleFontWeight => IsActive ? "Medium" : "Light";

    // 현재 테마의 브러시 리소스를 조회합니다. 없으면 투명 브러시를 반환합니다.
    private static IBrush Brush(string key)
    {
        if (Avalonia.Application.Current is { } app
            && app.TryGetResource(key, app.ActualThemeVariant, out var v)
            && v is IBrush b)
            return b;
        return Brushes.Transparent;
    }

    // 상태나 테마가 바뀌면 파생 속성의 변경을 알립니다.
    public void RaiseDerived()
    {
        OnPropertyChanged(nameof(TitleColor));
        OnPropertyChanged(nameof(TitleFontWeight));
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1822")]
    partial void OnIsActiveChanged(bool value) => RaiseDerived();

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1822")]
    partial void OnIsDoneChanged(bool value) => RaiseDerived();
}
