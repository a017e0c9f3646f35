using System.Runtime.InteropServices;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// macOS 앱 정책. 트레이 상주 에이전트가 Dock/앱 전환기에 표시되지 않도록
/// Accessory 정책을 적용한다.
/// </summary>
public static class MacAppPolicy
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";
    private const long NSApplicationActivationPolicyAccessory = 1;

    [DllImport(LibObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport(LibObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel(string name);

    /// <summary>
    /// objc_msgSend must be declared once per exact argument list. Send_Long exists only to pass
    /// the policy as a 64-bit integer.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint recv, nint op);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void Send_Long(nint recv, nint op, long a);

    /// <summary>
    /// 프로세스의 Dock/앱 전환기 노출을 끈다(Accessory). 프로세스 단위 설정이라
    /// 초기화 때 한 번이면 충분하다.
    /// </summary>
    public static void HideDockIcon()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        try
        {
            // sharedApplication creates the NSApplication instance if it does not exist yet. A
            // zero result skips the policy call.
            var app = Send(objc_getClass("NSApplication"), sel("sharedApplication"));
            if (app != 0)
            {
                // Call this before any window or icon is shown, otherwise the Dock icon may
                // already have appeared.
                Send_Long(app, sel("setActivationPolicy:"), NSApplicationActivationPolicyAccessory);
            }
        }
        catch
        {
            // 정책 설정 실패는 동작을 막지 않는다.
        }
    }
}
