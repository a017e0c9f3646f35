/*
 * Posts macOS notification banners through NSUserNotificationCenter by calling the Objective-C
 * runtime directly. Show first calls Ensure. Ensure runs its setup once per process: it finds the
 * default center, registers a runtime-built delegate class, and loads an icon. It caches the
 * outcome in static fields that later calls reuse. Each Show builds a fresh notification object
 * and attaches the cached icon when there is one. Failures at any step yield false or a zero
 * handle instead of exceptions.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// macOS 알림 배너 게시.
/// NSUserNotificationCenter를 ObjC runtime(objc_msgSend)으로 호출한다.
/// 포그라운드에서도 배너가 표시되도록 delegate를 등록하고,
/// 리소스의 트레이 아이콘을 알림 아이콘으로 설정한다.
/// </summary>
internal static class MacNotifier
{
    private const string Libobjc = "/usr/lib/libobjc.dylib";

    // ObjC BOOL은 8비트라 delegate 반환형은 bool 대신 byte.

    private static bool _tried;
    /// <summary>
    /// Cached Ensure result; it is only meaningful once _tried is set.
    /// </summary>
    private static bool _ok;
    private static nint _center;
    private static nint _delegate;
    /// <summary>
    /// Zero when the icon resource could not be loaded; Show then skips the icon keys.
    /// </summary>
    private static nint _identityImage;

    // --- libobjc P/Invoke (arm64 변수 인수 C 규약 = objc_msgSend에 맞게 reinterpret) ---

    [DllImport(Libobjc, EntryPoint = "objc_getClass")]
    private static extern nint GetClass(string name);

    [DllImport(Libobjc, EntryPoint = "sel_registerName")]
    private static extern nint Sel(string name);

    /// <summary>
    /// objc_msgSend is bound several times with different signatures so each call matches the
    /// callee's real argument list.
    /// </summary>
    [DllImport(Libobjc, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector);

    [DllImport(Libobjc, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector, nint arg);

    [DllImport(Libobjc, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector, nint arg1, nint arg2);

    [DllImport(Libobjc, EntryPoint = "objc_msgSend")]
    private static extern nint Send_BytesLen(nint receiver, nint selector, nint bytes, nuint length);

    [DllImport(Libobjc, EntryPoint = "objc_allocateClassPair")]
    private static extern nint AllocateClassPair(nint superclass, string name, nint extraBytes);

    [DllImport(Libobjc, EntryPoint = "objc_registerClassPair")]
    private static extern void RegisterClassPair(nint cls);

    [DllImport(Libobjc, EntryPoint = "class_addMethod")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool AddMethod(nint cls, nint name, nint imp, string types);

    [DllImport(Libobjc, EntryPoint = "objc_msgSend")]
    private static extern void Send_Size(nint receiver, nint selector, NSSize size);

    [DllImport(Libobjc, EntryPoint = "objc_msgSend")]
    private static extern nint SendBool(nint receiver, nint selector, byte value);

    /// <summary>
    /// Two doubles, laid out as the 64-bit NSSize, so it can be passed by value to setSize:.
    /// </summary>
    private struct NSSize
    {
        public double Width;
        public double Height;
    }

    // userNotificationCenter:shouldPresentNotification: 콜백 — 항상 배너를 표시한다.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate byte ShouldPresentFn(nint self, nint cmd, nint center, nint notification);

    /// <summary>
    /// Always returns 1 (YES) whatever the notification. The static field holds the delegate that
    /// backs the native function pointer.
    /// </summary>
    private static readonly ShouldPresentFn ShouldPresentImpl = (self, cmd, center, notification) => 1;

    /// <summary>알림 센터 경로 준비(최초 1회). 사용할 수 없으면 false.</summary>
    private static bool Ensure()
    {
        if (_tried) return _ok;
        // Set before any work, so a failed setup is not retried; every later call returns the
        // cached _ok.
        _tried = true;
        try
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return false;

            // 알림 센터 접근에는 번들 식별자가 필요하다.
            var mainBundle = Send(GetClass("NSBundle"), Sel("mainBundle"));
            if (mainBundle == 0 || Send(mainBundle, Sel("bundleIdentifier")) == 0)
                return false;

            var centerClass = GetClass("NSUserNotificationCenter");
            if (centerClass == 0) return false;
            _center = Send(centerClass, Sel("defaultUserNotificationCenter"));
            if (_center == 0) return false;

            // 포그라운드 배너 전달 delegate (trampoline 수명은 프로세스 정적 필드).
            var delegateClass = AllocateClassPair(GetClass("NSObject"),
                "PriraRixNotificationDelegate", 0);
            // A zero class skips delegate setup without failing Ensure.
            if (delegateClass != 0)
            {
                // "c@:@@" encodes a char (BOOL) return, then self, the selector, and two object
                // arguments, matching ShouldPresentFn.
                AddMethod(delegateClass,
                    Sel("userNotificationCenter:shouldPresentNotification:"),
                    Marshal.GetFunctionPointerForDelegate(ShouldPresentImpl),
                    "c@:@@");
                RegisterClassPair(delegateClass);
                _delegate = Send(Send(delegateClass, Sel("alloc")), Sel("init"));
                if (_delegate != 0)
                    Send(_center, Sel("setDelegate:"), _delegate);
            }

            // 알림 아이콘 이미지(_identityImage). 실패 시 기본 아이콘으로 게시된다.
            _identityImage = LoadIdentityImage();

            // Reached even without a delegate or icon; only a missing bundle identifier, center
            // class or center makes Ensure fail.
            _ok = true;
        }
        catch
        {
            _ok = false;
        }
        return _ok;
    }

    /// <summary>알림 배너 게시. 성공 시 true.</summary>
    public static bool Show(string title, string body)
    {
        if (!Ensure()) return false;
        try
        {
            var notification = Send(Send(GetClass("NSUserNotification"), Sel("alloc")), Sel("init"));
            if (notification == 0) return false;
            Send(notification, Sel("setTitle:"), NSString(title));
            Send(notification, Sel("setInformativeText:"), NSString(body));
            Send(notification, Sel("setSoundName:"),
                NSString("NSUserNotificationDefaultSoundName"));
            // The icon and its border flag are set by key-value coding on underscore-prefixed
            // keys.
            if (_identityImage != 0)
            {
                Send(notification, Sel("setValue:forKey:"),
                    _identityImage, NSString("_identityImage"));
                // numberWithBool: with 0 gives an NSNumber NO, since setValue:forKey: needs an
                // object, not a raw byte.
                var border = SendBool(GetClass("NSNumber"), Sel("numberWithBool:"), 0);
                Send(notification, Sel("setValue:forKey:"),
                    border, NSString("_identityImageHasBorder"));
            }
            Send(_center, Sel("deliverNotification:"), notification);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static unsafe nint LoadIdentityImage()
    {
        try
        {
            using var stream = typeof(MacNotifier).Assembly
                .GetManifestResourceStream("tray-icon.png");
            // The resource name must match the manifest name exactly; a miss returns 0 and the
            // banner uses the default icon.
            if (stream is null) return 0;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bytes = ms.ToArray();
            if (bytes.Length == 0) return 0;
            nint data;
            // The array is pinned only for the dataWithBytes:length: call, which copies the bytes
            // into the NSData.
            fixed (byte* p = bytes)
                data = Send_BytesLen(GetClass("NSData"), Sel("dataWithBytes:length:"),
                    (nint)p, (nuint)bytes.Length);
            if (data == 0) return 0;
            var image = Send(Send(GetClass("NSImage"), Sel("alloc")),
                Sel("initWithData:"), data);
            if (image == 0) return 0;
            // Scales the image to 36×36 points.
            SetImageSize(image, 36, 36);
            return image;
        }
        catch
        {
            return 0;
        }
    }

    private static void SetImageSize(nint img, double w, double h)
    {
        Send_Size(img, Sel("setSize:"), new NSSize { Width = w, Height = h });
    }

    /// <summary>UTF-8 문자열을 NSString으로(임시 버퍼는 objc 복사 후 즉시 해제).</summary>
    private static nint NSString(string s)
    {
        // stringWithUTF8String: reads a NUL-terminated C string, so a terminator is appended; a
        // null string becomes an empty NSString.
        var bytes = Encoding.UTF8.GetBytes((s ?? string.Empty) + "\0");
        var buffer = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            return Send(GetClass("NSString"), Sel("stringWithUTF8String:"), buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
