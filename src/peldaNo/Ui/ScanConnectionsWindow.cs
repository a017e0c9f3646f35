/*
 * Shows one card per device whose scan address-book entry is checked against the laptop's current
 * local IP, lets the user point that entry at the new IP or turn it off, and offers a choice of
 * how IP-change notifications behave. The constructor builds the fixed layout and subscribes to
 * AgentRuntimeStatus.ScanStateChanged. The first Opened event triggers Refresh, which rebuilds the
 * cards from ManagedDeviceStore.ScanIpManaged() and then posts a height adjustment for the list.
 * Card buttons route AgentRuntimeStatus request delegates through RunChangeWithBusyAsync. That
 * method sets the shared _busy flag, shows the overlay and refreshes when done, and while _busy is
 * set, further clicks and state-change notifications are ignored.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using LoadingIndicators.Avalonia;
using PriraRix.Common.Agent;
using PriraRix.Common.Devices;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// 스캔 주소록을 설정한 복합기가 지금 이 노트북 IP를 가리키는지 보여 주는 창. 노트북은 에이전트를
/// 띄운 채 이동하니 창을 열 때 Refresh로 네트워크를 다시 본다.
/// 상태 라벨은 "정상"(파랑)·"주소 변경 필요"(주황)·"연결 안 됨"(회색) 셋뿐.
/// </summary>
public sealed class ScanConnectionsWindow : Window
{
    /// <summary>
    /// Base value for the list-host height used by ApplyListHostHeight when there is more than one
    /// card.
    /// </summary>
    private const double NotifyTitleOffsetYMany = 437;

    private readonly ListBox _list;
    private readonly Border _listHost;
    private readonly StackPanel _header;
    private readonly Border _busyOverlay;
    private readonly TextBlock _busyTitle;
    /// <summary>
    /// Set only for the duration of RunChangeWithBusyAsync. Card buttons, the OK button and
    /// OnScanStateChanged all check it, so only one change or disable runs at a time and the list
    /// is not rebuilt under it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Read by the lambdas that Refresh posts, at the time they run rather than when they are
    /// posted, so if Refresh runs twice before they execute, both apply the latest count.
    /// </summary>
    private int _lastScanDeviceCount;

    /// <summary>
    /// When true, Refresh shows two fixed sample cards instead of reading the device store, and
    /// their actions do nothing apart from the preview dialog.
    /// </summary>
    public static bool UseIpChangePreview = false;

    /// <summary>
    /// Brushes are static, so every window instance shares the same brush objects.
    /// </summary>
    private static readonly IBrush Gray1 = B("#FAFAFA");
    private static readonly IBrush Gray2 = B("#F5F5F5");
    private static readonly IBrush Gray4Line = B("#E0E0E0");
    private static readonly IBrush Gray5Ring = B("#BDBDBD");
    private static readonly IBrush Gray7Txt = B("#757575");
    private static readonly IBrush Gray8Txt = B("#616161");
    private static readonly IBrush Gray9Txt = B("#424242");
    private static readonly IBrush Gray10Fill = B("#212121");
    private static readonly IBrush CylarelBlue = B("#2870FF");
    private static readonly IBrush BlackTxt = B("#000000");
    private static readonly IBrush AmberWarn = B("#DF6400");
    private static readonly IBrush OffFill = B("#9E9E9E");
    /// <summary>
    /// The eight-digit form carries an alpha channel first, so this scrim is translucent and the
    /// window stays faintly visible behind the busy card.
    /// </summary>
    private static readonly IBrush ScrimBg = B("#80000000");

    /// <summary>
    /// Color.Parse throws on malformed text, so a bad literal here would fail when the type is
    /// initialized.
    /// </summary>
    private static SolidColorBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    public ScanConnectionsWindow()
    {
        Title = "스캔 연결 상태 확인";
        Width = 560;
        Height = 660;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Gray1;
        Icon = AppIcons.Window();

        // The items panel is a plain StackPanel with 10 px spacing, so the cards stack with a
        // fixed gap and no virtualization.
        _list = new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Spacing = 10 }),
        };
        // Removes the default item padding, margin and background so that each card Border fully
        // controls its own look.
        _list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            },
        });
        // The cards are not meant to be selectable. Any selection is cleared at once, so no
        // selection highlight stays on a card.
        _list.SelectionChanged += (_, _) => _list.SelectedIndex = -1;

        _listHost = new Border
        {
            Margin = new Thickness(0, 18, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = _list,
        };

        _header = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = "스캔 연결 상태 확인", FontSize = 28, FontWeight = FontWeight.Medium, Foreground = BlackTxt },
                new TextBlock
                {
                    Text = "스캔 주소록을 설정한 복합기와 노트북 IP가 바뀌었을 때의 상태입니다.",
                    FontSize = 14, FontWeight = FontWeight.Light, Foreground = Gray9Txt, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 20, 0, 0),
                },
            },
        };

        var notify = new StackPanel
        {
            Children =
            {
                new Border { Height = 1, Background = Gray4Line, Margin = new Thickness(0, 12, 0, 0) },
                NotifySettings(),
            },
        };

        // Three Auto rows: header, card list, then the notification settings. The list host's
        // height therefore pushes the settings section down unless ApplyListHostHeight caps it.
        var body = new Grid
        {
            Margin = new Thickness(24, 26, 24, 0),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        };
        Grid.SetRow(_header, 0);
        Grid.SetRow(_listHost, 1);
        Grid.SetRow(notify, 2);
        body.Children.Add(_header);
        body.Children.Add(_listHost);
        body.Children.Add(notify);

        var ok = new Button
        {
            Content = new TextBlock { Text = "확인", FontSize = 16, FontWeight = FontWeight.Medium, Foreground = Brushes.White },
            Background = CylarelBlue,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Width = 65,
            Height = 35,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 24, 20),
        };
        // The custom Background and Foreground set above are applied before the shared
        // primary-action configuration runs.
        App.ConfigurePrimaryAction(ok);
        ok.Click += (_, _) =>
        {
            // While a change or disable is running, clicking OK does nothing, so the window cannot
            // be closed mid-operation from this button.
            if (!_busy)
            {
                Close();
            }
        };

        var footer = new Border { Height = 63, Background = Gray1, Child = ok };

        // The body takes the remaining space and the footer keeps its own 63 px height at the
        // bottom.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        Grid.SetRow(body, 0);
        Grid.SetRow(footer, 1);
        root.Children.Add(body);
        root.Children.Add(footer);

        _busyTitle = new TextBlock
        {
            Text = "스캔 주소를 변경하고 있습니다…",
            FontSize = 16, FontWeight = FontWeight.Medium, Foreground = BlackTxt,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The title TextBlock is kept in a field so RunChangeWithBusyAsync can swap the message
        // between "changing" and "disabling".
        _busyOverlay = BuildBusyOverlay(_busyTitle);

        // The overlay is the later child of the Panel, so it draws over the whole layout and, once
        // visible, receives pointer input instead of the cards and buttons beneath it.
        Content = new Panel { Children = { root, _busyOverlay } };

        // ScanStateChanged is static. Without the matching unsubscribe on Closed, the event would
        // keep this closed window alive and keep posting Refresh to it.
        AgentRuntimeStatus.ScanStateChanged += OnScanStateChanged;
        Closed += (_, _) => AgentRuntimeStatus.ScanStateChanged -= OnScanStateChanged;
        // Loading is deferred to the first Opened event rather than done in the constructor.
        Opened += OnFirstOpened;
    }

    private void OnFirstOpened(object? sender, EventArgs e)
    {
        // The handler detaches itself, so later Opened events do not trigger another automatic
        // refresh. Later refreshes come from state changes or finished actions.
        Opened -= OnFirstOpened;
        Refresh();
    }

    public void Refresh()
    {
        // Refresh always rebuilds every card from scratch. Button labels changed during an action
        // (such as "변경 중…") are discarded here, not reset one by one.
        _list.Items.Clear();

        // 스크린샷/디자인 미리보기
        if (UseIpChangePreview)
        {
            // The first sample card needs a change and has a candidate IP, so it shows the hint
            // and both buttons, and its change action opens the preview dialog. The second card is
            // forced to the OK state and shows only the disable button.
            _list.Items.Add(BuildDeviceCard("Cylarel D500", "172.31.1.35", "노트북-사용자 · WEBDAV", "10.0.0.55", true, "192.168.1.24",
                OpenPreviewChangeDialog, () => Task.CompletedTask, false));
            _list.Items.Add(BuildDeviceCard("Cylarel CM3091", "172.31.1.40", "노트북-사용자 · SFTP", "192.168.1.24", false, null,
                null, () => Task.CompletedTask, true));
            _lastScanDeviceCount = 2;
            // Posted rather than called directly, so the height is applied after the current UI
            // work, when the header has a better chance of having been measured.
            Dispatcher.UIThread.Post(() => ApplyListHostHeight(_lastScanDeviceCount));
            return;
        }

        // Each returned device becomes one card. An empty result shows a single placeholder card
        // instead.
        var devices = ManagedDeviceStore.ScanIpManaged();

        // The placeholder is sized like a card at 512×115 and still goes through
        // ApplyListHostHeight with a count of 0, so the host sizes to its content.
        if (devices.Count == 0)
        {
            _list.Items.Add(new Border
            {
                Width = 512, Height = 115,
                Background = Gray2, BorderBrush = Gray2, BorderThickness = new Thickness(0.5), CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Text = "연결된 복합기가 없습니다.", FontSize = 16, FontWeight = FontWeight.Medium, Foreground = BlackTxt, TextAlignment = TextAlignment.Center },
                        new TextBlock { Text = "스캔 주소록을 설정한 복합기가 여기에 표시됩니다.", FontSize = 14, FontWeight = FontWeight.Light, Foreground = Gray7Txt, TextAlignment = TextAlignment.Center },
                    },
                },
            });
            _lastScanDeviceCount = 0;
            Dispatcher.UIThread.Post(() => ApplyListHostHeight(_lastScanDeviceCount));
            return;
        }

        foreach (var dev in devices)
        {
            _list.Items.Add(DeviceCard(dev));
        }

        // Stores the count before posting so the deferred height calculation uses the number of
        // cards actually added.
        _lastScanDeviceCount = devices.Count;
        Dispatcher.UIThread.Post(() => ApplyListHostHeight(_lastScanDeviceCount));
    }

    /// <summary>미리보기용: 로딩 표시 중 800ms 기다렸다가 스캔 주소 변경 창을 띄운다.</summary>
    private async Task OpenPreviewChangeDialog()
    {
        // The 800 ms pause keeps the busy overlay visible long enough to be seen in previews.
        // ConfigureAwait(true) resumes on the UI thread, which the dialog creation below needs.
        await Task.Delay(800).ConfigureAwait(true);
        var dialog = new ScanChangeDialog("Cylarel D500", "192.168.1.24");
        dialog.Show();
        dialog.Activate();
        // The busy state lasts until the dialog's Result task completes, because
        // RunChangeWithBusyAsync awaits this whole method.
        await dialog.Result.ConfigureAwait(true);
    }

    // AgentRuntimeStatus.ScanStateChanged 구독(창 열림 동안만 — 닫을 때 해제).
    private void OnScanStateChanged()
    {
        // Notifications that arrive while busy are dropped rather than queued.
        // RunChangeWithBusyAsync calls Refresh itself when it finishes, so the list still catches
        // up.
        if (_busy)
        {
            return; // 사용자 작업(변경·스캔 해제) 도는 중엔 다시 그리지 않는다 — 끝난 뒤 Refresh.
        }
        // The event may be raised off the UI thread, so Refresh is posted to the dispatcher
        // instead of being called in place.
        Dispatcher.UIThread.Post(Refresh);
    }

    private void ApplyListHostHeight(int deviceCount)
    {
        // With zero or one card, NaN lets the host size to its content instead of a fixed height.
        if (deviceCount <= 1)
        {
            _listHost.Height = double.NaN;
            return;
        }

        // 열기 직후라 Header 측정이 덜 됐을 수 있다.
        double headerHeight = _header.Bounds.Height > 0 ? _header.Bounds.Height : 68;

        // The 26 and 18 match the body's and the list host's top margins. With the 68 px fallback
        // header, the result is 437 − 26 − 68 − 18 − 45 = 280 px for the list host.
        double h = NotifyTitleOffsetYMany - 26 - headerHeight - 18 - 45;
        // Clamps the height to 146 px, the same height as a compact card, so at least one card's
        // worth of space remains even if the header is very tall.
        if (h < 146)
        {
            h = 146;
        }

        _listHost.Height = h;
    }

    /// <summary>
    /// Builds the hidden overlay once: a translucent scrim with a centered white card holding the
    /// spinner, the given title and a fixed wait message.
    /// </summary>
    private static Border BuildBusyOverlay(TextBlock title)
    {
        var spinner = new LoadingIndicator
        {
            Mode = LoadingIndicatorMode.Wave,
            Width = 28,
            Height = 28,
            SpeedRatio = 1.3,
            Foreground = CylarelBlue,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var card = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(28, 24),
            MinWidth = 260,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    spinner,
                    title,
                    new TextBlock
                    {
                        Text = "작업이 끝날 때까지 잠시만 기다려 주세요.",
                        FontSize = 13, FontWeight = FontWeight.Light, Foreground = Gray7Txt,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                },
            },
        };

        // The overlay starts hidden. Because it is hit-testable and has a background, showing it
        // blocks pointer input to everything beneath it.
        return new Border
        {
            Background = ScrimBg,
            IsVisible = false,
            IsHitTestVisible = true,
            Child = card,
        };
    }

    /// <summary>
    /// Runs one card action with the overlay shown, and ignores the call if another action is
    /// already running.
    /// </summary>
    private async Task RunChangeWithBusyAsync(Func<Task> work, string busyMessage = "스캔 주소를 변경하고 있습니다…")
    {
        if (_busy)
        {
            return;
        }

        // The flag is set before anything is awaited, so a second click that arrives during the
        // await sees _busy and returns.
        _busy = true;
        _busyTitle.Text = busyMessage;
        _busyOverlay.IsVisible = true;
        try
        {
            // ConfigureAwait(true) brings execution back to the UI thread, so the finally block
            // can safely touch controls.
            await work().ConfigureAwait(true);
        }
        finally
        {
            // Runs even if the work throws: the overlay is hidden, the flag is cleared and the
            // list is rebuilt either way, so the window never stays locked.
            _busyOverlay.IsVisible = false;
            _busy = false;
            // Refresh runs after _busy is cleared, so new cards and later state-change
            // notifications work normally again.
            Refresh();
        }
    }

    private Control DeviceCard(ManagedDevice dev)
    {
        // Missing values fall back to a generic label or "-", so a card never shows an empty
        // field.
        string model = !string.IsNullOrWhiteSpace(dev.Identity.Model) ? dev.Identity.Model : "복합기";
        string mfpIp = dev.Mfp.LastIp ?? "-";
        string entryName = dev.Scan.Target?.EntryName ?? "-";
        string proto = (dev.Scan.Target?.Proto ?? "").ToUpperInvariant();
        // Prefers the IP the agent recorded as registered, then the raw target value, then "-".
        string registeredIp = dev.Scan.RegisteredLaptopIp ?? dev.Scan.Target?.Value ?? "-";
        // The local address used to reach the device's last known IP is what gets compared with
        // the registered IP.
        string localIp = LocalNetwork.LocalIpToReach(dev.Mfp.LastIp);
        bool ok = !string.IsNullOrWhiteSpace(localIp) && string.Equals(localIp, registeredIp, StringComparison.OrdinalIgnoreCase);
        bool needsChange = !ok && !string.IsNullOrWhiteSpace(localIp);
        string deviceId = dev.DeviceId;

        // A change action exists only when a change is needed. Without one, the card builder never
        // creates the change button for this device.
        Func<Task>? onChangeNow = needsChange
            ? () =>
            {
                // The request delegate is read when the button is clicked, not when the card is
                // built, so a handler set later is still used. If none is set, the action
                // completes at once and the list simply refreshes.
                var request = AgentRuntimeStatus.RequestScanChangeNow;
                return request == null ? Task.CompletedTask : request(deviceId);
            }
            : null;

        // The disable action is always provided, so every real device card gets a disable button
        // in one of the two layouts below.
        Func<Task> onDisable = () =>
        {
            var request = AgentRuntimeStatus.RequestScanDisableNow;
            return request == null ? Task.CompletedTask : request(deviceId);
        };

        return BuildDeviceCard(model, mfpIp, string.IsNullOrEmpty(proto) ? entryName : entryName + " · " + proto, registeredIp,
            needsChange, localIp, onChangeNow, onDisable, ok);
    }

    private Control BuildDeviceCard(string model, string mfpIp, string entryLine, string registeredIp, bool needsChange,
        string? candidate, Func<Task>? onChangeNow, Func<Task>? onDisable, bool forceOk = false)
    {
        // Local factory so the change and disable buttons share one look.
        Button ActionBtn(string label) => new Button
        {
            Content = label,
            FontSize = 12.5,
            FontWeight = FontWeight.Medium,
            Foreground = BlackTxt,
            Background = Gray2,
            BorderBrush = Gray4Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16, 7),
            MinHeight = 32,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };

        string status;
        IBrush statusColor;
        // forceOk takes precedence, so an OK card shows blue even if needsChange were also passed
        // as true.
        if (forceOk)
        {
            statusColor = CylarelBlue;
            status = "정상";
        }
        else if (needsChange)
        {
            statusColor = AmberWarn;
            status = "주소 변경 필요";
        }
        else
        {
            statusColor = OffFill;
            status = "연결 안 됨";
        }

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0),
            Children =
            {
                new TextBlock { Text = model, FontSize = 16, FontWeight = FontWeight.Medium, Foreground = BlackTxt, VerticalAlignment = VerticalAlignment.Center },
                Badge(status, statusColor),
            },
        };

        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 14),
        };
        // The icon sits in the Auto column and the title row in the star column. The negative left
        // margin pulls the icon left of the card padding.
        Grid.SetColumn(titleRow, 1);
        var icon = PrinterIcon();
        icon.Margin = new Thickness(-6.5, 0, 0, 0);
        Grid.SetColumn(icon, 0);
        head.Children.Add(icon);
        head.Children.Add(titleRow);

        var details = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                KeyVal("복합기 IP", mfpIp),
                KeyVal("스캔 주소록", entryLine),
                KeyVal("등록된 노트북 IP", registeredIp),
            },
        };

        var content = new StackPanel { Children = { head, details } };

        // The hint and both buttons appear only when there is a candidate IP to show. Otherwise
        // the card falls back to the single disable button, or to no buttons.
        if (needsChange && !string.IsNullOrWhiteSpace(candidate))
        {
            var change = ActionBtn("지금 변경");
            change.Click += async (_, _) =>
            {
                // A card built without a change action, or a click while another action runs, does
                // nothing.
                if (onChangeNow == null || _busy)
                {
                    return;
                }
                // The button is disabled and relabeled before awaiting, so repeated clicks on this
                // card cannot start the action twice. Refresh then replaces the whole card.
                change.IsEnabled = false;
                change.Content = "변경 중…";
                await RunChangeWithBusyAsync(onChangeNow).ConfigureAwait(true);
            };

            var disable = ActionBtn("사용 안함");
            disable.Click += async (_, _) =>
            {
                if (onDisable == null || _busy)
                {
                    return;
                }
                disable.IsEnabled = false;
                disable.Content = "해제 중…";
                await RunChangeWithBusyAsync(onDisable, "스캔 연결을 해제하고 있습니다…").ConfigureAwait(true);
            };

            var hint = new TextBlock
            {
                Text = "현재 노트북 IP는 " + candidate + "입니다. 복합기 주소록을 새 IP로 바꿔야 스캔 전송이 가능합니다.",
                FontSize = 12, FontWeight = FontWeight.Light, Foreground = AmberWarn, TextWrapping = TextWrapping.Wrap,
            };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { change, disable } };

            content.Children.Add(new StackPanel
            {
                Spacing = 8,
                Margin = new Thickness(0, 10, 0, 0),
                Children = { hint, buttons },
            });
        }
        else if (onDisable != null)
        {
            // This single-button layout is used for OK and not-connected cards. The top margin
            // stands in for the spacing the hint panel gives in the other layout.
            var disable = ActionBtn("사용 안함");
            disable.Margin = new Thickness(0, 10, 0, 0);
            disable.Click += async (_, _) =>
            {
                if (_busy)
                {
                    return;
                }
                disable.IsEnabled = false;
                disable.Content = "해제 중…";
                await RunChangeWithBusyAsync(onDisable, "스캔 연결을 해제하고 있습니다…").ConfigureAwait(true);
            };
            content.Children.Add(disable);
        }

        var card = new Border
        {
            Background = Gray2,
            BorderBrush = Gray2,
            BorderThickness = new Thickness(0.5),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16, 12),
            Child = content,
        };
        // Cards that need a change grow to at least 186 px for the hint and buttons. A card with
        // no actions is fixed at 146 px, the same value ApplyListHostHeight uses as its minimum.
        if (needsChange)
        {
            card.MinHeight = 186;
        }
        else if (onDisable == null)
        {
            card.Height = 146;
        }
        return card;
    }

    private static Control PrinterIcon()
    {
        // The shapes are drawn on a 32×32 canvas, and the Viewbox scales that canvas to the
        // control's size.
        var canvas = new Canvas { Width = 32, Height = 32 };
        canvas.Children.Add(R(7.46094, 25.1221, 17.0765, 2.47844, Gray9Txt));
        canvas.Children.Add(R(7.96094, 17.9385, 16.0761, 7.14112, stroke: BlackTxt));
        canvas.Children.Add(R(7.96094, 10.7705, 16.0761, 7.14112, stroke: BlackTxt));
        canvas.Children.Add(Ln(20.3652, 12.8729, 22.3643, 12.8729, BlackTxt, 0.870351));
        canvas.Children.Add(Ln(18.8691, 12.8729, 19.6188, 12.8729, BlackTxt, 0.870351));
        canvas.Children.Add(Ln(20.3652, 20.3021, 22.3643, 20.3021, BlackTxt, 0.870351));
        canvas.Children.Add(Ln(18.8691, 20.3021, 19.6188, 20.3021, BlackTxt, 0.870351));
        canvas.Children.Add(Pth("M14.999 8.04932H13.999V9.04932H14.999V8.04932ZM24.541 8.04932H25.541V7.04932H24.541V8.04932ZM24.541 11.231V12.231H25.541V11.231H24.541ZM7.46484 11.231H6.46484V12.231H7.46484V11.231ZM7.46484 5.0376V4.0376H6.46484V5.0376H7.46484ZM14.999 5.0376H15.999V4.0376H14.999V5.0376ZM14.999 8.04932V9.04932H24.541V8.04932V7.04932H14.999V8.04932ZM24.541 8.04932H23.541V11.231H24.541H25.541V8.04932H24.541ZM24.541 11.231V10.231H7.46484V11.231V12.231H24.541V11.231ZM7.46484 11.231H8.46484V5.0376H7.46484H6.46484V11.231H7.46484ZM7.46484 5.0376V6.0376H14.999V5.0376V4.0376H7.46484V5.0376ZM14.999 5.0376H13.999V8.04932H14.999H15.999V5.0376H14.999Z", BlackTxt));
        canvas.Children.Add(Pth("M24.0498 6.89355L20.7988 8.0498H17.8145L22.7842 6.28223L22.5781 5.68066L15.918 8.0498H14.5391V7.47852L23.1973 4.39941L24.0498 6.89355Z", BlackTxt));

        return new Viewbox
        {
            Width = 32,
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
            Child = canvas,
        };
    }

    private Control NotifySettings()
    {
        // Preferences are read once here to pick the initially selected row. Clicks re-read them
        // before saving.
        var current = AgentPreferences.Load().ScanNotify;
        // Shared by the two local functions: AddRow fills it, and Select walks it to update every
        // row's ring and dot.
        var rows = new List<(ScanNotifyMode Mode, Ellipse Ring, Ellipse Dot)>();
        // Columns: radio, 12 px gap, title, 64 px gap, description. Row 1 is a 22 px spacer
        // between the two option rows.
        var list = new Grid
        {
            Margin = new Thickness(16, 16, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("Auto,12,Auto,64,*"),
            RowDefinitions = new RowDefinitions("Auto,22,Auto"),
        };

        // Only the row whose mode matches shows its dot and dark ring. A mode with no row leaves
        // all rows unselected.
        void Select(ScanNotifyMode selected)
        {
            foreach (var row in rows)
            {
                bool on = row.Mode == selected;
                row.Ring.Stroke = on ? Gray10Fill : Gray5Ring;
                row.Dot.IsVisible = on;
            }
        }

        void AddRow(int gridRow, string title, string desc, ScanNotifyMode mode)
        {
            var ring = new Ellipse
            {
                Width = 16, Height = 16,
                Stroke = Gray5Ring, StrokeThickness = 0.8, Fill = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            var dot = new Ellipse
            {
                Width = 10, Height = 10,
                Fill = Gray10Fill,
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            var radio = new Grid
            {
                Width = 16, Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Children = { ring, dot },
            };
            var titleText = new TextBlock
            {
                Text = title, FontSize = 16, FontWeight = FontWeight.Medium, Foreground = Gray10Fill,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            var descText = new TextBlock
            {
                Text = desc, FontSize = 16, FontWeight = FontWeight.Light, Foreground = Gray8Txt,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                IsHitTestVisible = false,
            };
            // A transparent background makes the full-width Border hit-testable. It spans all five
            // columns and is added last, and the visuals beneath it ignore hit tests, so a press
            // anywhere on the row lands here.
            var hit = new Border
            {
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                [Grid.RowProperty] = gridRow,
                [Grid.ColumnProperty] = 0,
                [Grid.ColumnSpanProperty] = 5,
            };
            // Handled stops the press from also reaching ancestor handlers.
            hit.PointerPressed += (_, e) =>
            {
                e.Handled = true;
                // The visuals update first, even when the stored value does not change.
                Select(mode);
                // Preferences are reloaded so that only ScanNotify is changed, on top of whatever
                // is currently stored.
                var prefs = AgentPreferences.Load();
                // Re-selecting the current mode neither saves nor asks for re-evaluation.
                if (prefs.ScanNotify == mode)
                {
                    return;
                }
                prefs.ScanNotify = mode;
                prefs.Save();
                // After saving, the agent is asked to re-evaluate scan state, if a handler is
                // registered.
                AgentRuntimeStatus.RequestScanReeval?.Invoke();
            };

            Grid.SetRow(radio, gridRow);
            Grid.SetColumn(radio, 0);
            Grid.SetRow(titleText, gridRow);
            Grid.SetColumn(titleText, 2);
            Grid.SetRow(descText, gridRow);
            Grid.SetColumn(descText, 4);
            list.Children.Add(radio);
            list.Children.Add(titleText);
            list.Children.Add(descText);
            list.Children.Add(hit);
            rows.Add((mode, ring, dot));
        }

        // Grid rows 0 and 2 hold the options, and row 1 is the spacer. Each mode has exactly one
        // row.
        AddRow(0, "변경 즉시 알림", "IP가 바뀌면 약 30초 뒤 바꿀지 물어봐요.", ScanNotifyMode.Immediate);
        AddRow(2, "알리지 않음", "묻지 않고 그대로 둬요.", ScanNotifyMode.Never);
        // Must run after both AddRow calls, because Select only affects rows already in the list.
        Select(current);

        return new StackPanel
        {
            Margin = new Thickness(0, 32, 0, 0),
            Children =
            {
                new TextBlock { Text = "네트워크 변경 시 알림", FontSize = 20, FontWeight = FontWeight.Medium, Foreground = BlackTxt },
                new TextBlock
                {
                    Text = "노트북 IP가 바뀌어 스캔 주소를 바꿔야 할 때 어떻게 할지 선택하세요.",
                    FontSize = 14, FontWeight = FontWeight.Light, Foreground = BlackTxt, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 12, 0, 12),
                },
                list,
            },
        };
    }

    private static Rectangle R(double x, double y, double w, double h, IBrush? fill = null, IBrush? stroke = null, double strokeThickness = 1)
    {
        // Fill and stroke are set only when given, so R(..., stroke: X) draws an outline with no
        // fill. Position is applied through Canvas attached properties, which take effect only
        // inside a Canvas.
        var rect = new Rectangle { Width = w, Height = h };
        if (fill != null)
        {
            rect.Fill = fill;
        }
        if (stroke != null)
        {
            rect.Stroke = stroke;
            rect.StrokeThickness = strokeThickness;
        }
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        return rect;
    }

    private static Line Ln(double x1, double y1, double x2, double y2, IBrush stroke, double thickness)
    {
        // Lines carry their own start and end points, so unlike R they need no Canvas offsets.
        return new Line
        {
            StartPoint = new Point(x1, y1),
            EndPoint = new Point(x2, y2),
            Stroke = stroke,
            StrokeThickness = thickness,
        };
    }

    private static Avalonia.Controls.Shapes.Path Pth(string data, IBrush? fill = null, IBrush? stroke = null, double strokeThickness = 1)
    {
        // Geometry.Parse reads Avalonia's path mini-language and throws on invalid data.
        var path = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(data) };
        if (fill != null)
        {
            path.Fill = fill;
        }
        if (stroke != null)
        {
            path.Stroke = stroke;
            path.StrokeThickness = strokeThickness;
        }
        return path;
    }

    private static Control KeyVal(string k, string v)
    {
        // Fixed 120 px label column, so labels line up across rows and cards. The value wraps
        // within the remaining width.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,*"),
            Children =
            {
                new TextBlock
                {
                    Text = k, FontSize = 14, LineHeight = 16, FontWeight = FontWeight.Medium, Foreground = Gray9Txt,
                    [Grid.ColumnProperty] = 0,
                },
                new TextBlock
                {
                    Text = v, FontSize = 14, LineHeight = 16, FontWeight = FontWeight.Light, Foreground = Gray9Txt,
                    TextWrapping = TextWrapping.Wrap,
                    [Grid.ColumnProperty] = 1,
                },
            },
        };
    }

    private static Control Badge(string text, IBrush color)
    {
        // A solid colored chip with white 10 pt text, used for the card status.
        return new Border
        {
            Background = color,
            Padding = new Thickness(4, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeight.Medium, Foreground = Brushes.White },
        };
    }

    private static Button Btn(string text, bool primary)
    {
        var button = new Button
        {
            Content = text,
            FontSize = 12.5,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16, 7),
            BorderThickness = new Thickness(1),
        };
        if (primary)
        {
            App.ConfigurePrimaryAction(button);
            button.Foreground = Brushes.White;
            button.FontWeight = FontWeight.SemiBold;
        }
        else
        {
            App.ConfigureSecondaryAction(button);
            button.Foreground = Gray9Txt;
        }
        return button;
    }
}
