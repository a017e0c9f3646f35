/*
 * Applies the Fluent theme and the shared font in Initialize, then, once the framework is ready,
 * keeps the app alive until RequestShutdown and attaches a platform tray entry (an NSStatusItem on
 * macOS, a tray icon on Windows). Each click on that entry runs TogglePopover on the UI thread,
 * which reuses one popover window for the whole process. The static button helpers give buttons
 * their primary or secondary look, with hover state kept in each button's own closure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// 에이전트 GUI(트레이 모드 전용). Avalonia로 macOS 상단 바 + Windows 시스템 트레이 팝오버를 구현.
/// </summary>
public sealed class App : Application
{
    /// <summary>
    /// Created on the first toggle and reused afterwards; if the constructor throws it stays null,
    /// so the next click tries again.
    /// </summary>
    private PopoverWindow? _popover;

    // Avalonia SolidColorBrush는 Opacity(색 0~1) 경로가 어긋나지 않도록 solid brush로 둔다.
    private static readonly IBrush PrimaryAction = new SolidColorBrush(Color.Parse("#2870FF"));
    private static readonly IBrush PrimaryActionHover = new SolidColorBrush(Color.Parse("#004BDF"));
    private static readonly IBrush SecondaryActionHover = new SolidColorBrush(Color.Parse("#F5F5F5"));

    /// <summary>UI 공통 글꼴(임베디드 Freesentation).</summary>
    public static readonly FontFamily FontUI = new("avares://peldaNo/Assets/Fonts#Freesentation, $Default"); // 글꼴 파일이 없으면 시스템 글꼴
    public static readonly FontFamily FontMono = FontUI;

    /// <summary>트레이 GUI를 시작합니다(명시적 종료 전까지 유지).</summary>
    public static void Run(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);

    /// <summary>
    /// Can be called from any thread, because the shutdown is posted to the UI thread; without a
    /// classic desktop lifetime it does nothing.
    /// </summary>
    public static void RequestShutdown()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.Shutdown();
        });
    }

    public static void ConfigurePrimaryAction(Button button)
    {
        // Tracks whether the pointer is inside, so that a release can pick the hover or the normal
        // colour; the hover colour is shown only while the button is enabled.
        var pointerOver = false;
        SetButtonBackground(button, PrimaryAction);
        button.BorderBrush = PrimaryAction;
        button.BorderThickness = new Thickness(0);
        button.PointerEntered += (_, _) => { pointerOver = true; if (button.IsEnabled) SetButtonBackground(button, PrimaryActionHover); };
        button.PointerExited += (_, _) => { pointerOver = false; SetButtonBackground(button, PrimaryAction); };
        button.PointerPressed += (_, _) => SetButtonBackground(button, PrimaryAction);
        // Example: press, drag out, then release; PointerExited has already cleared pointerOver,
        // so the release restores PrimaryAction instead of the hover colour.
        button.PointerReleased += (_, _) => SetButtonBackground(button, pointerOver ? PrimaryActionHover : PrimaryAction);
    }

    public static void ConfigureSecondaryAction(Button button)
    {
        var pointerOver = false;
        button.Background = Brushes.Transparent;
        button.BorderBrush = Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.PointerEntered += (_, _) => { pointerOver = true; if (button.IsEnabled) button.Background = SecondaryActionHover; };
        button.PointerExited += (_, _) => { pointerOver = false; button.Background = Brushes.Transparent; };
        button.PointerPressed += (_, _) => button.Background = Brushes.Transparent;
        button.PointerReleased += (_, _) => button.Background = pointerOver ? SecondaryActionHover : Brushes.Transparent;
    }

    private static void SetButtonBackground(Button button, IBrush background)
    {
        // Avalonia 11 Fluent Button Normal 외형은 ContentPresenter Background에서 드러난다.
        button.Background = background;
        // Only presenters already in the visual tree are reached; before the template is applied,
        // only Button.Background changes.
        foreach (var presenter in button.GetVisualDescendants().OfType<ContentPresenter>())
            presenter.Background = background;
    }

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // Merges the LoadingIndicators resource dictionary into the app resources; the first Uri
        // is the base against which Source is resolved.
        Resources.MergedDictionaries.Add(new Avalonia.Markup.Xaml.Styling.ResourceInclude(new Uri("avares://peldaNo/"))
        {
            Source = new Uri("avares://LoadingIndicators.Avalonia/LoadingIndicators.axaml"),
        });
        Resources["FontUI"] = FontUI;
        Resources["FontMono"] = FontMono;
        // Overrides the key the Fluent theme uses for its default control font, so themed controls
        // fall back to FontUI.
        Resources["ContentControlThemeFontFamily"] = FontUI;
        // The Window style sets the inherited font, and the ForceFamily calls below add a style
        // per control type, so these controls get FontUI even when their theme sets a font of its
        // own.
        Styles.Add(new Style(x => x.OfType<Window>()) { Setters = { new Setter(TextElement.FontFamilyProperty, FontUI) } });
        ForceFamily<TextBlock>();
        ForceFamily<SelectableTextBlock>();
        ForceFamily<TextBox>();
        ForceFamily<Button>();
        ForceFamily<Label>();
        ForceFamily<MenuItem>();
        ForceFamily<ToolTip>();
    }

    private void ForceFamily<T>() where T : Control =>
        Styles.Add(new Style(x => x.OfType<T>()) { Setters = { new Setter(TextElement.FontFamilyProperty, FontUI) } });

    public override void OnFrameworkInitializationCompleted()
    {
        // 창이 모두 닫혀도 앱은 유지 — 명시적 종료(RequestShutdown)로만 닫는다.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        if (OperatingSystem.IsMacOS())
        {
            // 메뉴바 앱은 Dock 아이콘을 숨깁니다.
            MacAppPolicy.HideDockIcon();
            // 상태바 아이콘을 NSStatusItem으로 그림. 클릭 → Toggle.
            MacStatusItem.Create(() =>
            {
                // The try covers only the Post call; TogglePopover catches and logs its own
                // failures when it later runs on the UI thread.
                try
                {
                    // 이 콜백은 AppKit(NSStatusItem) 핸들러에서 옴 — Avalonia 제어 컨텍스트가 아님.
                    // Avalonia(UI) 스레드로 마샬한 뒤 토글한다.
                    Dispatcher.UIThread.Post(TogglePopover);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[Agent.UI] post toggle 실패: {ex}");
                }
            });
        }
        else if (OperatingSystem.IsWindows())
        {
            // Windows gets the App instance as well as the click callback, and the callback is
            // passed directly rather than posted like the macOS one.
            WinTrayIcon.Create(this, TogglePopover);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void TogglePopover()
    {
        Console.WriteLine("[Agent.UI] TogglePopover");
        try
        {
            if (_popover == null)
            {
                Console.WriteLine("[Agent.UI] PopoverWindow 생성 시작");
                _popover = new PopoverWindow();
                Console.WriteLine("[Agent.UI] PopoverWindow 생성 완료");
            }
            // Every click calls Toggle on the same window, so showing or hiding it is decided
            // inside PopoverWindow.
            _popover.Toggle();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Agent.UI] TogglePopover 실패: {ex}");
        }
    }
}
