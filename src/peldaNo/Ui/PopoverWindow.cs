/*
 * Builds a frameless, topmost popover in code: a logo and service-status header, an update card
 * shown only while an update exists, the scan save-location section, two diagnostic cards, an
 * update-check row and an install button. All of these sit in a seven-row grid that Shell wraps in
 * a rounded card. Toggle refreshes state, shows the window and places it. On macOS it goes under
 * the menu-bar icon and is re-placed every 16 ms; elsewhere it goes bottom-right of the primary
 * work area. AgentRuntimeStatus events are posted to the UI thread to rebuild the update card or
 * the scan mark. While _suppressHide is set, deactivation, the follow timer and Windows resizes
 * neither hide nor move the popover.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LoadingIndicators.Avalonia;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using PriraRix.Client.Agent.Devices;
using PriraRix.Common.Agent;
using PriraRix.Common.Devices;
using PriraRix.Common.Ui;
using Path = Avalonia.Controls.Shapes.Path;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// Compact status/actions popover. Frameless, small, opens beneath the
/// menu-bar icon on Mac and bottom-right above the tray on Windows.
/// </summary>
public sealed class PopoverWindow : Window
{
    // Blue/white palette.
    static readonly IBrush Brand = B("#0B5FD9");        // BrushPrimary
    /// <summary>
    /// These brushes are built once through B when the type initializes, and every control that
    /// references them shares them.
    /// </summary>
    static readonly IBrush Panel = B("#F5F7FA");        // BrushPanelBg
    static readonly IBrush Border = B("#E3E7ED");       // card stroke
    static readonly IBrush TextClr = B("#1B2330");      // BrushText
    static readonly IBrush Muted = B("#5A6473");        // BrushTextMuted
    static readonly IBrush Subtle = B("#8893A3");       // BrushTextSubtle
    static readonly IBrush Online = B("#16A34A");       // BrushSuccess
    // Popover chrome.
    static readonly IBrush Gray1 = B("#FAFAFA");
    static readonly IBrush Gray2Fill = B("#F5F5F5");
    static readonly IBrush Gray4Line = B("#E0E0E0");
    static readonly IBrush Gray7Txt = B("#757575");
    static readonly IBrush Gray9Txt = B("#424242");
    static readonly IBrush Gray10Fill = B("#212121");
    static readonly IBrush CylarelBlue = B("#2870FF");
    static readonly IBrush BlackTxt = B("#000000");
    static readonly IBrush AmberWarn = B("#D97706");
    static readonly IBrush BadClr = B("#C90000");      // 중지됨
    static readonly IBrush WhiteClr = B("#FFFFFF");
    /// <summary>
    /// Color.Parse turns the hex text into a color, and a string it can't parse throws, which for
    /// the static fields would surface as a type-initialization failure. Each call allocates a new
    /// brush, so callers such as AttentionMark and the change button get their own instance on
    /// every build.
    /// </summary>
    static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// Row 1 of the layout grid. RefreshUpdateCard swaps its Child on every call and toggles
    /// IsVisible and Margin. Being readonly and assigned first in the constructor, it is never null
    /// when that method runs.
    /// </summary>
    readonly Decorator _updateHost;
    /// <summary>
    /// The rounded card built by Shell. ApplyWindowHeight keeps its Height in step with the window
    /// so the update card has room.
    /// </summary>
    Border? _card;
    /// <summary>
    /// ApplyWindowHeight gives this section a 38-unit top margin, but only while the update card is
    /// hidden.
    /// </summary>
    Control? _scanLocationSection;
    /// <summary>
    /// Status text on the update-check row, written by CheckUpdateInlineAsync,
    /// SyncUpdateCheckStatus and RefreshUpdateCard. It is null until UpdateRow runs in the
    /// constructor.
    /// </summary>
    TextBlock? _updateCheckStatus;
    /// <summary>
    /// Created by Header and recoloured by RefreshServiceStatus each time the popover opens.
    /// </summary>
    Avalonia.Controls.Shapes.Ellipse? _serviceDot;
    TextBlock? _serviceStatusText;
    /// <summary>
    /// Non-null only on macOS, where Shell creates it. PlaceUnder moves it horizontally so it
    /// points at the icon.
    /// </summary>
    Avalonia.Controls.Shapes.Path? _caret;
    /// <summary>
    /// One instance per window type at a time: OpenDiagnostics and OpenScanConnections reuse these
    /// until the window's Closed event clears the field.
    /// </summary>
    DiagnosticsWindow? _diagWindow;
    ScanConnectionsWindow? _scanWindow;
    /// <summary>
    /// Wraps the attention mark on the scan-connection card. RefreshScanAttention toggles its
    /// visibility.
    /// </summary>
    Decorator? _scanAttentionHost;
    /// <summary>
    /// Set while another window is expected to take focus, namely the folder picker or the update
    /// installer. The Deactivated handler, OnFollowTick and OnWindowsSizeChanged all return early
    /// while it is true.
    /// </summary>
    bool _suppressHide;
    /// <summary>
    /// Created lazily by StartFollow and reused across Toggle cycles.
    /// </summary>
    Avalonia.Threading.DispatcherTimer? _follow;
    /// <summary>
    /// These three fields outlive any one update card. RefreshUpdateCard reads them when it
    /// rebuilds, so a card built mid-install still shows the progress pill with the latest message
    /// and spinner state.
    /// </summary>
    bool _updateInProgress;
    string _updateStatusText = "업데이트 준비중입니다.";
    bool _updateSpinnerVisible = true;
    /// <summary>
    /// Every RefreshUpdateCard call for a non-null update reassigns these to close over that
    /// build's controls, so RunUpdateAsync reaches the card most recently built. Both stay null
    /// until the first such build.
    /// </summary>
    Action<string, bool>? _updateProgressSink;
    Action? _updateFailSink;
    /// <summary>
    /// The path label in the scan-location body. OnChangeScanLocationAsync rewrites it with
    /// progress and failure text.
    /// </summary>
    TextBlock? _scanPathText;

    /// <summary>
    /// Builds the whole control tree once, and the order matters. UpdateRow and ScanLocationSection
    /// assign fields that RefreshUpdateCard and ApplyWindowHeight read, and Shell assigns _card, so
    /// the first RefreshUpdateCard call comes only after Content is set.
    /// </summary>
    public PopoverWindow()
    {
        // Hosts the in-popover update card. Hidden until RefreshUpdateCard
        // knows there is an update to show.
        _updateHost = new Decorator { IsVisible = false };

        // Frameless + transparent — the card draws its own chrome.
        WindowDecorations = WindowDecorations.None;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        Width = 380;
        // 459 matches the card's base height in Shell and ApplyWindowHeight. macOS adds 14 for the
        // strip above the card that holds the caret.
        Height = OperatingSystem.IsMacOS() ? 459 + 14 : 459;
        // Manual sizing leaves the height under ApplyWindowHeight's control instead of following
        // the content.
        SizeToContent = SizeToContent.Manual;
        Background = Brushes.Transparent;
        // A transparent window lets the card's rounded corners and the macOS caret show the
        // desktop behind them.
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];

        // Attention mark on the 스캔 연결 상태 확인 card. Hidden by default;
        // RefreshScanAttention shows it while AgentRuntimeStatus reports
        // scan connections that need attention.
        _scanAttentionHost = new Decorator
        {
            Child = AttentionMark(),
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 8, 0),
        };
        // The 44-unit top margin sets the gap between the scan-location section and the cards.
        var diagCards = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 44, 0, 0),
        };
        // Only this card gets a trailing control, the attention mark; the diagnostics card below
        // passes null.
        diagCards.Children.Add(DiagCard(
            ScanIcon(),
            "스캔 연결 상태 확인",
            _scanAttentionHost,
            OpenScanConnections));
        diagCards.Children.Add(DiagCard(WarnIcon(), "장애 진단", null, OpenDiagnostics));

        // Seven Auto rows, filled 0 to 6 below. A row whose child is hidden, such as the update
        // host, collapses to zero height.
        var stack = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
        };

        var header = Header();
        Grid.SetRow(header, 0);
        stack.Children.Add(header);

        // Row 1 stays empty and collapsed until RefreshUpdateCard finds an update.
        Grid.SetRow(_updateHost, 1);
        stack.Children.Add(_updateHost);

        // Kept in a field so ApplyWindowHeight can adjust its top margin.
        _scanLocationSection = ScanLocationSection();
        Grid.SetRow(_scanLocationSection, 2);
        stack.Children.Add(_scanLocationSection);

        Grid.SetRow(diagCards, 3);
        stack.Children.Add(diagCards);

        // Divider → 업데이트 확인 row → 프린터 및 스캔 설치, spaced 24 / 32 / 24.
        var divider = FullDivider();
        // Replaces FullDivider's default 12-unit top margin with 24.
        divider.Margin = new Thickness(0, 24, 0, 0);
        Grid.SetRow(divider, 4);
        stack.Children.Add(divider);

        var updateRowCtrl = UpdateRow();
        updateRowCtrl.Margin = new Thickness(0, 32, 0, 0);
        Grid.SetRow(updateRowCtrl, 5);
        stack.Children.Add(updateRowCtrl);

        var installBtn = InstallButton();
        installBtn.Margin = new Thickness(0, 24, 0, 0);
        Grid.SetRow(installBtn, 6);
        stack.Children.Add(installBtn);

        // Shell adds the card and, on macOS, the caret around the grid.
        Content = Shell(stack);

        // Dismiss when the user clicks away.
        Deactivated += (_, _) =>
        {
            // Ignored outright while a picker or installer is expected to take focus.
            if (_suppressHide)
            {
                return;
            }

            // The hide is posted rather than done inline, and the flag is read again inside the
            // callback. A handler that sets _suppressHide before the posted work runs therefore
            // still keeps the popover open.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!_suppressHide)
                {
                    Hide();
                }
            });
        };

        // Recompute reactively whenever the available update changes.
        AgentRuntimeStatus.UpdateStateChanged += () =>
        {
            // Each change rebuilds the whole update card on the UI thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshUpdateCard);
        };
        // Builds the initial card state and sets the window height. It runs after Shell, so _card
        // already exists.
        RefreshUpdateCard();

        // Scan-connection-state attention: may be raised off the UI thread,
        // so hop to the UI thread before touching a control.
        AgentRuntimeStatus.ScanStateChanged += () =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshScanAttention);
        };
        // Initial sync, so the mark matches the status before any event arrives.
        RefreshScanAttention();

        // Windows: keep the bottom-right popover's bottom edge above the
        // tray as its height settles.
        if (OperatingSystem.IsWindows())
        {
            // Subscribed only on Windows; the handler checks the platform again itself.
            SizeChanged += OnWindowsSizeChanged;
        }
    }

    /// <summary>
    /// Shows or hides the scan-connection attention mark to match the current
    /// <c>AgentRuntimeStatus.ScanNeedsAttention</c> count.
    /// </summary>
    void RefreshScanAttention()
    {
        // The field is assigned in the constructor before either caller runs; this check only
        // satisfies the nullable type.
        if (_scanAttentionHost is null)
        {
            return;
        }
        // Any positive count shows the mark; zero or a negative value hides it.
        _scanAttentionHost.IsVisible = AgentRuntimeStatus.ScanNeedsAttention > 0;
    }

    /// <summary>
    /// Re-anchors the popover's bottom edge above the tray whenever its height
    /// changes. Windows only, and a no-op while hidden or while
    /// <c>_suppressHide</c> is set.
    /// </summary>
    void OnWindowsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (!OperatingSystem.IsWindows() || !IsVisible || _suppressHide)
        {
            return;
        }
        // Only a height change moves the bottom edge.
        if (!e.HeightChanged)
        {
            return;
        }

        // Posted at Loaded priority so placement runs after layout, when the Bounds.Height that
        // PlaceBottomRight reads reflects the new height.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            PlaceBottomRight,
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    // ------------------------------------------------------------------ build

    // Caps an expanded body so a long list scrolls internally instead of
    // running off the bottom of the screen.
    double ExpandBodyMaxHeight()
    {
        // WorkingArea is in device pixels; dividing by Scaling gives logical
        // units, of which 40% is taken, clamped to 120..320.
        var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
        // With no screen at all the cap is 240. Example: a 1040-pixel working area at scaling 2 is
        // 520 logical units, and 40% of that is 208. At scaling 1 the same area gives 416, which
        // is clamped down to 320.
        return screen is null
            ? 240
            : Math.Clamp(screen.WorkingArea.Height / screen.Scaling * 0.4, 120, 320);
    }

    // -------------------------------------------------------------- figma icons

    static Rectangle R(double x, double y, double w, double h, IBrush? fill = null,
        IBrush? stroke = null, double strokeThickness = 1, double radius = 0)
    {
        // Helper for icon drawings: a w-by-h rectangle at (x, y) inside a Canvas, with equal
        // corner radii on both axes.
        var r = new Rectangle { Width = w, Height = h, RadiusX = radius, RadiusY = radius };
        if (fill is not null) r.Fill = fill;
        // Thickness is applied only together with a stroke, so a fill-only rectangle keeps the
        // default.
        if (stroke is not null) { r.Stroke = stroke; r.StrokeThickness = strokeThickness; }
        // These Canvas attached properties position the rectangle, and they take effect only
        // inside a Canvas parent.
        Canvas.SetLeft(r, x);
        Canvas.SetTop(r, y);
        return r;
    }

    /// <summary>
    /// A Line carries absolute start and end points, so unlike R it needs no Canvas offsets.
    /// </summary>
    static Line Ln(double x1, double y1, double x2, double y2, IBrush stroke, double thickness)
        => new()
        {
            StartPoint = new Point(x1, y1),
            EndPoint = new Point(x2, y2),
            Stroke = stroke,
            StrokeThickness = thickness,
        };

    static Path Pth(string data, IBrush? fill = null, IBrush? stroke = null, double strokeThickness = 1)
    {
        // Geometry.Parse reads SVG-style path markup; malformed data throws while the icon is
        // being built.
        var p = new Path { Data = Geometry.Parse(data) };
        if (fill is not null) p.Fill = fill;
        if (stroke is not null) { p.Stroke = stroke; p.StrokeThickness = strokeThickness; }
        return p;
    }

    // 스캔 연결 상태 확인 icon.
    static Control ScanIcon()
        => new Viewbox
        {
            Width = 32,
            Height = 32,
            Child = new Canvas
            {
                Width = 32,
                Height = 32,
                Children =
                {
                    R(9.5, 7.93896, 13, 16.1193, stroke: BlackTxt),
                    Ln(11, 10.7373, 21, 10.7373, BlackTxt, 1),
                    Ln(11, 12.7373, 21, 12.7373, BlackTxt, 1),
                    Pth("M6.0005 8L6 5L9 5", stroke: BlackTxt),
                    Pth("M25.9995 24L26 27L23 27", stroke: BlackTxt),
                    Pth("M23 5.0005L26 5L26 8", stroke: BlackTxt),
                    Pth("M9 26.9995L6 27L6 24", stroke: BlackTxt),
                },
            },
        };

    // 장애 진단 icon.
    static Control WarnIcon()
        => new Viewbox
        {
            Width = 32,
            Height = 32,
            Child = new Canvas
            {
                Width = 32,
                Height = 32,
                Children =
                {
                    R(6.5, 6.5, 19, 19, stroke: BlackTxt, radius: 1.5),
                    R(15.1504, 18.6497, 1.7, 1.7, BlackTxt),
                    R(15.1504, 11.6497, 1.7, 6, BlackTxt),
                },
            },
        };

    // 스캔 저장 위치 — open folder: a 19 x 15 drawing placed at 6.5,8.5
    // inside a 32px Viewbox.
    static Control FolderIcon()
    {
        // The folder is drawn in its own 19-by-15 coordinate space and then offset as a whole, so
        // its path data needs no translation.
        var folder = new Canvas
        {
            Width = 19,
            Height = 15,
            Children =
            {
                Pth("M7.52051 0.146484L10.04 2.66699H18.333V7.5H17.333V3.66699H5.83301V2.66699H8.62598L6.95996 1H1V14H9.5V15H0V0H7.37402L7.52051 0.146484Z", BlackTxt),
                Pth("M11.75 10.5H18.4167", stroke: BlackTxt),
                Pth("M11.75 12.5H18.4167", stroke: BlackTxt),
                Pth("M11.75 14.5H15.4167", stroke: BlackTxt),
            },
        };
        Canvas.SetLeft(folder, 6.5);
        Canvas.SetTop(folder, 8.5);

        // Viewbox and inner canvas are both 32 wide, so the drawing appears at its native size.
        return new Viewbox
        {
            Width = 32,
            Height = 32,
            Child = new Canvas { Width = 32, Height = 32, Children = { folder } },
        };
    }

    /// <summary>
    /// Two 16-unit path shapes. ChevronIcon picks one at build time, and ExpandRow swaps Data
    /// between them on every toggle.
    /// </summary>
    const string ChevronDownData = "M15.7402 4.5752L8.89355 11.4209L8.89648 11.4238L8.00293 12.3174L8 12.3145L7.99902 12.3164L7.10547 11.4229L7.10645 11.4209L0.261719 4.57715L1.15527 3.68359L8 10.5273L14.8467 3.68164L15.7402 4.5752Z";
    const string ChevronUpData = "M0.259766 11.4248L7.10645 4.5791L7.10352 4.57617L7.99707 3.68262L8 3.68555L8.00098 3.68359L8.89453 4.57715L8.89356 4.5791L15.7383 11.4229L14.8447 12.3164L8 5.47266L1.15332 12.3184L0.259766 11.4248Z";

    /// <summary>
    /// Stretch.Uniform scales the path geometry into the 16-by-16 box while keeping its
    /// proportions.
    /// </summary>
    static Path ChevronIcon(bool expanded = false)
        => new()
        {
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            Fill = BlackTxt,
            Data = Geometry.Parse(expanded ? ChevronUpData : ChevronDownData),
        };

    /// <summary>
    /// Both strokes use a 1.2 thickness inside a 16-unit Viewbox holding a 16-unit canvas, so
    /// nothing is rescaled.
    /// </summary>
    static Control RefreshIcon() => new Viewbox
    {
        Width = 16,
        Height = 16,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new Canvas
        {
            Width = 16,
            Height = 16,
            Children =
            {
                Pth("M14.63 8.99992C14.1474 12.2075 11.3798 14.6666 8.03776 14.6666C4.35586 14.6666 1.37109 11.6818 1.37109 7.99992C1.37109 4.31802 4.35586 1.33325 8.03776 1.33325C10.7715 1.33325 13.121 2.97871 14.1497 5.33325",
                    stroke: BlackTxt, strokeThickness: 1.2),
                Pth("M11.2012 5.66626H14.5934V2.39966", stroke: BlackTxt, strokeThickness: 1.2),
            },
        },
    };

    /// <summary>
    /// SectionHeaderBig and SectionHeaderSmall differ only in colour and in a 24 versus 12 top
    /// margin.
    /// </summary>
    static Control SectionHeaderBig(string text)
        => new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            Foreground = BlackTxt,
            Margin = new Thickness(0, 24, 0, 0),
        };

    static Control SectionHeaderSmall(string text)
        => new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            Foreground = Gray7Txt,
            Margin = new Thickness(0, 12, 0, 0),
        };

    /// <summary>
    /// A half-unit-high filled Border that draws as a hairline. Callers may replace its default
    /// 12-unit top margin, as the constructor does.
    /// </summary>
    static Control FullDivider()
        => new Border
        {
            Height = 0.5,
            Background = Gray4Line,
            Margin = new Thickness(0, 12, 0, 0),
        };

    // Compact status pill — small radius, dark background.
    static Control Badge(out TextBlock textRef, string text)
    {
        // The out parameter hands the caller the inner TextBlock, so it can change the badge text
        // later without searching the tree.
        textRef = new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeight.Medium,
            Foreground = Brushes.White,
        };
        // A 4.5-by-2.5 padding around the 10-point text sets the pill's size.
        return new Border
        {
            Background = Gray10Fill,
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(4.5, 2.5),
            Child = textRef,
        };
    }

    /// <summary>
    /// The running flag picks colour and label together, so dot and status text always agree; there
    /// is no third state.
    /// </summary>
    static Control StatusRow(string name, bool running)
    {
        // Dot + name on the left, status on the right.
        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 12,
            Height = 12,
            Fill = running ? CylarelBlue : BadClr,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var nameText = new TextBlock
        {
            Text = name,
            FontSize = 14,
            FontWeight = FontWeight.Light,
            Foreground = Gray9Txt,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var status = new TextBlock
        {
            Text = running ? "동작 중" : "중지됨",
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            Foreground = running ? CylarelBlue : BadClr,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var left = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        left.Children.Add(dot);
        left.Children.Add(nameText);

        // With Auto, star and Auto columns, the empty star column absorbs the spare width and
        // pushes the status to the right edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 12, 0, 0),
        };
        Grid.SetColumn(left, 0);
        Grid.SetColumn(status, 2);
        grid.Children.Add(left);
        grid.Children.Add(status);
        return grid;
    }

    // Clicking the header row toggles the body below it.
    Control ExpandRow(Control icon, string title, Control body)
    {
        // The body's own margin is overwritten here, so any top margin a caller sets on it is
        // lost.
        body.Margin = new Thickness(0, 8, 0, 0);
        Control expandable = body;
        // On Windows the body goes into a vertical ScrollViewer with horizontal scrolling
        // disabled, so content is measured to the popover width. On macOS the body is added as is,
        // with no height cap.
        if (OperatingSystem.IsWindows())
        {
            // Cap the expanded area so it scrolls past ExpandBodyMaxHeight.
            var scroll = new ScrollViewer
            {
                Content = body,
                MaxHeight = ExpandBodyMaxHeight(),
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            };
            // ExpandBodyMaxHeight is read once here, so a later change of screen does not update
            // the cap.
            expandable = scroll;
        }

        // Visibility is toggled on the wrapper rather than the body, so on Windows the scroll
        // viewer collapses along with its content.
        expandable.IsVisible = false;

        var chevron = ChevronIcon();
        chevron.VerticalAlignment = VerticalAlignment.Center;
        chevron.HorizontalAlignment = HorizontalAlignment.Right;

        var header = new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            Foreground = BlackTxt,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 12, 0, 0),
        };
        Grid.SetColumn(icon, 0);
        Grid.SetColumn(header, 1);
        Grid.SetColumn(chevron, 2);
        headerGrid.Children.Add(icon);
        headerGrid.Children.Add(header);
        headerGrid.Children.Add(chevron);

        // A transparent background, unlike a null one, makes the whole row hit-testable, so
        // presses in the gaps between icon, title and chevron still toggle.
        var border = new Border
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = headerGrid,
        };
        // Any pointer press, with any button, flips visibility, and the chevron geometry is
        // re-parsed each time from the matching constant.
        border.PointerPressed += (_, _) =>
        {
            expandable.IsVisible = !expandable.IsVisible;
            chevron.Data = Geometry.Parse(expandable.IsVisible ? ChevronUpData : ChevronDownData);
        };

        // Header above and collapsible part below, stacked so that expanding pushes the following
        // rows down.
        var outer = new StackPanel();
        outer.Children.Add(border);
        outer.Children.Add(expandable);
        return outer;
    }

    // Diagnostic card: rounded gray fill (32px icon, 16px title), optional
    // trailing control at the right edge.
    Control DiagCard(Control icon, string title, Control? trailing, Action onClick)
    {
        // The title sits in the star column, so it takes whatever space is left between the icon
        // and the trailing control.
        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            Foreground = BlackTxt,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetColumn(icon, 0);
        Grid.SetColumn(titleText, 1);
        grid.Children.Add(icon);
        grid.Children.Add(titleText);

        if (trailing is not null)
        {
            // The trailing control's alignment and margin are overwritten here; for the attention
            // host this restates the values set in the constructor.
            trailing.VerticalAlignment = VerticalAlignment.Center;
            trailing.HorizontalAlignment = HorizontalAlignment.Right;
            trailing.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(trailing, 2);
            grid.Children.Add(trailing);
        }

        // A fixed 40-unit height with 4 units of padding leaves 32 units for the 32-unit icon.
        var card = new Border
        {
            Height = 40,
            Padding = new Thickness(4, 4),
            Background = Gray2Fill,
            CornerRadius = new CornerRadius(4),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = grid,
        };
        // The action runs as soon as the pointer goes down on the card, not on release.
        card.PointerPressed += (_, _) => onClick();
        return card;
    }

    static Control AttentionMark()
    {
        var orange = B("#DF6400");
        // Two orange rectangles in a 24-unit Viewbox; the DiagCard that hosts it aligns it to the
        // right.
        return new Viewbox
        {
            Width = 24,
            Height = 24,
            Child = new Canvas
            {
                Width = 24,
                Height = 24,
                Children =
                {
                    R(10.7734, 5.68994, 2.46586, 8.70303, orange),
                    R(10.7734, 15.8433, 2.46586, 2.46586, orange),
                },
            },
        };
    }

    // 업데이트 확인 row: label on the left, status text + refresh icon on the right.
    Control UpdateRow()
    {
        // The initial text is the no-update wording. SyncUpdateCheckStatus replaces it once
        // RefreshUpdateCard runs in the constructor.
        _updateCheckStatus = new TextBlock
        {
            Text = "최신버전입니다",
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            Foreground = CylarelBlue,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };

        var labelText = new TextBlock
        {
            Text = "업데이트 확인",
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            Foreground = BlackTxt,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var rightPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        rightPanel.Children.Add(_updateCheckStatus);
        rightPanel.Children.Add(RefreshIcon());

        // The label stays in column 0 by default, and the star column gives it all the space left
        // of the auto-sized status panel.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        Grid.SetColumn(rightPanel, 1);
        grid.Children.Add(labelText);
        grid.Children.Add(rightPanel);

        // A transparent background again, so the whole row is clickable and not just its text.
        var border = new Border
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = grid,
        };
        // An async lambda on an event is fire-and-forget. CheckUpdateInlineAsync catches its own
        // exceptions, so none reach the dispatcher from here.
        border.PointerPressed += async (_, _) => await CheckUpdateInlineAsync();
        return border;
    }

    async Task CheckUpdateInlineAsync()
    {
        // There is nothing to report into before UpdateRow has run.
        if (_updateCheckStatus is null) return;

        // Grey in-progress text is shown while the request is outstanding; on success
        // RefreshUpdateCard replaces it.
        _updateCheckStatus.Foreground = Gray7Txt;
        _updateCheckStatus.Text = "업데이트 확인 중…";

        try
        {
            // The result is stored before the card is rebuilt. RefreshUpdateCard treats null as no
            // update: it hides the card and restores the blue status text.
            AgentRuntimeStatus.AvailableUpdate = await PriraRix.Common.Update.UpdateChecker.CheckAsync();
            RefreshUpdateCard();
        }
        catch
        {
            // On any exception AvailableUpdate keeps its previous value because the assignment
            // never ran. Only the row text shows the failure, and it stays until the next rebuild
            // calls SyncUpdateCheckStatus.
            _updateCheckStatus.Foreground = Gray7Txt;
            _updateCheckStatus.Text = "확인 실패 — 다시 시도";
        }
    }

    void SyncUpdateCheckStatus()
    {
        if (_updateCheckStatus is null) return;

        // Reset whenever the card rebuilds — the inline result is a one-shot,
        // not persistent UI state.
        _updateCheckStatus.Foreground = CylarelBlue;
        // Example: a null AvailableUpdate gives the no-update text, and any non-null result gives
        // the new-version text, both in blue.
        _updateCheckStatus.Text = AgentRuntimeStatus.AvailableUpdate is null ? "최신버전입니다" : "새 버전이 있습니다";
    }

    // --------------------------------------------------------------- wiring

    void OpenDiagnostics()
    {
        // The Closed handler clears the field, so the next call builds a fresh window instead of
        // reusing a closed one. While the window is open, repeated calls only bring it forward.
        if (_diagWindow is null)
        {
            _diagWindow = new DiagnosticsWindow();
            _diagWindow.Closed += (_, _) => _diagWindow = null;
        }

        _diagWindow.Show();
        // Activate brings the window forward with focus, which also deactivates the popover and so
        // lets its Deactivated handler hide it.
        _diagWindow.Activate();
    }

    void OpenScanConnections()
    {
        // Same single-instance pattern as OpenDiagnostics, for the scan-connection window.
        if (_scanWindow is null)
        {
            _scanWindow = new ScanConnectionsWindow();
            _scanWindow.Closed += (_, _) => _scanWindow = null;
        }

        _scanWindow.Show();
        _scanWindow.Activate();
    }

    // --------------------------------------------------------- show / hide

    public void Toggle()
    {
        // Hiding from here also stops the follow timer. A hide from the Deactivated handler does
        // not, so OnFollowTick stops it on its next tick instead.
        if (IsVisible)
        {
            Hide();
            StopFollow();
        }
        else
        {
            // All three refreshes run before Show, so the first frame already shows the current
            // update, service and scan state.
            RefreshUpdateCard();
            RefreshServiceStatus();
            RefreshScanAttention();
            Show();
            // Activation gives the popover focus, which is what lets the Deactivated handler hide
            // it when the user clicks elsewhere.
            Activate();

            if (OperatingSystem.IsMacOS())
            {
                // Placed immediately, because the macOS calculation uses only Width and not the
                // laid-out height.
                PositionUnderIcon();
                StartFollow(); // keep re-anchored if the icon moves
            }
            else
            {
                // Place once layout has settled so the real height is known.
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    PlaceBottomRight,
                    Avalonia.Threading.DispatcherPriority.Loaded);
            }
        }
    }

    void StartFollow()
    {
        // The timer is created once and kept; later calls only reattach its Tick handler and
        // restart it.
        _follow ??= new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16), // ~60 fps while open
        };
        // Remove before adding so repeated Toggle() cycles don't stack handlers.
        _follow.Tick -= OnFollowTick;
        _follow.Tick += OnFollowTick;
        _follow.Start();
    }

    /// <summary>
    /// The null-conditional makes this a no-op if the timer was never created.
    /// </summary>
    void StopFollow() => _follow?.Stop();

    void OnFollowTick(object? sender, EventArgs e)
    {
        // Stops itself once the popover has been hidden by any path, including the Deactivated
        // handler.
        if (!IsVisible) { StopFollow(); return; }
        // No repositioning while a picker or installer is in front.
        if (_suppressHide) return;

        // Only re-place under the icon when it can be resolved; otherwise the
        // popover stays where it last was.
        if (MacStatusItem.TryGetIconScreenRect(out var r) && r.Width > 0)
        {
            PlaceUnder(r);
        }
    }

    // Mac: drop the popover directly beneath the clicked status icon.
    void PositionUnderIcon()
    {
        // A zero-width rect is treated like a failed lookup and sends the window to the top-right
        // fallback.
        if (MacStatusItem.TryGetIconScreenRect(out var r) && r.Width > 0)
        {
            PlaceUnder(r);
        }
        else
        {
            PlaceFallbackTopRight();
        }
    }

    // The icon rect is in logical points; it is converted to screen pixels
    // with the primary screen's scale, and every position calculation below
    // is done in pixels. Only the caret's Margin is converted back to logical
    // units.
    void PlaceUnder(MacStatusItem.CGRect r)
    {
        // Worked example: primary scaling 2, primary Bounds.Bottom 1800 px, icon rect X 1000,
        // Width 20, Y 875, Height 22 points. Then iconCenterX = round(1010 × 2) = 2020 and
        // flippedY = round(1800 − 886 × 2) = 28, a row near the top of the primary screen.
        var screens = Screens;
        var primary = screens.Primary ?? screens.All.FirstOrDefault();
        // With no screen at all the window keeps its current position.
        if (primary is null) return;

        var scale = primary.Scaling;
        var iconCenterX = (int)Math.Round((r.X + r.Width / 2) * scale);
        // The icon's Y is measured up from the bottom of the primary screen, so it is subtracted
        // from Bounds.Bottom to get a top-down pixel row. flippedY is used only to pick the
        // screen, never for the window's vertical position.
        var flippedY = (int)Math.Round(primary.Bounds.Bottom - (r.Y + r.Height / 2) * scale);
        var iconPoint = new PixelPoint(iconCenterX, flippedY);

        // Screen containing the icon, else one whose horizontal extent holds
        // it, else the primary.
        var screen = screens.All.FirstOrDefault(s => s.Bounds.Contains(iconPoint))
            ?? screens.All.FirstOrDefault(s => iconCenterX >= s.Bounds.X && iconCenterX < s.Bounds.Right)
            ?? primary;

        var work = screen.WorkingArea;
        var screenScale = screen.Scaling;
        // Window width in pixels at the chosen screen's scale: Width 380 at scaling 2 is 760, so x
        // starts at 2020 − 380 = 1640.
        var w = (int)(Width * screenScale);
        var x = iconCenterX - w / 2;
        // The window is clamped to stay 4 logical units inside the work area on both sides. With
        // work.X 0 and work.Right 2880 the range is 8 to 2112, so 1640 stays; an icon centred at
        // 2860 would give 2480, which is clamped to 2112.
        x = Math.Max(work.X + (int)(4 * screenScale), Math.Min(x, work.Right - w - (int)(4 * screenScale)));
        // The vertical position ignores the icon: the window always hangs 2 logical units below
        // the top of the work area.
        Position = new PixelPoint(x, work.Y + (int)(2 * screenScale));

        if (_caret is not null)
        {
            // Caret's X within the card, in logical units, so it points at
            // the icon regardless of where the clamp moved the window itself.
            var caretX = (iconCenterX - x) / screenScale - 6;
            // Continuing the example, (2020 − 1640) / 2 − 6 = 184, a left edge that centres the
            // 12-unit caret on the icon. The clamp keeps the caret between 22 and Width − 34,
            // which is 346 for Width 380, so the 2860 case gives 368 and is pulled back to 346.
            caretX = Math.Max(22, Math.Min(caretX, Width - 34));
            _caret.Margin = new Thickness(caretX, 9, 0, 0);
            _caret.IsVisible = true;
        }
    }

    // Windows: bottom-right above the tray.
    void PlaceBottomRight()
    {
        // Always uses the primary screen, or the first one listed, wherever the tray actually is.
        var screens = Screens;
        var screen = screens.Primary ?? screens.All.FirstOrDefault();
        if (screen is null) return;

        var work = screen.WorkingArea; // device pixels, taskbar excluded
        var screenScale = screen.Scaling;
        var w = (int)(Width * screenScale);
        // Bounds.Height is the laid-out height in logical units. Before layout it is 0, which the
        // next check catches.
        var h = (int)(Bounds.Height * screenScale);
        // Fall back to a nominal height when Bounds isn't settled yet.
        if (h <= 0) h = (int)(560 * screenScale);

        // Example at scaling 1.25 with a work area ending at 1920 by 1040: a 380-by-459 window
        // gives w = 475 and h = 573, so x = 1920 − 475 − 10 = 1435 and y = 1040 − 573 − 10 = 457.
        var x = work.Right - w - (int)(8 * screenScale);
        var y = work.Bottom - h - (int)(8 * screenScale);
        // Never place the popover above the top of the work area.
        var minY = work.Y + (int)(4 * screenScale);
        // A window taller than the work area would get a y above it. Clamping keeps the top edge
        // visible and lets the bottom extend below the work area instead.
        if (y < minY)
        {
            y = minY;
        }

        Position = new PixelPoint(x, y);

        if (_caret is not null)
        {
            // Hides the caret if one exists, since this placement is not anchored to an icon.
            _caret.IsVisible = false;
        }
    }

    // Mac fallback if the icon rect can't be resolved.
    void PlaceFallbackTopRight()
    {
        var screens = Screens;
        var screen = screens.Primary ?? screens.All.FirstOrDefault();
        // With no screen at all the position is left unchanged.
        if (screen is null) return;

        var work = screen.WorkingArea;
        var screenScale = screen.Scaling;
        var w = (int)(Width * screenScale);
        // Uses the same 8-unit right inset as PlaceBottomRight and the same 2-unit top gap as
        // PlaceUnder, with no caret adjustment.
        Position = new PixelPoint(work.Right - w - (int)(8 * screenScale), work.Y + (int)(2 * screenScale));
    }

    Control Header()
    {
        // The dot's Fill is left unset here; RefreshServiceStatus at the end of this method
        // colours it.
        _serviceDot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 12,
            Height = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _serviceStatusText = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var statusRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        statusRow.Children.Add(_serviceDot);
        statusRow.Children.Add(_serviceStatusText);

        // The logo sits in star column 0 and the status in Auto column 1, so the status lands at
        // the right edge.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 24, 0, 0),
        };
        Grid.SetColumn(statusRow, 1);
        headerGrid.Children.Add(LogoMark());
        headerGrid.Children.Add(statusRow);
        // Called after both fields are assigned, so the header starts with the current state.
        RefreshServiceStatus();

        return headerGrid;
    }

    void RefreshServiceStatus()
    {
        // Running means both servers are up. Example: SftpRunning true with WebDavRunning false
        // shows the red stopped state; only both true shows blue.
        var running = AgentRuntimeStatus.SftpRunning && AgentRuntimeStatus.WebDavRunning;
        if (_serviceDot is not null)
        {
            _serviceDot.Fill = running ? CylarelBlue : BadClr;
        }

        if (_serviceStatusText is not null)
        {
            _serviceStatusText.Text = running ? "동작 중" : "중지됨";
            _serviceStatusText.Foreground = running ? CylarelBlue : BadClr;
        }
    }

    static Control LogoMark()
    {
        // 160 x 19 artwork, scaled down to an 18px-tall mark.
        var baseWidth = 160.0;
        // The Viewbox width below is 160 × 18 / 19 = 151.5789…, so scaling the artwork to 18 units
        // tall keeps its 160:19 proportions exactly.
        var baseHeight = 19.0;

        // All paths share the canvas's 160-by-19 coordinate space. Four use literal colours; the
        // rest use BlackTxt.
        var baseCanvas = new Canvas
        {
            Width = baseWidth,
            Height = baseHeight,
            Children =
            {
                // Text in black; the four accent colors stay as drawn.
                Pth("M20.0062 4.4834H14.8984V7.15166H17.0784V14.983H14.8984V17.6513H22.1376V14.983H20.0062V4.4834Z", fill: BlackTxt),
                Pth("M20.004 0.00976562H17.0762V3.03338H20.004V0.00976562Z", fill: BlackTxt),
                Pth("M6.44825 9.25501C4.42372 9.03439 3.27755 8.84985 3.27755 7.69263C3.27755 6.66445 4.33075 5.99704 5.95703 5.99704C7.58331 5.99704 8.69341 6.8046 8.85437 8.05062L8.86686 8.1311H11.8683L11.8599 8.03536C11.6796 5.30327 9.39693 3.60352 5.90569 3.60352C2.41445 3.60352 0.29695 5.34212 0.29695 7.93406C0.29695 10.9589 3.06108 11.5459 5.8932 11.8872L6.09857 11.9149C8.03151 12.1647 9.09165 12.3007 9.09165 13.6383C9.09165 14.6665 7.99821 15.3339 6.30393 15.3339C4.37931 15.3339 3.11797 14.4375 3.00974 12.9917L3.00141 12.907H0V13C0.108234 15.9333 2.51575 17.7524 6.28034 17.7524C9.70775 17.7524 12.1028 15.9611 12.1028 13.3969C12.1028 10.2152 9.31089 9.60468 6.44963 9.25501H6.44825Z", fill: BlackTxt),
                Pth("M66.8896 4.17188H59.6602V7.19549H66.8896V4.17188Z", fill: B("#00B7FF")),
                Pth("M59.6623 7.19482H56.6387V14.6238H59.6623V7.19482Z", fill: B("#00DC84")),
                Pth("M66.8896 14.6221H59.6602V17.6457H66.8896V14.6221Z", fill: B("#6F36FF")),
                Pth("M69.9162 7.19482H66.8926V14.6238H69.9162V7.19482Z", fill: B("#2870FF")),
                Pth("M31.9683 4.32251C30.3864 4.32251 29.1043 4.8581 28.151 5.91681V4.47375H25.2051V17.6486H28.2009V10.8371C28.2009 8.42966 29.3735 6.99632 31.3356 6.99632C33.6362 6.99632 34.1191 8.85148 34.1191 10.4083V17.6499H37.1427V10.1558C37.1427 5.08011 33.8985 4.3239 31.9655 4.3239H31.9697L31.9683 4.32251Z", fill: BlackTxt),
                Pth("M50.2041 5.94149C49.4853 5.14504 48.2503 4.31945 46.2355 4.31945C42.5778 4.31945 40.0273 7.09039 40.0273 11.0574C40.0273 15.0244 42.5126 17.7953 46.2106 17.7953C48.2004 17.7953 49.4673 16.8643 50.2277 15.9652V17.6441H53.1986V0H50.2027V5.94149H50.2041ZM50.2291 11.1101C50.2291 13.5744 48.7943 15.2298 46.6657 15.2298C44.5371 15.2298 43.0773 13.555 43.0773 11.0616C43.0773 8.56813 44.5204 6.91833 46.6657 6.91833C48.8109 6.91833 50.2291 8.60143 50.2291 11.1115V11.1101Z", fill: BlackTxt),
                Pth("M80.1687 4.32361C78.6076 4.32361 77.2963 4.8592 76.3513 5.87628V0H73.3555V17.6455H76.3513V10.809C76.3513 8.45574 77.5724 6.99187 79.5387 6.99187C81.9004 6.99187 82.3999 8.83454 82.3999 10.3789V17.6441H85.4236V10.1499C85.4236 6.44379 83.5114 4.31806 80.1714 4.31806L80.1673 4.32222L80.1687 4.32361Z", fill: BlackTxt),
                Pth("M102.679 13.6969C102.527 15.0594 102.017 16.1544 101.151 16.982C100.298 17.797 99.0887 18.2044 97.5225 18.2044C96.4656 18.2044 95.5361 17.9434 94.7339 17.4213C93.9318 16.8993 93.3078 16.1671 92.8622 15.2249C92.4293 14.2699 92.2128 13.1685 92.2128 11.9207V10.5455C92.2128 9.28491 92.4356 8.1835 92.8813 7.24125C93.3269 6.28627 93.9636 5.54775 94.7912 5.02569C95.6189 4.50364 96.5866 4.24261 97.6944 4.24261C99.1842 4.24261 100.349 4.65007 101.19 5.46499C102.03 6.2799 102.527 7.38768 102.679 8.78832H100.865C100.725 7.76967 100.407 7.00569 99.9099 6.49636C99.4261 5.97431 98.6876 5.71328 97.6944 5.71328C96.5102 5.71328 95.5998 6.1462 94.9631 7.01205C94.3392 7.8779 94.0273 9.04934 94.0273 10.5264V11.9207C94.0273 13.334 94.3201 14.4927 94.9058 15.3968C95.5043 16.3008 96.3765 16.7529 97.5225 16.7529C98.6048 16.7529 99.3879 16.5046 99.8717 16.008C100.368 15.4986 100.699 14.7283 100.865 13.6969H102.679ZM104.088 12.8565C104.088 11.8888 104.273 11.0166 104.642 10.2399C105.024 9.46317 105.559 8.85198 106.247 8.40632C106.947 7.96067 107.755 7.73784 108.672 7.73784C109.602 7.73784 110.41 7.96067 111.098 8.40632C111.798 8.85198 112.333 9.46317 112.702 10.2399C113.084 11.0166 113.275 11.8888 113.275 12.8565V13.0857C113.275 14.0662 113.084 14.9448 112.702 15.7215C112.333 16.4855 111.798 17.0903 111.098 17.5359C110.41 17.9816 109.608 18.2044 108.691 18.2044C107.762 18.2044 106.947 17.9816 106.247 17.5359C105.559 17.0903 105.024 16.4855 104.642 15.7215C104.273 14.9448 104.088 14.0662 104.088 13.0857V12.8565ZM105.826 13.0857C105.826 14.1426 106.075 15.0275 106.571 15.7406C107.068 16.4536 107.774 16.8102 108.691 16.8102C109.595 16.8102 110.296 16.4536 110.792 15.7406C111.289 15.0275 111.537 14.1426 111.537 13.0857V12.8565C111.537 11.7997 111.289 10.9147 110.792 10.2017C110.296 9.48864 109.589 9.13211 108.672 9.13211C107.768 9.13211 107.068 9.48864 106.571 10.2017C106.075 10.9147 105.826 11.7997 105.826 12.8565V13.0857ZM115.122 7.92884H116.784L116.841 9.17031C117.197 8.71192 117.63 8.36176 118.14 8.11983C118.662 7.86517 119.228 7.73784 119.839 7.73784C121.991 7.73784 123.067 8.96021 123.067 11.405V18.0134H121.329V11.3859C121.329 10.6091 121.164 10.0489 120.833 9.7051C120.502 9.36131 119.999 9.18941 119.324 9.18941C118.789 9.18941 118.305 9.33584 117.872 9.6287C117.452 9.90883 117.121 10.2972 116.879 10.7938V18.0134H115.122V7.92884ZM125.362 7.92884H127.023L127.081 9.17031C127.437 8.71192 127.87 8.36176 128.38 8.11983C128.902 7.86517 129.468 7.73784 130.079 7.73784C132.231 7.73784 133.307 8.96021 133.307 11.405V18.0134H131.569V11.3859C131.569 10.6091 131.404 10.0489 131.073 9.7051C130.742 9.36131 130.239 9.18941 129.564 9.18941C129.029 9.18941 128.545 9.33584 128.112 9.6287C127.692 9.90883 127.361 10.2972 127.119 10.7938V18.0134H125.362V7.92884ZM139.746 18.2044C138.83 18.2044 138.015 18.0007 137.302 17.5932C136.601 17.173 136.06 16.5937 135.678 15.8552C135.296 15.1039 135.105 14.2572 135.105 13.3149C135.105 12.1435 135.309 11.1376 135.716 10.2972C136.137 9.4568 136.678 8.82015 137.34 8.38723C138.015 7.9543 138.74 7.73784 139.517 7.73784C140.905 7.73784 141.943 8.18986 142.63 9.09391C143.331 9.98523 143.681 11.1758 143.681 12.6655V13.4486H136.862C136.888 14.4036 137.168 15.2058 137.703 15.8552C138.237 16.4918 138.951 16.8102 139.842 16.8102C140.428 16.8102 140.931 16.6956 141.351 16.4664C141.771 16.2244 142.153 15.8806 142.497 15.435L143.547 16.2563C142.694 17.555 141.427 18.2044 139.746 18.2044ZM139.517 9.13211C138.83 9.13211 138.25 9.38677 137.779 9.89609C137.321 10.4054 137.034 11.1185 136.92 12.0353H141.943V11.9207C141.892 11.1185 141.675 10.4563 141.293 9.93429C140.924 9.3995 140.332 9.13211 139.517 9.13211ZM149.385 16.8102C150.009 16.8102 150.55 16.6255 151.008 16.2563C151.467 15.8743 151.721 15.3968 151.772 14.8238H153.415C153.389 15.4222 153.186 15.9825 152.804 16.5046C152.435 17.0139 151.944 17.4277 151.333 17.746C150.735 18.0516 150.085 18.2044 149.385 18.2044C148.404 18.2044 147.577 17.9816 146.902 17.5359C146.24 17.0775 145.737 16.4664 145.393 15.7024C145.062 14.9384 144.897 14.0916 144.897 13.1621V12.7801C144.897 11.8379 145.062 10.9911 145.393 10.2399C145.737 9.4759 146.246 8.87108 146.921 8.42542C147.596 7.96703 148.417 7.73784 149.385 7.73784C150.162 7.73784 150.849 7.897 151.448 8.21533C152.046 8.53366 152.517 8.97295 152.861 9.5332C153.205 10.0807 153.389 10.6983 153.415 11.3859H151.772C151.721 10.7492 151.48 10.2144 151.047 9.7815C150.614 9.34857 150.06 9.13211 149.385 9.13211C148.417 9.13211 147.717 9.48227 147.284 10.1826C146.851 10.8829 146.635 11.7488 146.635 12.7801V13.1621C146.635 14.1935 146.845 15.0594 147.265 15.7597C147.698 16.46 148.404 16.8102 149.385 16.8102ZM157.499 15.5114C157.499 15.9952 157.594 16.3199 157.785 16.4855C157.989 16.651 158.263 16.7338 158.606 16.7338C158.836 16.7338 159.103 16.6956 159.409 16.6192V18.0134C158.963 18.1408 158.524 18.2044 158.091 18.2044C157.39 18.2044 156.824 17.9943 156.391 17.5741C155.971 17.1539 155.761 16.4664 155.761 15.5114V9.24671H153.908V7.92884H155.761V5.46499H157.499V7.92884H159.39V9.24671H157.499V15.5114Z", fill: BlackTxt),
            },
        };

        // 18px tall, width kept in the artwork's aspect ratio.
        return new Viewbox
        {
            Width = 151.57894736842104,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = baseCanvas,
        };
    }

    /// <summary>
    /// Rebuilds the update card from scratch on every call. The old child is replaced rather than
    /// updated, so the only way to reach a previous build's controls is through the progress sinks.
    /// </summary>
    void RefreshUpdateCard()
    {
        // A local copy, so the card and its Click handler keep this result even if AvailableUpdate
        // changes later.
        var u = AgentRuntimeStatus.AvailableUpdate;
        // Null means there is no update: the host is emptied and hidden, its margin dropped, the
        // row text reset and the window shrunk.
        if (u is null)
        {
            _updateHost.Child = null;
            _updateHost.IsVisible = false;
            _updateHost.Margin = default;
            SyncUpdateCheckStatus();
            ApplyWindowHeight();
            return;
        }

        _updateHost.IsVisible = true;
        // This puts 34 units above the card and 48 below it. With the card visible,
        // ApplyWindowHeight removes the scan section's own top margin, so the 48 provides that
        // gap.
        _updateHost.Margin = new Thickness(0, 34, 0, 48);

        if (_updateCheckStatus is not null)
        {
            _updateCheckStatus.Foreground = CylarelBlue;
            _updateCheckStatus.Text = "새 버전이 있습니다";
        }

        var line1 = new TextBlock
        {
            Text = "새로운 버전으로 업데이트 해주세요.",
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            Foreground = BlackTxt,
        };

        var versionTxt = new TextBlock
        {
            Text = $"v{u.CurrentVersion} → v{u.LatestVersion}",
            FontSize = 12,
            FontWeight = FontWeight.Light,
            Foreground = Gray9Txt,
            Margin = new Thickness(0, 6, 0, 0),
        };

        var textStack = new StackPanel
        {
            Margin = new Thickness(12, 6, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        textStack.Children.Add(line1);
        textStack.Children.Add(versionTxt);

        var arrow = UpdateArrowIcon();
        arrow.VerticalAlignment = VerticalAlignment.Top;
        arrow.HorizontalAlignment = HorizontalAlignment.Left;

        var textRowPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4, 0, 0, 0),
        };
        textRowPanel.Children.Add(arrow);
        textRowPanel.Children.Add(textStack);

        var updateBtn = new Button
        {
            Content = new TextBlock
            {
                Text = "지금 업데이트하기",
                FontSize = 16,
                FontWeight = FontWeight.Medium,
                Foreground = Brushes.White,
            },
            Background = CylarelBlue,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Height = 38,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Margin = new Thickness(0, 18, 0, 0),
        };
        // Goes through App.ConfigurePrimaryAction like the other filled buttons in this window.
        App.ConfigurePrimaryAction(updateBtn);

        // While the update runs, the button is swapped for an in-place
        // progress pill; a successful install shuts the app down via
        // RequestShutdown, a failure swaps the button back.
        var spinner = new LoadingIndicator
        {
            Mode = default,
            Width = 16,
            Height = 16,
            SpeedRatio = 1.3,
            Foreground = BlackTxt,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = _updateSpinnerVisible,
        };
        // The spinner's visibility and this text both start from the stored state, so a rebuild
        // mid-install resumes where the last message left off.
        var progressText = new TextBlock
        {
            Text = _updateStatusText,
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            Foreground = BlackTxt,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        // The pill takes the button's place, with the same 38-unit height and 18-unit top margin,
        // and only one of the two is visible at a time.
        var progressPill = new Border
        {
            Height = 38,
            Background = Gray2Fill,
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 18, 0, 0),
            IsVisible = _updateInProgress,
            Child = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { spinner, progressText },
            },
        };

        // Button visibility is the inverse of the pill's; _updateInProgress drives both.
        updateBtn.IsVisible = !_updateInProgress;

        // Updates the stored state and this build's controls together. RunUpdateAsync calls it
        // through SetUpdateStatus.
        _updateProgressSink = (text, showSpinner) =>
        {
            _updateStatusText = text;
            _updateSpinnerVisible = showSpinner;
            progressText.Text = text;
            spinner.IsVisible = showSpinner;
        };
        // The flag is cleared at once, so a rebuild within the next 3 seconds already shows the
        // button. The timer then restores this build's controls.
        _updateFailSink = () =>
        {
            _updateInProgress = false;
            // RunOnce fires a single time, after 3 seconds, on the UI thread.
            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                // Delayed so the user sees the failure message first.
                progressPill.IsVisible = false;
                updateBtn.IsVisible = true;
            }, TimeSpan.FromSeconds(3));
        };

        // The view switches to the pill before awaiting, so feedback appears at once.
        // RunUpdateAsync handles its own failures, so nothing escapes this async handler.
        updateBtn.Click += async (_, _) =>
        {
            updateBtn.IsVisible = false;
            progressPill.IsVisible = true;
            _updateInProgress = true;
            // u is the result captured when this card was built, not a fresh read of
            // AvailableUpdate.
            await RunUpdateAsync(u);
        };

        var outer = new StackPanel();
        outer.Children.Add(textRowPanel);
        outer.Children.Add(updateBtn);
        outer.Children.Add(progressPill);

        // Replacing the child drops the previous card; its handlers and pending timer still hold
        // their own captured controls.
        _updateHost.Child = outer;
        // Runs after the card is built, so the row text matches AvailableUpdate.
        SyncUpdateCheckStatus();
        ApplyWindowHeight();
    }

    void ApplyWindowHeight()
    {
        // Example: with the update card shown, the card is 469 + 136 = 605 tall and the window is
        // 619 on macOS; without it they are 459 and 473.
        var updateVisible = _updateHost.IsVisible;
        var cardHeight = updateVisible ? 469d + 136d : 459;

        // _card is assigned by Shell; before then only the window height changes.
        if (_card is not null)
        {
            _card.Height = cardHeight;
        }

        Height = OperatingSystem.IsMacOS() ? cardHeight + 14 : cardHeight;

        if (_scanLocationSection is not null)
        {
            // Without the update card the scan section gets 38 units of top space; with it, the
            // card's own 48-unit bottom margin provides the gap.
            _scanLocationSection.Margin = updateVisible
                ? default
                : new Thickness(0, 38, 0, 0);
        }
    }

    // Update-card icon: rounded square with an up arrow, in a 32px Viewbox.
    static Control UpdateArrowIcon()
    {
        // A 32-unit canvas inside a 32-unit Viewbox holding an outlined rounded square and two
        // filled path shapes, all in CylarelBlue.
        var arrow = new Canvas
        {
            Width = 32,
            Height = 32,
            Children =
            {
                R(6.5, 6.5, 19, 19, stroke: CylarelBlue, radius: 2.16667),
                Pth("M15.6025 12.6792L11.7236 16.5581L11.165 15.9995L15.4414 11.7222L15.4385 11.7183L15.9971 11.1597L16 11.1636L16.0029 11.1606L16.5615 11.7192L16.5586 11.7222L20.8359 15.9985L20.2773 16.5571L16.3916 12.6724L16.3916 20.7349L15.6025 20.7349L15.6025 12.6792Z",
                    CylarelBlue),
                Pth("M15.6025 12.6792L15.9597 12.6792L15.9597 11.817L15.35 12.4267L15.6025 12.6792ZM11.7236 16.5581L11.4711 16.8106L11.7236 17.0632L11.9762 16.8106L11.7236 16.5581ZM11.165 15.9995L10.9125 15.747L10.66 15.9995L10.9125 16.2521L11.165 15.9995ZM15.4414 11.7222L15.694 11.9747L15.9129 11.7557L15.7271 11.5079L15.4414 11.7222ZM15.4385 11.7183L15.1859 11.4657L14.9669 11.6847L15.1528 11.9325L15.4385 11.7183ZM15.9971 11.1597L16.2828 10.9454L16.0357 10.616L15.7445 10.9071L15.9971 11.1597ZM16 11.1636L15.7143 11.3779L15.9614 11.7073L16.2525 11.4161L16 11.1636ZM16.0029 11.1606L16.2555 10.9081L16.0029 10.6556L15.7504 10.9081L16.0029 11.1606ZM16.5615 11.7192L16.8141 11.9718L17.0666 11.7192L16.8141 11.4667L16.5615 11.7192ZM16.5586 11.7222L16.3061 11.4696L16.0535 11.7222L16.3061 11.9747L16.5586 11.7222ZM20.8359 15.9985L21.0885 16.2511L21.341 15.9985L21.0884 15.746L20.8359 15.9985ZM20.2773 16.5571L20.0248 16.8097L20.2774 17.0622L20.5299 16.8097L20.2773 16.5571ZM16.3916 12.6724L16.6441 12.4198L16.0345 11.8103L16.0345 12.6724L16.3916 12.6724ZM16.3916 20.7349L16.3916 21.092L16.7487 21.092L16.7487 20.7349L16.3916 20.7349ZM15.6025 20.7349L15.2454 20.7349L15.2454 21.092L15.6025 21.092L15.6025 20.7349ZM15.6025 12.6792L15.35 12.4267L11.4711 16.3056L11.7236 16.5581L11.9762 16.8106L15.8551 12.9317L15.6025 12.6792ZM11.7236 16.5581L11.9762 16.3056L11.4176 15.747L11.165 15.9995L10.9125 16.2521L11.4711 16.8106L11.7236 16.5581ZM11.165 15.9995L11.4176 16.252L15.694 11.9747L15.4414 11.7222L15.1888 11.4697L10.9125 15.747L11.165 15.9995ZM15.4414 11.7222L15.7271 11.5079L15.7242 11.504L15.4385 11.7183L15.1528 11.9325L15.1557 11.9365L15.4414 11.7222ZM15.4385 11.7183L15.691 11.9708L16.2496 11.4122L15.9971 11.1597L15.7445 10.9071L15.1859 11.4657L15.4385 11.7183ZM15.9971 11.1597L15.7114 11.374L15.7143 11.3779L16 11.1636L16.2857 10.9493L16.2828 10.9454L15.9971 11.1597ZM16 11.1636L16.2525 11.4161L16.2555 11.4132L16.0029 11.1606L15.7504 10.9081L15.7475 10.911L16 11.1636ZM16.0029 11.1606L15.7504 11.4132L16.309 11.9718L16.5615 11.7192L16.8141 11.4667L16.2555 10.9081L16.0029 11.1606ZM16.5615 11.7192L16.309 11.4667L16.3061 11.4696L16.5586 11.7222L16.8111 11.9747L16.8141 11.9718L16.5615 11.7192ZM16.5586 11.7222L16.3061 11.9747L20.5834 16.2511L20.8359 15.9985L21.0884 15.746L16.8111 11.4696L16.5586 11.7222ZM20.8359 15.9985L20.5834 15.746L20.0248 16.3046L20.2773 16.5571L20.5299 16.8097L21.0885 16.2511L20.8359 15.9985ZM20.2773 16.5571L20.5298 16.3046L16.6441 12.4198L16.3916 12.6724L16.1391 12.9249L20.0248 16.8097L20.2773 16.5571ZM16.3916 12.6724L16.0345 12.6724L16.0345 20.7349L16.3916 20.7349L16.7487 20.7349L16.7487 12.6724L16.3916 12.6724ZM16.3916 20.7349L16.3916 20.3777L15.6025 20.3777L15.6025 20.7349L15.6025 21.092L16.3916 21.092L16.3916 20.7349ZM15.6025 20.7349L15.9597 20.7349L15.9597 12.6792L15.6025 12.6792L15.2454 12.6792L15.2454 20.7349L15.6025 20.7349Z",
                    CylarelBlue),
            },
        };

        // Top-aligned so it lines up with the first text line beside it.
        return new Viewbox
        {
            Width = 32,
            Height = 32,
            VerticalAlignment = VerticalAlignment.Top,
            Child = arrow,
        };
    }

    /// <summary>
    /// Does nothing until a card has been built and has set the sink.
    /// </summary>
    void SetUpdateStatus(string text, bool showSpinner = true)
        => _updateProgressSink?.Invoke(text, showSpinner);

    async Task RunUpdateAsync(PriraRix.Common.Update.UpdateCheckResult u)
    {
        // Progress: preparing → download percent → installer launch → restart.
        SetUpdateStatus("업데이트 준비중입니다.", showSpinner: true);
        // Set before the first await, so losing focus during the download doesn't hide the card
        // that shows progress.
        _suppressHide = true; // the installer pops above us; don't self-hide

        try
        {
            // DownloadAsync reports progress through a callback that may run off the UI thread, so
            // each report is posted. The value is multiplied by 100 and rounded with the 0 format,
            // so 0.437 shows as 44; the spinner stays hidden while percentages show.
            var file = await PriraRix.Common.Update.UpdateInstaller.DownloadAsync(u, p =>
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    SetUpdateStatus($"{p * 100:0}% 다운로드 중입니다.", showSpinner: false));
            });

            // The spinner comes back on while the installer starts.
            SetUpdateStatus("설치 관리자 실행 중…");
            var launched = await PriraRix.Common.Update.UpdateInstaller.RunInstallerAsync(file);
            // RunInstallerAsync reports only whether the installer launched. A false result is
            // handled like an error, with the same 3-second swap back to the button.
            if (launched)
            {
                SetUpdateStatus("설치 완료 — 재시작합니다.");
                // App.RequestShutdown follows the success message. If the call returns, the
                // finally block still clears _suppressHide.
                App.RequestShutdown();
            }
            else
            {
                SetUpdateStatus("설치를 시작하지 못했습니다. 잠시 후 다시 시도해 주세요.");
                _updateFailSink?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // The exception message is appended to the failure text in the pill.
            SetUpdateStatus("업데이트 실패: " + ex.Message);
            _updateFailSink?.Invoke();
        }
        finally
        {
            // Cleared on every path, so later deactivation hides the popover again.
            _suppressHide = false;
        }
    }

    Control InstallButton()
    {
        var label = new TextBlock
        {
            Text = "프린터 및 스캔 설치",
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            Foreground = Brushes.White,
        };
        // Same 38-unit filled style as the update button, stretched across the card width.
        var btn = new Button
        {
            Content = label,
            Background = CylarelBlue,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Height = 38,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        App.ConfigurePrimaryAction(btn);
        // The click only calls InstallWizardLauncher.Launch; the popover does nothing else.
        btn.Click += (_, _) => InstallWizardLauncher.Launch();
        return btn;
    }

    Control ScanLocationSection()
    {
        var titleText = new TextBlock
        {
            Text = "스캔 저장 위치",
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            Foreground = BlackTxt,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };

        var folderIcon = FolderIcon();

        // A fixed 77-by-26 button; with 16 units of horizontal padding on each side, 45 units
        // remain for the label.
        var openBtn = new Button
        {
            Content = new TextBlock
            {
                Text = "폴더 열기",
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                Foreground = Brushes.White,
            },
            Width = 77,
            Height = 26,
            Padding = new Thickness(16, 5),
            CornerRadius = new CornerRadius(4),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        App.ConfigurePrimaryAction(openBtn);
        // The path is read at click time, so a location changed after the section was built is the
        // one opened.
        openBtn.Click += (_, _) =>
        {
            ShellFolder.Open(CurrentScanPath());
        };

        // Icon, then title in the star column, then the open button at the right, all indented 4
        // units.
        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(4, 0, 0, 0),
        };
        Grid.SetColumn(folderIcon, 0);
        Grid.SetColumn(titleText, 1);
        Grid.SetColumn(openBtn, 2);
        titleRow.Children.Add(folderIcon);
        titleRow.Children.Add(titleText);
        titleRow.Children.Add(openBtn);

        var body = ScanLocationBody();
        // Leaves 20 units between the title row and the path box.
        body.Margin = new Thickness(0, 20, 0, 0);

        var section = new StackPanel();
        section.Children.Add(titleRow);
        section.Children.Add(body);
        return section;
    }

    Control ScanLocationBody()
    {
        // Read once when the body is built. OnChangeScanLocationAsync writes later changes into
        // _scanPathText.
        var currentPath = CurrentScanPath();

        // A single line with a character ellipsis, so a long path is cut at the right instead of
        // widening the row.
        _scanPathText = new TextBlock
        {
            Text = currentPath,
            Foreground = Gray9Txt,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 14,
            FontWeight = FontWeight.Light,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var changeBtn = new Button
        {
            Content = new TextBlock
            {
                Text = "변경",
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                Foreground = BlackTxt,
            },
            Width = 50,
            Height = 24,
            Padding = new Thickness(14, 4),
            CornerRadius = new CornerRadius(2),
            Background = B("#EEEEEE"),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // An async void method wired directly as the handler; it catches its own exceptions.
        changeBtn.Click += OnChangeScanLocationAsync;

        changeBtn.Margin = new Thickness(8, 0, 5, 0);
        // The button is docked right and added first, and LastChildFill gives the remaining width
        // to the path text added last.
        DockPanel.SetDock(changeBtn, Dock.Right);
        _scanPathText.Margin = new Thickness(14, 0, 0, 0); // left padding
        var pathRow = new DockPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            LastChildFill = true,
        };
        pathRow.Children.Add(changeBtn);
        pathRow.Children.Add(_scanPathText);

        // A white 34-unit box with a half-unit grey outline around the path row.
        return new Border
        {
            Height = 34,
            Background = Brushes.White,
            BorderBrush = Gray4Line,
            BorderThickness = new Thickness(0.5),
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = pathRow,
        };
    }

    /// <summary>
    /// The runtime value wins when it is set and non-empty; otherwise the AgentPaths default is
    /// used.
    /// </summary>
    static string CurrentScanPath()
        => !string.IsNullOrEmpty(AgentRuntimeStatus.ScanRoot)
            ? AgentRuntimeStatus.ScanRoot!
            : AgentPaths.ScanRoot;

    async void OnChangeScanLocationAsync(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Set before the picker opens, because the picker takes focus and the Deactivated handler
        // would otherwise hide the popover.
        _suppressHide = true;
        try
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "스캔 저장 위치 선택",
                AllowMultiple = false,
            });
            // Focus returns to the popover once the picker closes, whether or not a folder was
            // chosen.
            Activate();

            // Null or empty means the picker was dismissed. This return still runs the finally
            // block and clears the flag.
            if (folders is null || folders.Count == 0)
            {
                return; // user cancelled
            }

            // Only the first entry matters, since AllowMultiple is false. LocalPath turns the
            // item's file URI into a file-system path.
            var dir = folders[0].Path.LocalPath;
            // An item whose URI yields no local path is ignored.
            if (string.IsNullOrEmpty(dir))
            {
                return;
            }

            // ScanLocation.Change runs on the thread pool so the UI thread keeps responding. It
            // returns a success flag and a message that is shown only on failure.
            var (ok, msg) = await Task.Run(() => ScanLocation.Change(dir));
            if (ok)
            {
                // Show the new root while the servers restart against it.
                var resolved = ScanLocation.CurrentTarget();
                // Stored on AgentRuntimeStatus, so CurrentScanPath, and with it the open-folder
                // button, returns the new root from now on.
                AgentRuntimeStatus.ScanRoot = resolved;
                if (_scanPathText is not null)
                {
                    // The second line shows that servers are being reapplied; it is removed once
                    // both steps below finish.
                    _scanPathText.Text = resolved + "\n(적용 중…)";
                }
                // RestartServers is an optional delegate. When it is unset, the restart is skipped
                // and only the SFTP registrations are refreshed.
                if (AgentRuntimeStatus.RestartServers is { } rs)
                {
                    await rs();
                }

                // Runs after the restart. Per-device failures are swallowed inside, so only a
                // failure outside its loop reaches the catch below.
                await ReregisterSftpDestinationsAsync();
                if (_scanPathText is not null)
                {
                    _scanPathText.Text = resolved;
                }
            }
            else
            {
                if (_scanPathText is not null)
                {
                    // The shown path is re-read through CurrentScanPath, so it is the unchanged
                    // root, with the returned message on a second line.
                    _scanPathText.Text = CurrentScanPath() + "\n변경 실패: " + msg;
                }

                // On macOS, a failure message containing 권한 also passes a system-settings URI to
                // MacSettingsLinks.Open; other messages only show text.
                if (OperatingSystem.IsMacOS() && msg.Contains("권한", StringComparison.Ordinal))
                {
                    MacSettingsLinks.Open("x-apple.systempreferences:com.apple.settings.PrivacySecurity.extension?Privacy_FilesAndFolders");
                }
            }
        }
        catch (Exception ex)
        {
            // picker, location change or server restart failed — show it instead of the 'applying' text
            if (_scanPathText is not null)
            {
                // Any exception from the picker, the change, the restart or re-registration ends
                // up here, shown in the same two-line layout as a reported failure.
                _scanPathText.Text = CurrentScanPath() + "\n변경 실패: " + ex.Message;
            }
        }
        finally
        {
            // Cleared on every path, including the early returns for a cancelled picker or an
            // empty path.
            _suppressHide = false;
        }
    }

    static async Task ReregisterSftpDestinationsAsync()
    {
        // The scan target's protocol is matched case-insensitively. A device with no target is
        // excluded, because the null-conditional yields null and null never equals sftp.
        var sftpDevices = ManagedDeviceStore.ScanIpManaged()
            .Where(d => string.Equals(d.Scan.Target?.Proto, "sftp", StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var d in sftpDevices)
        {
            try
            {
                // 복합기에 닿는 이 PC의 주소로 등록 — 닿는 주소가 없으면(오프라인) 건너뜀
                var pcIp = LocalNetwork.LocalIpToReach(d.Mfp.LastIp);
                // A blank address skips the device without any update attempt.
                if (string.IsNullOrWhiteSpace(pcIp)) continue;
                // ConfigureAwait(false) lets the loop continue off the UI thread. It touches no
                // controls, and the caller's own await still resumes on the UI thread before
                // updating _scanPathText.
                await MfpScanUpdater.UpdateAsync(d, pcIp, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Best effort; offline devices are skipped.
            }
        }
    }

    static Button Btn(string text, bool primary = false)
    {
        // Content is plain text here, unlike the other buttons that wrap a TextBlock, so font
        // settings go on the button itself.
        var b = new Button
        {
            Content = text,
            FontSize = 12.5,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 7),
            BorderThickness = new Thickness(1),
        };

        // Primary buttons get white semi-bold text after App.ConfigurePrimaryAction; others go
        // through App.ConfigureSecondaryAction and get the dark text brush.
        if (primary)
        {
            App.ConfigurePrimaryAction(b);
            b.Foreground = Brushes.White;
            b.FontWeight = FontWeight.SemiBold;
        }
        else
        {
            App.ConfigureSecondaryAction(b);
            b.Foreground = TextClr;
        }

        return b;
    }

    // ---------------------------------------------------- chrome + tray caret

    Control Shell(Control body)
    {
        // The card is a rounded Border on a fully transparent window.
        _card = new Border
        {
            Width = 380,
            Height = 459,
            Background = Gray1,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20, 0, 20, 24),
            Child = body,
        };

        // The card is 380 by 459, matching the window width and base height, and ApplyWindowHeight
        // resizes it later. It has 20 units of padding at the sides and 24 at the bottom but none
        // at the top, since the header brings its own 24-unit margin.
        if (!OperatingSystem.IsMacOS())
        {
            // Windows popover bottom-right above tray; no caret.
            _caret = null;
            // Off macOS the card alone is the content and _caret stays null, so the placement
            // methods skip all caret work.
            return _card;
        }

        // Mac keeps its tray-icon-anchored caret.
        _card.Margin = new Thickness(0, 14, 0, 0);

        // 12x6 caret drawn as an open V (M 0,6 L 6,0 L 12,6), so no stroke
        // is drawn along the base where it meets the card.
        _caret = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M0,6 L6,0 L12,6"),
            Fill = Gray1, // same fill as the card
            Stroke = B("#D5DAE1"),
            StrokeThickness = 1,
            Width = 12,
            Height = 6,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(40, 9, 0, 0),
            IsVisible = true,
        };

        // A Panel stacks both children from the same origin. The card sits 14 units down, and the
        // caret at top 9 with height 6 ends at 15, overlapping the card's top edge by one unit so
        // no gap shows between them.
        var stack = new Panel
        {
            ClipToBounds = false,
        };
        stack.Children.Add(_card);
        // Added after the card, so it draws on top of the card.
        stack.Children.Add(_caret);

        return stack;
    }
}
