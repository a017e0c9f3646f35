using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace PriraRix.Client.DesktopApp.Views.Controls;

/// <summary>
/// 검색/확인 중 표시용 점 세 개 로딩 표시기.
/// 점이 차례로 커졌다 작아지며(브랜드 색) 화면에 붙어 있는 동안만 움직인다.
/// </summary>
public class DotsLoadingIndicator : Control
{
    private const int Dots = 3;
    private const double DotSize = 12;
    private const double Gap = 10;

    private readonly DispatcherTimer _timer;
    private DateTime _start;

    public DotsLoadingIndicator()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _timer.Tick += (_, _) => InvalidateVisual();
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        _start = DateTime.UtcNow;
        _timer.Start();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _timer.Stop();
    }

    protected override Size MeasureOverride(Size availableSize) =>
        new(Dots * DotSize + (Dots - 1) * Gap, DotSize);

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var brush = this.TryFindResource("BrushBrand2", ActualThemeVariant, out var r) && r is IBrush b
            ? b
            : Brushes.DodgerBlue;

        // 한 주기 1.2초, 점마다 1/3 주기씩 늦게.
        var t = (DateTime.UtcNow - _start).TotalSeconds / 1.2;
        for (var i = 0; i < Dots; i++)
        {
            var phase = (t - i / (double)Dots) * Math.PI * 2;
            var scale = 0.55 + 0.45 * (0.5 + 0.5 * Math.Sin(phase));
            var radius = DotSize / 2 * scale;
            var center = new Point(i * (DotSize + Gap) + DotSize / 2, DotSize / 2);
            using (context.PushOpacity(0.4 + 0.6 * scale))
                context.DrawEllipse(brush, null, center, radius, radius);
        }
    }
}
