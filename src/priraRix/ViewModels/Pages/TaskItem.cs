/*
 * Observable row for one step task: its status string drives display text, state flags and text
 * brush, while failure count and retry flags decide the failure button.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PriraRix.Client.DesktopApp.ViewModels.Pages;

/// <summary>단계별 작업 항목.</summary>
public partial class TaskItem : ObservableObject
{
    public TaskItem(string label) => Label = label;
    public string Label { get; }
    public string? PhaseGroupKey { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FailureLabel), nameof(ShowFailButton))]
    private int _failureCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFailButton))]
    private bool _isRetryingSelf;

    [ObservableProperty]
    private bool _isBlockedByOtherRetry;

    public string FailureLabel => $"실패 {FailureCount}건 보기";
    /// <summary>
    /// Hidden while this task itself is retrying, even if failures remain.
    /// </summary>
    public bool ShowFailButton => FailureCount > 0 && !IsRetryingSelf;

    /// <summary>
    /// Any status besides the four known strings shows pending text but sets none of the four
    /// flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(RightText))]
    [NotifyPropertyChangedFor(nameof(IsPending), nameof(IsRunning), nameof(IsDone), nameof(IsError))]
    [NotifyPropertyChangedFor(nameof(TextColor))]
    private string _status = "pending";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RightText))]
    private string _detail = "";

    public string StatusText =>
        Status switch { "running" => "진행 중…", "done" => "완료", "error" => "실패", _ => "대기 중" };

    /// <summary>
    /// A non-empty Detail replaces the status text; an empty one shows StatusText.
    /// </summary>
    public string RightText => string.IsNullOrEmpty(Detail) ? StatusText : Detail;

    public bool IsPending => Status == "pending";
    public bool IsRunning => Status == "running";
    public bool IsDone    => Status == "done";
    public bool IsError   => Status == "error";

    public Avalonia.Media.IBrush TextColor =>
        Brush(IsPending ? "BrushGray5" : "BrushGray10");

    /// <summary>
    /// Resolves the key for the current theme variant, falling back to transparent without an
    /// application or a matching brush.
    /// </summary>
    private static Avalonia.Media.IBrush Brush(string key)
    {
        if (Avalonia.Application.Current is { } app &&
            app.TryGetResource(key, app.ActualThemeVariant, out var r) &&
            r is Avalonia.Media.IBrush b) return b;
        return Avalonia.Media.Brushes.Transparent;
    }
}
