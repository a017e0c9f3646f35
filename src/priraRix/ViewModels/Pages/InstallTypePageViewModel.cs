/*
 * Backs the second wizard step, where one of three install types is picked. The choice is stored
 * on Owner and read back through the three flags, while every title and description colour
 * resolves a fixed theme brush. RaiseAll re-announces all nine properties on entry and after each
 * choice so bindings refresh.
 */
namespace PriraRix.Client.DesktopApp.ViewModels.Pages;

public class InstallTypePageViewModel : PageViewModelBase
{
    public override int StepNumber => 2;

    public bool IsBoth   => Owner?.InstallType == InstallType.Both;
    public bool IsDriver => Owner?.InstallType == InstallType.Driver;
    public bool IsScan   => Owner?.InstallType == InstallType.Scan;

    public Avalonia.Media.IBrush BothTitleColor   => Brush("BrushGray10");
    public Avalonia.Media.IBrush DriverTitleColor => Brush("BrushGray10");
    public Avalonia.Media.IBrush ScanTitleColor   => Brush("BrushGray10");
    public Avalonia.Media.IBrush BothDescColor    => Brush("BrushGray8");
    public Avalonia.Media.IBrush DriverDescColor  => Brush("BrushGray8");
    public Avalonia.Media.IBrush ScanDescColor    => Brush("BrushGray8");

    /// <summary>
    /// Looks the key up for the active theme variant and falls back to transparent when there is no
    /// application, the key is missing, or the resource is not a brush.
    /// </summary>
    private static Avalonia.Media.IBrush Brush(string key)
    {
        if (Avalonia.Application.Current is { } app &&
            app.TryGetResource(key, app.ActualThemeVariant, out var r) &&
            r is Avalonia.Media.IBrush b) return b;
        return Avalonia.Media.Brushes.Transparent;
    }

    public override Task OnEnterAsync()
    {
        // Refreshes on each entry so the flags match Owner's current install type.
        RaiseAll();
        return base.OnEnterAsync();
    }

    public void Choose(InstallType type)
    {
        // Owner must be set here; a null Owner throws.
        Owner!.InstallType = type;
        RaiseAll();
    }

    private void RaiseAll()
    {
        OnPropertyChanged(nameof(IsBoth));
        OnPropertyChanged(nameof(IsDriver));
        OnPropertyChanged(nameof(IsScan));
        // The brushes are re-raised too, so they are looked up again against the current theme.
        OnPropertyChanged(nameof(BothTitleColor));
        OnPropertyChanged(nameof(DriverTitleColor));
        OnPropertyChanged(nameof(ScanTitleColor));
        OnPropertyChanged(nameof(BothDescColor));
        OnPropertyChanged(nameof(DriverDescColor));
        OnPropertyChanged(nameof(ScanDescColor));
    }
}
