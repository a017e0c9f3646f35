/*
 * Runs connectivity and permission checks and shows the results in a fixed-layout Avalonia window.
 * DiagnosticsService probes the two local servers with a loopback TCP connect on their recorded
 * ports. It lists installed printers through the discovery factory and checks each one with a ping
 * and a TCP connect that run concurrently. DiagnosticsWindow builds its grid once in the
 * constructor. On first open, and on each rerun click, RunAsync replaces the contents of three
 * Decorator hosts with fresh rows. Each row starts gray and pending, and a setter recolors it
 * later from continuations scheduled on the UI synchronization context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using PriraRix.Common.Agent;
using PriraRix.Common.Printing;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// Stateless helpers whose network probes turn exceptions into failed results instead of throwing,
/// so callers branch only on the returned values.
/// </summary>
public static class DiagnosticsService
{
    public static Task<ServiceCheck> CheckSftpAsync() =>
        CheckLocalAsync("SFTP", AgentRuntimeStatus.SftpPort, AgentRuntimeStatus.SftpRunning);

    public static Task<ServiceCheck> CheckWebDavAsync() =>
        CheckLocalAsync("WebDAV SSL", AgentRuntimeStatus.WebDavPort, AgentRuntimeStatus.WebDavRunning);

    private static async Task<ServiceCheck> CheckLocalAsync(string name, int port, bool running)
    {
        if (!running)
        {
            var why = port > 0 ? $"포트 {port} 시작 실패" : "서버 미동작(포트 없음)";
            return new ServiceCheck(name, false, why);
        }
        // A server flagged as running but with no positive port gets the same no-port message as a
        // stopped one.
        if (port <= 0)
            return new ServiceCheck(name, false, "서버 미동작(포트 없음)");
        var ok = await TcpOpenAsync("127.0.0.1", port).ConfigureAwait(false);
        return new ServiceCheck(name, ok, ok ? $"포트 {port} 수신 정상" : $"포트 {port} 응답 없음");
    }

    /// <summary>설치된 복합기 목록. 목록 조회 자체가 실패하면 null.</summary>
    public static Task<List<PrinterDevice>?> EnumeratePrintersAsync()
    {
        // Discovery is used only on these three desktop platforms. Elsewhere an empty list is
        // returned, which the window shows as "no printers" rather than as a load failure.
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
            return EnumeratePrintersFromDiscoveryAsync();
        return Task.FromResult<List<PrinterDevice>?>(new List<PrinterDevice>());
    }

    private static async Task<List<PrinterDevice>?> EnumeratePrintersFromDiscoveryAsync()
    {
        var list = new List<PrinterDevice>();
        try
        {
            // Any exception while creating the discovery or listing queues makes the whole result
            // null, discarding entries already added. The window treats null differently from an
            // empty list.
            var installed = await PrinterDiscoveryFactory.Create()
                .ListAsync().ConfigureAwait(false);
            foreach (var p in installed)
            {
                // Entries without an address are skipped because there is nothing to ping or
                // connect to.
                if (string.IsNullOrEmpty(p.Ip)) continue;
                // 진단의 Ping/포트 대상은 실제 복합기 IP만 — 127.0.0.1(로컬 CUPS)·localhost는 제외한다.
                if (p.Ip is "127.0.0.1" or "localhost" or "::1") continue;
                // Lowercasing makes the scheme match in DefaultPortForScheme case-insensitive. An
                // unknown scheme yields port 0, which later means no port check.
                var scheme = p.Protocol.ToLowerInvariant();
                var port = DefaultPortForScheme(scheme);
                list.Add(new PrinterDevice(p.DisplayLabel, p.Ip, scheme, port));
            }
        }
        catch { return null; }
        return list;
    }

    /// <summary>
    /// A positive uriPort overrides the scheme default. The caller here passes none, so the
    /// defaults apply, e.g. "ipps" gives 631 and "socket" gives 9100.
    /// </summary>
    private static int DefaultPortForScheme(string scheme, int uriPort = 0) => scheme switch
    {
        "ipp" or "ipps" => uriPort > 0 ? uriPort : 631,
        "socket" => uriPort > 0 ? uriPort : 9100,
        "lpd" => uriPort > 0 ? uriPort : 515,
        _ => 0
    };

    /// <summary>
    /// Both probes are started before either is awaited, so the 2000 ms ping timeout and the 1500
    /// ms connect timeout overlap instead of adding up. portOk stays null when the device has no
    /// port.
    /// </summary>
    public static async Task<PrinterCheck> CheckPrinterAsync(PrinterDevice d)
    {
        var pingTask = PingAsync(d.Host);
        var portTask = d.Port > 0 ? TcpOpenAsync(d.Host, d.Port) : null;
        var (pingOk, pingMs) = await pingTask.ConfigureAwait(false);
        bool? portOk = null;
        if (portTask is not null) portOk = await portTask.ConfigureAwait(false);
        var detail = d.Port > 0
            ? (portOk == true ? $"{d.Port} 포트 연결 성공" : $"{d.Port} 포트 연결 실패")
            : "포트 확인 대상 아님";
        return new PrinterCheck(pingOk, pingMs, d.Port, portOk, detail);
    }

    /// <summary>
    /// Success means the connect finished within timeoutMs. Token cancellation, refusal and resolve
    /// errors all surface as exceptions and map to false. The using declarations close the probe
    /// connection as soon as the method returns.
    /// </summary>
    private static async Task<bool> TcpOpenAsync(string host, int port, int timeoutMs = 1500)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var client = new System.Net.Sockets.TcpClient();
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Both a non-success status and an exception count as failure. Only the exception path forces
    /// -1 ms; the window shows the time only when ok is true.
    /// </summary>
    private static async Task<(bool ok, long ms)> PingAsync(string host)
    {
        try
        {
            using var p = new System.Net.NetworkInformation.Ping();
            var r = await p.SendPingAsync(host, 2000).ConfigureAwait(false);
            return (r.Status == System.Net.NetworkInformation.IPStatus.Success, r.RoundtripTime);
        }
        catch
        {
            return (false, -1);
        }
    }
}

/// <summary>
/// A fixed 560 by 720 non-resizable window. The layout around the three Decorator hosts is built
/// once, and only the hosts' children change between runs.
/// </summary>
public sealed class DiagnosticsWindow : Window
{
    // ── 색상 토큰 ───────────────────────────────────────────────────────────
    private static readonly IBrush Gray1      = C("#FAFAFA");  // 창/푸터 배경
    private static readonly IBrush Gray2      = C("#F5F5F5");  // 카드/섹션 배경
    private static readonly IBrush Gray4Line  = C("#E0E0E0");  // 구분선
    private static readonly IBrush Gray7Txt   = C("#757575");  // 서브 라벨/보조텍스트
    private static readonly IBrush Gray9Txt   = C("#424242");  // 진단 항목 라벨
    private static readonly IBrush CylarelBlue = C("#2870FF");  // 정상
    private static readonly IBrush BlackTxt   = C("#000000");  // 주텍스트
    private static readonly IBrush BadClr     = C("#C90000");  // 실패

    /// <summary>
    /// The brushes built here are static fields, so every window instance shares them.
    /// </summary>
    private static SolidColorBrush C(string h) =>
        new(Color.Parse(h));
    // ────────────────────────────────────────────────────────────────────────

    private Button? _rerun;
    /// <summary>
    /// Keeps the Opened handler from starting the automatic run twice. The rerun button does not
    /// check it.
    /// </summary>
    private bool _ran;
    /// <summary>
    /// The hosts' Child is replaced on every run, so a rerun discards earlier rows instead of
    /// appending to them.
    /// </summary>
    private readonly Decorator _servicesHost = new();
    private readonly Decorator _printerHost = new();
    private readonly Decorator _permHost = new();

    public DiagnosticsWindow()
    {
        Title = "장애진단";
        Width = 560;
        Height = 720;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Gray1;
        Icon = AppIcons.Window();

        // ── 12,229 헤더 ──────────────────────────────────────────────────
        var header = HeaderBlock();

        // ── 내용 그리드 ───────────────────────────────────────────────────
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto,Auto"),
            Margin = new Thickness(24, 26, 24, 0),
        };

        // 0: 헤더
        Grid.SetRow(header, 0);
        content.Children.Add(header);

        // 1: 현재 PC 서비스 섹션 (margin-top 20)
        _servicesHost.Margin = new Thickness(0, 20, 0, 0);
        Grid.SetRow(_servicesHost, 1);
        content.Children.Add(_servicesHost);

        // 2: 구분선 (서비스/복합기 섹션 사이, margin-top 20)
        var servicesDivider = Divider(new Thickness(0, 20, 0, 0));
        Grid.SetRow(servicesDivider, 2);
        content.Children.Add(servicesDivider);

        // 3: "복합기 연결" 라벨 (12,32: 이전 구분선 20 + 추가 여백 12 = 32)
        var printerLabel = new TextBlock
        {
            Text = "복합기 연결",
            FontSize = 20, FontWeight = FontWeight.Medium, Foreground = BlackTxt,
            Margin = new Thickness(0, 32, 0, 0),
        };
        Grid.SetRow(printerLabel, 3);
        content.Children.Add(printerLabel);

        // 4: 복합기 스크롤 영역 (12,229: 추가 margin 16 → 타이틀 텍스트 x=16, margin-top 20)
        _printerHost.Margin = new Thickness(16, 20, 0, 0);
        // Row 4 is the only star-sized row in the content grid, so the printer scroll area takes
        // whatever height remains and scrolls when the list is longer.
        Grid.SetRow(_printerHost, 4);
        content.Children.Add(_printerHost);

        // 5: 구분선
        var printersDivider = Divider(new Thickness(0));
        Grid.SetRow(printersDivider, 5);
        content.Children.Add(printersDivider);

        // 6: 권한 상태 카드 (margin-top 32)
        _permHost.Margin = new Thickness(0, 32, 0, 0);
        Grid.SetRow(_permHost, 6);
        content.Children.Add(_permHost);

        // ── 푸터 (63px, Gray1, 버튼 오른쪽/가운데 정렬) ───────────────────
        var footerHost = new Border { Height = 63, Background = Gray1, Child = Footer() };

        // ── 2행 메인 그리드 ───────────────────────────────────────────────
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        // The outer grid gives the footer its own auto row and everything else to content, so the
        // footer stays at the bottom even after the height is clamped.
        Grid.SetRow(content, 0);
        Grid.SetRow(footerHost, 1);
        root.Children.Add(content);
        root.Children.Add(footerHost);
        Content = root;

        // Hooking Opened rather than running in the constructor lets screen information be read,
        // and checks start, only once the window is shown.
        Opened += OnFirstOpened;
    }

    /// <summary>창이 현재 화면의 작업영역(메뉴바/Dock 제외)을 넘지 않도록 높이를 제한한다.
    ///  720px 고정은 저해상도 화면에서 하단 [다시 검사하기]를 잘라먹는다.</summary>
    private void ClampHeightToWorkingArea()
    {
        // The primary screen is preferred, falling back to the first listed screen. With no screen
        // at all the height is left unchanged.
        var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
        if (screen is null) return;
        // WorkingArea is in physical pixels and Height is in device-independent units, hence the
        // division. E.g. a 1440 px work area at scaling 2 gives 720, minus 48 is 672, so Height
        // drops from 720 to 672.
        var workHeightDip = screen.WorkingArea.Height / screen.Scaling;
        // 상하 여백(메뉴바+12 / Dock+12)을 보수적으로 48px 남긴다
        var maxHeight = Math.Max(520, workHeightDip - 48);
        // This only ever lowers the height. The 520 floor applies even when the work area is
        // smaller than that.
        if (Height > maxHeight) Height = maxHeight;
    }

    private void OnFirstOpened(object? sender, EventArgs e)
    {
        // Unsubscribing first makes the handler one-shot for this window instance.
        Opened -= OnFirstOpened;
        ClampHeightToWorkingArea();
        if (_ran) return;
        _ran = true;
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        // The button is disabled while the printer list loads and re-enabled at the end of the
        // run.
        if (_rerun is not null) _rerun.IsEnabled = false;

        // ── 서비스 행 ──
        var (sftpRow, sftpSet) = RowLive("SFTP");
        var (davRow, davSet) = RowLive("WebDAV SSL");
        _servicesHost.Child = StatusCard("현재 PC 서비스",
            new StackPanel { Spacing = 8, Children = { sftpRow, davRow } });
        var sftpTask = DiagnosticsService.CheckSftpAsync();
        var davTask = DiagnosticsService.CheckWebDavAsync();
        // The continuations run on the UI context captured here, so the row setters touch controls
        // on the UI thread. These checks are not awaited, so printer listing proceeds in parallel.
        sftpTask.ContinueWith(t => sftpSet(t.Result.Ok, t.Result.Detail), TaskScheduler.FromCurrentSynchronizationContext());
        davTask.ContinueWith(t => davSet(t.Result.Ok, t.Result.Detail), TaskScheduler.FromCurrentSynchronizationContext());

        // ── 복합기 스크롤 영역 ──
        var printerList = new StackPanel { Spacing = 0 };
        _printerHost.Child = new ScrollViewer
        {
            Content = printerList,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };

        var loadingRow = new TextBlock
        {
            Text = "복합기 목록을 불러오는 중…", Foreground = Gray7Txt,
            FontSize = 14, FontWeight = FontWeight.Light
        };
        // The loading text stays visible until enumeration returns and is removed before any
        // results are added.
        printerList.Children.Add(loadingRow);

        // The permission card is rebuilt on each run, so the status is read again, and its rows
        // are filled synchronously.
        _permHost.Child = StatusCard("권한 상태", PermissionBody());

        // No ConfigureAwait(false) here, so the code after it resumes on the UI thread and can
        // modify printerList directly.
        var printers = await DiagnosticsService.EnumeratePrintersAsync();
        printerList.Children.Remove(loadingRow);

        // Null means the listing itself failed and is shown in the failure color. An empty list
        // gets a neutral message.
        if (printers is null || printers.Count == 0)
        {
            printerList.Children.Add(new TextBlock
            {
                Text = printers is null ? "복합기 목록을 불러오지 못했습니다." : "설치된 복합기가 없습니다.",
                Foreground = printers is null ? BadClr : Gray7Txt,
                FontSize = 14, FontWeight = FontWeight.Light
            });
        }
        else
        {
            for (var idx = 0; idx < printers.Count; idx++)
            {
                var p = printers[idx];
                // Dividers go only between entries, e.g. three printers get two dividers.
                if (idx > 0)
                    printerList.Children.Add(Divider(new Thickness(0, 20, 0, 20)));

                var (pingRow, pingSet) = RowLive("Ping(ICMP)");
                var (portRow, portSet) = RowLive(p.Port > 0 ? $"포트 {p.Port}" : "포트");

                printerList.Children.Add(new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = p.Queue, FontWeight = FontWeight.Medium, FontSize = 18, Foreground = BlackTxt },
                        new TextBlock { Text = $"{p.Host} • {p.Scheme}", FontSize = 16, FontWeight = FontWeight.Light, Foreground = Gray9Txt, Margin = new Thickness(0, -4, 0, 4) },
                        pingRow,
                        portRow
                    }
                });

                // Each printer is probed without awaiting, so all printers are checked
                // concurrently. The rerun button is re-enabled before these results arrive.
                DiagnosticsService.CheckPrinterAsync(p).ContinueWith(t =>
                {
                    var r = t.Result;
                    pingSet(r.PingOk, r.PingOk ? $"응답 {r.PingMs}ms" : "응답 없음");
                    // A device with no port gets a null state, which keeps its dot gray rather
                    // than red.
                    if (r.Port > 0)
                        portSet(r.PortOk == true, r.Detail);
                    else
                        portSet(null, "포트 확인 대상 아님");
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        if (_rerun is not null) _rerun.IsEnabled = true;
    }

    /// <summary>라이브 갱신용 행(점+라벨+정보). set(ok, 텍스트).</summary>
    private (Control view, Action<bool?, string> set) RowLive(string label)
    {
        var dot = new Avalonia.Controls.Shapes.Ellipse
            { Width = 12, Height = 12, Fill = Gray7Txt, VerticalAlignment = VerticalAlignment.Center };
        var nameTxt = new TextBlock
        {
            Text = label, FontSize = 16, FontWeight = FontWeight.Light,
            Foreground = Gray9Txt, VerticalAlignment = VerticalAlignment.Center
        };
        var info = new TextBlock
        {
            Text = "검사 중…", FontSize = 16, FontWeight = FontWeight.Light,
            Foreground = Gray7Txt, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The columns are the dot, a fixed 12-wide gap, a fixed 201-wide label column that aligns
        // labels across rows, and the remaining width for the wrapping detail text.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,12,201,*") };
        Grid.SetColumn(dot, 0);
        Grid.SetColumn(nameTxt, 2);
        Grid.SetColumn(info, 3);
        grid.Children.Add(dot); grid.Children.Add(nameTxt); grid.Children.Add(info);

        // The setter closes over this row's own controls. Null gives gray, true gives CylarelBlue
        // and false gives BadClr, applied to both the dot and the text.
        Action<bool?, string> set = (ok, detail) =>
        {
            dot.Fill = ok is null ? Gray7Txt : (ok.Value ? CylarelBlue : BadClr);
            info.Text = detail;
            info.Foreground = ok is null ? Gray7Txt : (ok.Value ? CylarelBlue : BadClr);
        };
        return (grid, set);
    }

    /// <summary>구분선 (Gray4Line, #E0E0E0)</summary>
    private static Control Divider(Thickness? margin = null) => new Border
    {
        Height = 0.5, Background = Gray4Line,
        Margin = margin ?? new Thickness(0),
    };

    private Control PermissionBody()
    {
        // 검사 시점마다 상태 파일을 다시 읽는다(Lazy 캐시 금지)
        var ps = AgentRuntimeStatus.RecheckPermissions?.Invoke()
                 ?? AgentPermissionStatus.TryRead(AgentPaths.PermissionStatusFile);
        // A missing status or field falls back to "unknown", which PermKo maps to its default
        // label. It counts as not ok, because only "granted" passes.
        var dl = ps?.DownloadsFolder ?? "unknown";
        var panel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                StaticRow("다운로드 폴더", dl == "granted", PermKo(dl))
            }
        };
        // The local network row exists only on macOS, and there the ok state requires "verified"
        // rather than "granted".
        if (OperatingSystem.IsMacOS())
        {
            var ln = ps?.LocalNetwork ?? "unknown";
            panel.Children.Add(StaticRow("로컬 네트워크", ln == "verified", PermKo(ln)));
        }
        return panel;
    }

    /// <summary>
    /// Any value outside the four listed, including "unknown", falls through to the default label.
    /// </summary>
    private static string PermKo(string v) => v switch
    {
        "granted" => "허용됨",
        "denied" => "거부됨",
        "verified" => "확인됨",
        "requested" => "요청됨(대기)",
        _ => "알 수 없음"
    };

    /// <summary>
    /// This reuses the live row and sets it at once, so static rows never show the pending state.
    /// </summary>
    private Control StaticRow(string label, bool ok, string detail)
    {
        var (view, set) = RowLive(label);
        set(ok, detail);
        return view;
    }

    private Control Footer()
    {
        // "다시 검사하기" (Primary, width 116) — 오른쪽
        _rerun = Btn("다시 검사하기", primary: true);
        _rerun.Width = 116;
        // The handler calls RunAsync directly, bypassing the _ran guard. RunAsync itself disables
        // this button while the printer list loads.
        _rerun.Click += async (_, _) => await RunAsync();

        // "로그 폴더 열기" (Secondary, width 119) — 왼쪽
        var openLogs = Btn("로그 폴더 열기", primary: false);
        openLogs.Width = 119;
        openLogs.Click += (_, _) => ShellFolder.Open(AgentPaths.LogDirectory);

        // 버튼 사이 gap=12, 오른쪽 정렬, padding-right=24, 가운데 정렬
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 24, 0),
            Children = { openLogs, _rerun! }
        };
    }

    /// <summary>12,229: 화면 좌측 24px 컨테이너 기준 "장애진단" 제목.</summary>
    private static Control HeaderBlock()
    {
        var panel = new StackPanel { Spacing = 0 };
        panel.Children.Add(new TextBlock
        {
            Text = "장애진단",
            FontSize = 28,
            FontWeight = FontWeight.Medium,
            Foreground = BlackTxt,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "현재 PC 서비스와 복합기 연결 상태를 점검합니다.",
            FontSize = 14,
            FontWeight = FontWeight.Light,
            Foreground = BlackTxt,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });
        return panel;
    }

    /// <summary>회색 섹션 래퍼 카드 (Gray2, border 0.5)</summary>
    private static Control StatusCard(string title, Control body) => new Border
    {
        Height = 105,
        Background = Gray2,
        BorderBrush = Gray2, BorderThickness = new Thickness(0.5),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(16, 16, 16, 12),
        Child = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeight.Medium, FontSize = 18, Foreground = BlackTxt },
                body
            }
        }
    };

    /// <summary>버튼 — primary=흰 글자, secondary=Gray7Txt 글자</summary>
    private static Button Btn(string text, bool primary)
    {
        var b = new Button
        {
            Content = new TextBlock
                { Text = text, FontSize = 16, FontWeight = FontWeight.Medium,
                  Foreground = primary ? Brushes.White : Gray7Txt },
            Height = 35,
            Padding = new Thickness(20, 0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Styling comes from the App helpers. In the secondary branch the foreground is set after
        // the helper runs, so it overrides whatever the helper chose.
        if (primary)
        {
            App.ConfigurePrimaryAction(b);
        }
        else
        {
            App.ConfigureSecondaryAction(b);
            // 창 배경(Gray1) 위 본문은 기존 명도(Gray7Txt) 유지
            b.Foreground = Gray7Txt;
        }
        return b;
    }
}
