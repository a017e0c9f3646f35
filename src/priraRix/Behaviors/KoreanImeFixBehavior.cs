using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace PriraRix.Client.DesktopApp.Behaviors;

/// <summary>
/// 한글 조합(composition) 회피: TextBox 에 포커스가 들어오면 다음 이벤트 루프 사이클에서 포커스를 다시 맞춘다.
/// TextBox 클래스 핸들러로 모든 TextBox 에 적용된다(전역 1회 등록).
/// </summary>
public static class KoreanImeFixBehavior
{
    /// <summary>앱 시작 시 1회 호출. 모든 TextBox GotFocus 에 핸들러를 건다.</summary>
    public static void InstallGlobalHandler()
    {
        // A class handler covers every TextBox, including ones created later, without per-control
        // attachment.
        InputElement.GotFocusEvent.AddClassHandler<TextBox>(OnGotFocus);
    }

    private static void OnGotFocus(TextBox tb, RoutedEventArgs e)
    {
        // 한 틱 미룬다(Background 우선순위). 아직 포커스를 가지고 있으면 한 번 더 포커스를 준다.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // Skip when focus moved elsewhere during the deferred tick, so the refocus never
                // pulls focus back from another control.
                if (tb.IsFocused)
                {
                    tb.Focus();
                }
            }
            catch
            {
                // 닫히는 도중 등 예외 무시
            }
        }, DispatcherPriority.Background);
    }
}
