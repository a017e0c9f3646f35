using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PriraRix.Common.Printing;

namespace PriraRix.Client.DesktopApp.Behaviors;

/// <summary>
/// 인쇄인터페이스 설정창의 프린터 이름 입력창(<c>printerNameInput</c>)만 대상으로
/// 허용하지 않는 문자(<see cref="PrinterNameRules.IsAllowedChar"/> 밖의 문자)가 들어오면
/// 화면에는 안 보이게 + 등록에도 안 나가도록 막는다.
/// 다른 입력창은 손대지 않는다.
/// </summary>
public static class BlockedCharactersBehavior
{
    private const string TargetClass = "printerNameInput";

    // TextBox 마다 붙이는 상태. ConditionalWeakTable 이라 TextBox 가 사라지면 같이 회수된다.
    private sealed class Holder
    {
        public bool Reverting;
        public string LastGood = "";
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, Holder> State = new();

    static BlockedCharactersBehavior()
    {
        InputElement.TextInputEvent.AddClassHandler<TextBox>(OnTextInput, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        TextBox.TextChangedEvent.AddClassHandler<TextBox>(OnTextChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        InputElement.GotFocusEvent.AddClassHandler<TextBox>(OnGotFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>정적 생성자 등록을 확실히 일으키려고 앱 시작 시 호출한다.</summary>
    public static void EnsureInstalled() { }

    // 한글 조합 중(문자 치환): TextChange 없이 Text 를 바꾸면 커서가 매 키마다 맨 앞으로 튄다.
    // 그래서 포커스를 받을 때 직전값을 잡아두고, 이후로는 TextChanged 에서 거부할 때만 되돌린다.
    private static void OnGotFocus(TextBox tb, RoutedEventArgs e)
    {
        if (!tb.Classes.Contains(TargetClass))
        {
            return;
        }
        State.GetOrCreateValue(tb).LastGood = tb.Text ?? "";
    }

    private static void OnTextInput(TextBox tb, TextInputEventArgs e)
    {
        if (!tb.Classes.Contains(TargetClass))
        {
            return;
        }
        if (string.IsNullOrEmpty(e.Text))
        {
            return;
        }
        string s = e.Text!;
        for (int i = 0; i < s.Length; i++)
        {
            if (!PrinterNameRules.IsAllowedChar(s[i]))
            {
                e.Handled = true;
                return;
            }
        }
    }

    private static void OnTextChanged(TextBox tb, TextChangedEventArgs e)
    {
        if (!tb.Classes.Contains(TargetClass))
        {
            return;
        }
        Holder h = State.GetOrCreateValue(tb);
        if (h.Reverting)
        {
            h.Reverting = false;
            return;
        }
        string cur = tb.Text ?? "";
        if (!PrinterNameRules.ContainsBlocked(cur))
        {
            h.LastGood = cur;
            return;
        }
        h.Reverting = true;
        tb.Text = h.LastGood;
    }
}
