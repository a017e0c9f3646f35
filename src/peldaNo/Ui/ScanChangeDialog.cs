/*
 * Shows a fixed-width Avalonia window that asks how to handle a device's scan destination after
 * this PC's IP changed, and hands the answer back through an awaitable task. The constructor lays
 * out a title, a message with the device label and new IP, a hint box and a three-button footer.
 * Each button, and the window's Closing event, calls Answer, which settles Result once and closes
 * the window. Callers show the window and await Result, and shared static brushes and helpers give
 * it a consistent style.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using System.Threading.Tasks;
using Path = Avalonia.Controls.Shapes.Path;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// Notification-style dialog that appears when the agent detects a change in
/// the agent PC's IP address while scan destinations still hold the old
/// address. The user decides how to reconcile: update the device to the new
/// address, defer, or stop managing.
/// </summary>
public sealed class ScanChangeDialog : Window
{
    /// <summary>
    /// Result stays pending until Answer runs, so a window that is never closed never settles the
    /// task the caller awaits.
    /// </summary>
    private readonly TaskCompletionSource<ScanChangeChoice> _tcs = new();
    /// <summary>
    /// Answer calls Close(), which raises Closing, which calls Answer(Later) again; this flag makes
    /// that nested call return early so a first choice such as Change stays the result.
    /// </summary>
    private bool _answered;

    private static readonly IBrush Gray2Bg     = B("#F5F5F5");
    private static readonly IBrush Gray4Line   = B("#E0E0E0");
    private static readonly IBrush Gray7Txt    = B("#757575");
    private static readonly IBrush Gray9Txt    = B("#424242");
    private static readonly IBrush CylarelBlue  = B("#2870FF");
    private static readonly IBrush BlackTxt    = B("#000000");
    /// <summary>
    /// Runs once per brush field during type initialisation, so a malformed hex string would fail
    /// when the type is first used.
    /// </summary>
    private static SolidColorBrush B(string hex) => new(Color.Parse(hex));

    /// <summary>The user's chosen disposition, settled when the window closes.</summary>
    public Task<ScanChangeChoice> Result => _tcs.Task;

    public ScanChangeDialog(string deviceLabel, string newIp)
    {
        Title = "스캔 주소 변경";
        Width = 396;
        // Only the width is fixed at 396; the height follows the content, so a longer device label
        // that wraps to more lines makes the window taller.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        CanMinimize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        ShowInTaskbar = true;
        Background = Brushes.White;
        Icon = AppIcons.Window();

        // ---------- footer ----------
        //   [Stop]               [나중에]  [변경]
        // The stop action sits at the left edge, and the two routine
        // actions sit together at the right.
        var changeBtn = Btn("변경",   primary: true);
        // Each button passes its own choice into Answer, and whichever Answer call comes first
        // decides Result.
        changeBtn.Click += (_, _) => Answer(ScanChangeChoice.Change);

        var laterBtn = Btn("나중에", primary: false);
        laterBtn.Click += (_, _) => Answer(ScanChangeChoice.Later);

        var stopBtn = Btn("사용 안 함", primary: false);
        stopBtn.Click += (_, _) => Answer(ScanChangeChoice.StopManaging);

        var rightGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { laterBtn, changeBtn }
        };
        // With LastChildFill false (see the footer below), rightGroup keeps its natural width at
        // the right edge instead of stretching over the free space.
        DockPanel.SetDock(rightGroup, Dock.Right);

        // The stop button docks left, leaving empty space between it and the right-hand pair.
        DockPanel.SetDock(stopBtn, Dock.Left);

        var footer = new DockPanel
        {
            LastChildFill = false,
            Children = { stopBtn, rightGroup }
        };

        // ---------- body ----------
        var body = new StackPanel
        {
            Margin = new Thickness(24, 26, 24, 20),
            Spacing = 16,
            Children =
            {
                // Title row
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 15,
                    Children =
                    {
                        new TextBlock { Text = "스캔 주소 변경", FontSize = 20, FontWeight = FontWeight.Medium, Foreground = BlackTxt, VerticalAlignment = VerticalAlignment.Center }
                    }
                },
                new TextBlock
                {
                    Text = $"노트북 IP가 바뀌었습니다. " +
                           $"{deviceLabel}의 스캔 전송 주소를 이 PC의 새로운 IP({newIp})로 변경할까요?",
                    FontSize = 14, FontWeight = FontWeight.Light,
                    Foreground = Gray9Txt,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 20
                },
                // Hint box: info icon followed by a one-line explanation
                // on a gray panel.
                NoteBox("더 이상 이 PC로 스캔받지 않는다면 '사용 안 함'을 선택하세요."),
                footer
            }
        };

        // The footer is the last child of the body, so the buttons sit below the hint box and
        // share the body's 24-unit side margins.
        Content = body;

        // Closing the window from the titlebar completes the task with Later —
        // the user saw the dialog and explicitly closed it, which we treat as "defer".
        Closing += (_, _) => Answer(ScanChangeChoice.Later);
    }

    /// <summary>
    /// Settles Result with the first choice only and then closes the window. The flag is set before
    /// Close() so the nested Closing callback is a no-op.
    /// </summary>
    private void Answer(ScanChangeChoice choice)
    {
        if (_answered) return;
        _answered = true;
        // TrySetResult does not throw if the task is already complete, unlike SetResult.
        _tcs.TrySetResult(choice);
        // Just close; awaiters resume once the task settles.
        try { Close(); } catch { /* already closed */ }
    }

    // --- helpers ---

    private static Border NoteBox(string text) => new()
    {
        Background = Gray2Bg,
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(12, 12),
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Children =
            {
                new Canvas
                {
                    // The ellipse is 11.5 units wide at an offset of 0.25, so it spans 0.25 to
                    // 11.75 and stays centred in this 12-unit canvas.
                    Width = 12, Height = 12,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 8, 0),
                    Children =
                    {
                        new Ellipse { Width = 11.5, Height = 11.5, Stroke = Gray7Txt, StrokeThickness = 0.5, [Canvas.LeftProperty] = 0.25, [Canvas.TopProperty] = 0.25 },
                        new Path { Fill = Gray7Txt, Data = Geometry.Parse("M5.54293 2.74219H6.40743L6.34373 7.38319H5.59753L5.54293 2.74219ZM5.51562 8.80279C5.51562 8.66326 5.55809 8.55102 5.64303 8.46609C5.72796 8.37509 5.84626 8.32959 5.99792 8.32959C6.14959 8.32959 6.26789 8.37509 6.35283 8.46609C6.44383 8.55102 6.48933 8.66326 6.48933 8.80279C6.48933 8.93626 6.44383 9.04546 6.35283 9.13039C6.26789 9.21532 6.14959 9.25779 5.99792 9.25779C5.84626 9.25779 5.72796 9.21532 5.64303 9.13039C5.55809 9.04546 5.51562 8.93626 5.51562 8.80279Z") }
                    }
                },
                new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeight.Light, Foreground = Gray7Txt, TextWrapping = TextWrapping.Wrap, [Grid.ColumnProperty] = 1 }
            }
        }
    };

    /// <summary>
    /// Falls back to a 24×24 blue rounded square when LoadBitmap returns null, so the caller always
    /// gets a control of the same size.
    /// </summary>
    private static Control IconImage()
    {
        var bmp = LoadBitmap();
        if (bmp is null)
            return new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(6), Background = CylarelBlue };
        return new Image { Width = 24, Height = 24, Source = bmp };
    }

    private static Bitmap? LoadBitmap()
    {
        // Any failure while opening or decoding the resource is reported as null, which sends
        // IconImage down its placeholder path.
        try
        {
            // The manifest resource name must match exactly. An unknown name yields a null stream
            // rather than an exception.
            using var s = typeof(ScanChangeDialog).Assembly.GetManifestResourceStream("tray-icon.png");
            return s is null ? null : new Bitmap(s);
        }
        catch { return null; }
    }

    private static Button Btn(string text, bool primary)
    {
        // Content is always a TextBlock created here, which is what the casts below depend on when
        // they set the text colour.
        var b = new Button
        {
            Content = new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeight.Medium },
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16, 7),
            BorderThickness = new Thickness(1),
            MinWidth = 80,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Primary and secondary styling are applied through the App helpers, and then the label
        // colour is set directly: white on the primary button, gray on the others.
        if (primary)
        {
            App.ConfigurePrimaryAction(b);
            ((TextBlock)b.Content!).Foreground = Brushes.White;
        }
        else
        {
            App.ConfigureSecondaryAction(b);
            ((TextBlock)b.Content!).Foreground = Gray7Txt;
        }
        return b;
    }
}
