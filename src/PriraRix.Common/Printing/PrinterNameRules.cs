using System.Text;

namespace PriraRix.Common.Printing;

/// <summary>
/// 프린터 이름·설치/수정 입력값 공통 — 허용 문자, 최대 길이, 비교 키.
/// </summary>
public static class PrinterNameRules
{
    /// <summary>허용하지 않는 기호 (팝업 확인 문구와 1:1)</summary>
    public const string BlockedChars = "!%&^|`~$*=[]{};:'\",<>?\\";

    /// <summary>허용 불가 문자 안내 (항상 동일)</summary>
    public const string BlockedCharsErrorMessage =
        "프린터 이름에는 @ # ( ) - _ + / . 및 한글·공백·영숫자만 사용할 수 있습니다.";

    public const int MaxLength = 30;
    public static readonly string TooLongErrorMessage = $"프린터 이름은 {MaxLength}자를 넘을 수 없습니다.";

    /// <summary>
    /// Allows ASCII letters and digits, space, nine listed symbols, precomposed Hangul syllables,
    /// Hangul Jamo and compatibility Jamo. Tabs, accented Latin and other scripts are rejected.
    /// </summary>
    public static bool IsAllowedChar(char c)
    {
        if (c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9')
            return true;

        if (c == ' ')
            return true;

        if (c is '@' or '#' or '(' or ')' or '-' or '_' or '+' or '/' or '.')
            return true;

        if (c is >= '\uAC00' and <= '\uD7A3')
            return true;

        if (c is >= '\u1100' and <= '\u11FF')
            return true;

        return c is >= '\u3131' and <= '\u318E';
    }

    public static bool ContainsBlocked(string? text)
    {
        // Null or empty text reports no blocked character.
        if (string.IsNullOrEmpty(text)) return false;
        foreach (var c in text)
        {
            if (!IsAllowedChar(c)) return true;
        }
        return false;
    }

    /// <summary>
    /// Length is counted in UTF-16 units, and null or empty text is never too long.
    /// </summary>
    public static bool TooLong(string? text)
        => !string.IsNullOrEmpty(text) && text.Length > MaxLength;

    /// <summary>
    /// 프린터 1차 검증용 — 앞뒤 공백 제거, 연속 공백(탭·개행 포함) 하나로 통일.
    /// 리스트 필터 등 다른 경로에서는 <see cref="DisplayCompareKey"/>를 쓰세요.
    /// </summary>
    public static string CompareKey(string? name) => DisplayCompareKey(name);

    /// <summary>
    /// 리스트에 보이는 표시명 중복 판단용 — 트림 + 연속 공백 하나.
    /// 공백만 다른 이름은 동일 키로 취급합니다.
    /// </summary>
    public static string DisplayCompareKey(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var sb = new StringBuilder(name.Length);
        var prevSpace = false;
        // Each whitespace run, including tabs and newlines, becomes one space. Example: "  A \t B
        // " -> "A B".
        foreach (var c in name.Trim())
        {
            if (char.IsWhiteSpace(c))
            {
                if (!prevSpace)
                    sb.Append(' ');
                prevSpace = true;
            }
            else
            {
                sb.Append(c);
                prevSpace = false;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only trims the ends; inner spacing and case are kept.
    /// </summary>
    public static string WindowsCompareKey(string? name) => (name ?? "").Trim();

    /// <summary>CUPS 큐 이름과 맞추어 비교할 때 (English/_ 변환 후에도 충돌 검사)</summary>
    public static string CupsCompareKey(string? name)
    {
        // Same character rules as CupsQueueNaming.Sanitize but with no fallback name. So "A B!" ->
        // "A_B", and "!!!" -> "".
        if (string.IsNullOrEmpty(name)) return "";
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                sb.Append(c);
            else if (char.IsWhiteSpace(c))
                sb.Append('_');
        }
        return sb.ToString().Trim('_');
    }
}
