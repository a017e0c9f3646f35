/*
 * Switches a splash window between a loading state and an error state by finding named controls
 * from its markup and changing their text, colour and visibility. ShowError hides the progress
 * bar, shows retry and exit buttons and makes the window taller. ResetToLoading restores the
 * loading texts, the progress bar and the smaller height. The button row is built once and kept in
 * a field, so either method can be called in any order and repeated.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace PriraRix.Client.DesktopApp.Views;

public partial class SplashWindow : Window
{
    /// <summary>
    /// Built on the first ShowError call and only hidden or shown after that, so the row is never
    /// added to the panel twice.
    /// </summary>
    private StackPanel? _errorRow;

    public SplashWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Looks up a brush for the current theme variant. If the key is missing or holds something
    /// other than a brush, it parses the fallback hex colour into a new solid brush.
    /// </summary>
    private IBrush ThemeBrush(string key, string fallback)
    {
        if (this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b)
            return b;
        return new SolidColorBrush(Color.Parse(fallback));
    }

    /// <summary>
    /// If a named control is not found, this method and the others skip it without error.
    /// </summary>
    public void SetStatus(string text)
    {
        var status = this.FindControl<TextBlock>("StatusText");
        if (status != null) status.Text = text;
    }

    public void ShowError(string message, Action onRetry, Action onExit)
    {
        var title = this.FindControl<TextBlock>("TitleText");
        if (title != null) title.Text = "준비에 실패했습니다";
        var status = this.FindControl<TextBlock>("StatusText");
        if (status != null)
        {
            status.Text = message;
            status.Foreground = ThemeBrush("BrushDangerStrong", "#B91C1C");
        }

        var progress = this.FindControl<ProgressBar>("Progress");
        if (progress != null) progress.IsVisible = false;

        var panel = this.FindControl<StackPanel>("Panel");
        if (panel != null)
        {
            // The callbacks are wired only on the first call. Later calls reuse the existing
            // buttons, so the onRetry and onExit passed in those calls are never attached.
            if (_errorRow == null)
            {
                var retry = new Button { Content = "다시 시도", MinWidth = 92, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
                retry.Click += (_, _) => onRetry();
                var exit = new Button { Content = "종료", MinWidth = 92, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
                exit.Click += (_, _) => onExit();
                _errorRow = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Margin = new Avalonia.Thickness(0, 4, 0, 0)
                };
                _errorRow.Children.Add(retry);
                _errorRow.Children.Add(exit);
                panel.Children.Add(_errorRow);
            }
            _errorRow.IsVisible = true;
        }

        // The height goes from 220 to 260 to make room for the button row, and ResetToLoading sets
        // it back to 220.
        Height = 260;
    }

    public void ResetToLoading()
    {
        var title = this.FindControl<TextBlock>("TitleText");
        if (title != null) title.Text = "노바 커넥트 실행 준비 중입니다.";
        var status = this.FindControl<TextBlock>("StatusText");
        if (status != null)
        {
            status.Text = "기본 드라이버를 확인하고 있습니다.";
            status.Foreground = ThemeBrush("BrushGray7", "#757575");
        }
        var progress = this.FindControl<ProgressBar>("Progress");
        if (progress != null) progress.IsVisible = true;
        if (_errorRow != null) _errorRow.IsVisible = false;
        Height = 220;
    }
}
