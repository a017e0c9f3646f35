using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// 자사기(Cylarel) 관리자 로그인이 실패했을 때(비밀번호 변경 추정) 새 관리자 비밀번호를 묻는 창.
/// 마법사의 관리자 비밀번호 대화상자와 같은 문구. 취소·창 닫기는 null.
/// </summary>
public sealed class CylarelPasswordPromptDialog : Window
{
    private readonly TaskCompletionSource<string?> _tcs = new();
    private readonly TextBox _pw;
    private readonly TextBlock _error;
    private bool _answered;

    private static readonly IBrush Gray4Line = B("#E0E0E0");
    private static readonly IBrush Gray7Txt  = B("#757575");
    private static readonly IBrush BlackTxt  = B("#212121");
    private static readonly IBrush DangerTxt = B("#D32F2F");
    private static SolidColorBrush B(string hex) => new(Color.Parse(hex));

    /// <summary>입력한 비밀번호(취소 시 null). 창이 닫힐 때 정해진다.</summary>
    public Task<string?> Result => _tcs.Task;

    public CylarelPasswordPromptDialog(string deviceLabel)
    {
        Title = "관리자 비밀번호";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        CanMinimize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        ShowInTaskbar = true;
        Background = Brushes.White;
        Icon = AppIcons.Window();

        _pw = new TextBox
        {
            PasswordChar = '●',
            PlaceholderText = "관리자 비밀번호",
            FontSize = 16,
            FontWeight = FontWeight.Light,
            BorderBrush = Gray4Line,
        };
        _pw.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Confirm(); e.Handled = true; }
        };
        _error = new TextBlock { FontSize = 12, Foreground = DangerTxt, IsVisible = false, TextWrapping = TextWrapping.Wrap };

        var cancelBtn = Btn("취소", primary: false);
        cancelBtn.Click += (_, _) => Answer(null);
        var okBtn = Btn("확인", primary: true);
        okBtn.Click += (_, _) => Confirm();

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 16),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "관리자 비밀번호를 입력해 주세요.", FontSize = 18, FontWeight = FontWeight.Medium, Foreground = BlackTxt },
                new TextBlock { Text = deviceLabel, FontSize = 14, FontWeight = FontWeight.Light, Foreground = BlackTxt },
                new TextBlock
                {
                    Text = "복합기 관리자 비밀번호가 바뀐 것 같습니다. 스캔 주소록을 갱신하려면 변경된 관리자 비밀번호를 입력해 주세요.",
                    FontSize = 14, FontWeight = FontWeight.Light, Foreground = BlackTxt, TextWrapping = TextWrapping.Wrap
                },
                new StackPanel { Margin = new Thickness(0, 16, 0, 0), Spacing = 4, Children = { _pw, _error } },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 12, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancelBtn, okBtn }
                }
            }
        };

        Opened += (_, _) => _pw.Focus();
        // 제목 표시줄로 닫으면 취소로 본다.
        Closing += (_, _) => Answer(null);
    }

    private void Confirm()
    {
        if (string.IsNullOrEmpty(_pw.Text))
        {
            _error.Text = "비밀번호를 입력해 주세요.";
            _error.IsVisible = true;
            return;
        }
        Answer(_pw.Text);
    }

    private void Answer(string? password)
    {
        if (_answered) return;
        _answered = true;
        _tcs.TrySetResult(password);
        try { Close(); } catch { /* 이미 닫힘 */ }
    }

    private static Button Btn(string text, bool primary)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeight.Medium },
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(20, 7),
            MinWidth = 65,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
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
