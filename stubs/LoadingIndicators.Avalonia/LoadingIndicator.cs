// Stand-in for the LoadingIndicators.Avalonia package (not served by the registry).
// Only the members priraRix and peldaNo use: LoadingIndicator { Mode, SpeedRatio, IsActive },
// LoadingIndicatorMode.Wave, and the LoadingIndicators.axaml resource dictionary.
// The wave is drawn in code: five bars whose heights follow a travelling sine wave.
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;

namespace LoadingIndicators.Avalonia;

public enum LoadingIndicatorMode
{
    Wave,
}

public class LoadingIndicator : TemplatedControl
{
    private const int Bars = 5;
    private const double DefaultSize = 40;

    public static readonly StyledProperty<LoadingIndicatorMode> ModeProperty =
        AvaloniaProperty.Register<LoadingIndicator, LoadingIndicatorMode>(nameof(Mode));

    public static readonly StyledProperty<double> SpeedRatioProperty =
        AvaloniaProperty.Register<LoadingIndicator, double>(nameof(SpeedRatio), 1.0);

    public static readonly StyledProperty<bool> IsActiveProperty =
        AvaloniaProperty.Register<LoadingIndicator, bool>(nameof(IsActive), true);

    private readonly DispatcherTimer _timer;
    private DateTime _last;
    private double _phase;

    static LoadingIndicator()
    {
        AffectsRender<LoadingIndicator>(ModeProperty, ForegroundProperty);
    }

    public LoadingIndicator()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) => Advance();
    }

    public LoadingIndicatorMode Mode
    {
        get => GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public double SpeedRatio
    {
        get => GetValue(SpeedRatioProperty);
        set => SetValue(SpeedRatioProperty, value);
    }

    public bool IsActive
    {
        get => GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        UpdateTimer();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _timer.Stop();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == IsActiveProperty || change.Property == IsVisibleProperty)
            UpdateTimer();
    }

    private void UpdateTimer()
    {
        if (IsActive && IsVisible && VisualRoot is not null)
        {
            _last = DateTime.UtcNow;
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
        InvalidateVisual();
    }

    private void Advance()
    {
        var now = DateTime.UtcNow;
        // 한 바퀴(2π)에 1초 × SpeedRatio.
        _phase += (now - _last).TotalSeconds * SpeedRatio * Math.PI * 2;
        _last = now;
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize) =>
        new(Math.Min(DefaultSize, availableSize.Width), Math.Min(DefaultSize, availableSize.Height));

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (!IsActive) return;

        var w = Bounds.Width;
        var h = Bounds.Height;
        if (w <= 0 || h <= 0) return;

        var brush = Foreground ?? Brushes.Black;
        var slot = w / Bars;
        var barWidth = slot * 0.6;
        for (var i = 0; i < Bars; i++)
        {
            // 각 막대는 앞 막대보다 조금 늦게 움직인다 (물결).
            var t = (Math.Sin(_phase - i * 0.7) + 1) / 2;
            var barHeight = h * (0.3 + 0.7 * t);
            var x = i * slot + (slot - barWidth) / 2;
            var y = (h - barHeight) / 2;
            context.DrawRectangle(brush, null, new Rect(x, y, barWidth, barHeight), barWidth / 2, barWidth / 2);
        }
    }
}
