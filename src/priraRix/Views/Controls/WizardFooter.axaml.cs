/*
 * A wizard footer control exposing previous, reset and next actions as Avalonia styled properties,
 * so a parent view can bind or style their labels, visibility, enabled state and commands. Each
 * property pairs a static registration, which fixes its type and default for every instance, with
 * a CLR wrapper that reads and writes through GetValue and SetValue. InitializeComponent loads the
 * control's markup.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;

namespace PriraRix.Client.DesktopApp.Views.Controls;

/// <summary>
/// 다음/이전/초기화 버튼을 한 줄에 표시. 라벨/표시여부/활성은 바인딩으로 제어.
/// </summary>
public partial class WizardFooter : UserControl
{
    public WizardFooter()
    {
        // InitializeComponent has to run in the constructor so the control's content is built from
        // its markup before it is shown.
        InitializeComponent();
    }

    /// <summary>
    /// If nothing binds or sets NextLabel, it reads as the default given here.
    /// </summary>
    public static readonly StyledProperty<string> NextLabelProperty =
        AvaloniaProperty.Register<WizardFooter, string>(nameof(NextLabel), "다음");

    public string NextLabel
    {
        // The wrapper only forwards to the property system, so bindings and styles that set
        // NextLabelProperty directly still show up through this getter.
        get => GetValue(NextLabelProperty);
        set => SetValue(NextLabelProperty, value);
    }

    public static readonly StyledProperty<string> PrevLabelProperty =
        AvaloniaProperty.Register<WizardFooter, string>(nameof(PrevLabel), "이전");

    public string PrevLabel
    {
        get => GetValue(PrevLabelProperty);
        set => SetValue(PrevLabelProperty, value);
    }

    /// <summary>
    /// All five boolean properties default to true, so a footer with nothing bound has every flag
    /// on.
    /// </summary>
    public static readonly StyledProperty<bool> ShowPrevProperty =
        AvaloniaProperty.Register<WizardFooter, bool>(nameof(ShowPrev), true);

    public bool ShowPrev
    {
        get => GetValue(ShowPrevProperty);
        set => SetValue(ShowPrevProperty, value);
    }

    public static readonly StyledProperty<bool> ShowResetProperty =
        AvaloniaProperty.Register<WizardFooter, bool>(nameof(ShowReset), true);

    public bool ShowReset
    {
        get => GetValue(ShowResetProperty);
        set => SetValue(ShowResetProperty, value);
    }

    public static readonly StyledProperty<bool> ShowNextProperty =
        AvaloniaProperty.Register<WizardFooter, bool>(nameof(ShowNext), true);

    public bool ShowNext
    {
        get => GetValue(ShowNextProperty);
        set => SetValue(ShowNextProperty, value);
    }

    public static readonly StyledProperty<bool> NextEnabledProperty =
        AvaloniaProperty.Register<WizardFooter, bool>(nameof(NextEnabled), true);

    public bool NextEnabled
    {
        get => GetValue(NextEnabledProperty);
        set => SetValue(NextEnabledProperty, value);
    }

    public static readonly StyledProperty<bool> ShowNextArrowProperty =
        AvaloniaProperty.Register<WizardFooter, bool>(nameof(ShowNextArrow), true);

    public bool ShowNextArrow
    {
        get => GetValue(ShowNextArrowProperty);
        set => SetValue(ShowNextArrowProperty, value);
    }

    /// <summary>
    /// The three command properties register no default, so each stays null until a command is
    /// bound or assigned.
    /// </summary>
    public static readonly StyledProperty<ICommand?> NextCommandProperty =
        AvaloniaProperty.Register<WizardFooter, ICommand?>(nameof(NextCommand));

    public ICommand? NextCommand
    {
        get => GetValue(NextCommandProperty);
        set => SetValue(NextCommandProperty, value);
    }

    public static readonly StyledProperty<ICommand?> PrevCommandProperty =
        AvaloniaProperty.Register<WizardFooter, ICommand?>(nameof(PrevCommand));

    public ICommand? PrevCommand
    {
        get => GetValue(PrevCommandProperty);
        set => SetValue(PrevCommandProperty, value);
    }

    /// <summary>
    /// ResetCommand is independent of ShowReset: hiding the reset action leaves the bound command
    /// in place.
    /// </summary>
    public static readonly StyledProperty<ICommand?> ResetCommandProperty =
        AvaloniaProperty.Register<WizardFooter, ICommand?>(nameof(ResetCommand));

    public ICommand? ResetCommand
    {
        get => GetValue(ResetCommandProperty);
        set => SetValue(ResetCommandProperty, value);
    }
}
