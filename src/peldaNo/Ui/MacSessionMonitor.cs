/*
 * Polls whether the current macOS login session owns the console and reports changes.
 * IsActiveConsoleSession copies the CoreGraphics session dictionary, looks up the on-console
 * boolean with a CFString key it creates, and releases both CF objects; non-macOS, missing data
 * and errors all answer true. Start records the initial state, then a background task rechecks
 * every 3 seconds and awaits onActivate or onDeactivate only when the state differs from the last
 * one seen. The _started flag makes later Start calls return without a second loop.
 */
using System.Runtime.InteropServices;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// macOS 세션 활성/비활성 전환 감지. 비활성 세션(다른 사용자 전환)과
/// 활성 세션 복귀 시 각각 콜백을 호출한다.
/// CGSessionCopyCurrentDictionary의 kCGSessionOnConsoleKey 폴링으로 감지.
/// </summary>
public static class MacSessionMonitor
{
    private const string CG = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// Encoding passed to CFStringCreateWithCString; it matches the UTF-8 bytes the marshaller
    /// produces for the string argument.
    /// </summary>
    private const uint kCFStringEncodingUTF8 = 0x08000100;
    private static bool _started;

    [DllImport(CG, EntryPoint = "CGSessionCopyCurrentDictionary")]
    private static extern IntPtr CGSessionCopyCurrentDictionary();

    [DllImport(CF, EntryPoint = "CFDictionaryGetValue")]
    private static extern IntPtr CFDictionaryGetValue(IntPtr dict, IntPtr key);

    [DllImport(CF, EntryPoint = "CFBooleanGetValue")]
    private static extern byte CFBooleanGetValue(IntPtr boolean);

    [DllImport(CF, EntryPoint = "CFStringCreateWithCString")]
    private static extern IntPtr CFStringCreateWithCString(IntPtr alloc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string cStr, uint encoding);

    [DllImport(CF, EntryPoint = "CFRelease")]
    private static extern void CFRelease(IntPtr cf);

    /// <summary>현재 세션이 콘솔(활성, 화면 점유) 세션인지. 확인 불가 시 true.</summary>
    public static bool IsActiveConsoleSession()
    {
        if (!OperatingSystem.IsMacOS())
            return true;

        var dict = IntPtr.Zero;
        var key = IntPtr.Zero;
        try
        {
            // CoreGraphics returns a copied dictionary owned by the caller, so it must be released
            // in the finally block.
            dict = CGSessionCopyCurrentDictionary();
            if (dict == IntPtr.Zero)
                return true;
            // The key is created on each call and released in the finally block.
            key = CFStringCreateWithCString(IntPtr.Zero, "kCGSSessionOnConsoleKey", kCFStringEncodingUTF8); // kCGSessionOnConsoleKey 매크로의 실제 값
            var value = CFDictionaryGetValue(dict, key);
            if (value == IntPtr.Zero)
                return true; // 원격/헤드리스: 콘솔 키 없음 → 활성으로 간주
            // CFBooleanGetValue returns nonzero for true, so any nonzero byte means the session is
            // on the console.
            return CFBooleanGetValue(value) != 0;
        }
        catch
        {
            return true;
        }
        finally
        {
            // The zero checks skip handles that were never obtained because of an early return or
            // an exception.
            if (key != IntPtr.Zero) CFRelease(key);
            if (dict != IntPtr.Zero) CFRelease(dict);
        }
    }

    /// <summary>활성↔비활성 전환 시 콜백을 호출하는 폴링 루프를 시작(중복 호출 시 1회만).</summary>
    public static void Start(Func<Task> onActivate, Func<Task> onDeactivate)
    {
        if (!OperatingSystem.IsMacOS() || _started)
            return;
        _started = true;
        // The starting state is taken before the loop, so the first poll fires a callback only on
        // a real change; if the session starts active and the first poll is active, nothing is
        // called.
        var wasActive = IsActiveConsoleSession();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // The delay comes first, so the first check runs 3 seconds after Start.
                await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                bool active;
                try
                {
                    active = IsActiveConsoleSession();
                }
                catch
                {
                    continue;
                }

                if (active == wasActive)
                    continue;
                // The state is updated before the callback runs, so a callback that throws is not
                // retried; the next call happens only on the next flip.
                wasActive = active;
                try
                {
                    // Callbacks are awaited one at a time, and a slow callback delays the next
                    // poll.
                    await (active ? onActivate() : onDeactivate()).ConfigureAwait(false);
                }
                catch
                {
                    // 콜백 실패는 다음 전환까지 무시
                }
            }
        });
    }
}
