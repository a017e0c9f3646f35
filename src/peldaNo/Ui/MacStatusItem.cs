/*
 * Builds a macOS menu bar icon using only Objective-C runtime calls through objc_msgSend P/Invoke
 * signatures. Create gets the system status bar and makes a variable-length item. Its button gets
 * either the embedded tray-icon.png as an 18x18 NSImage or a text title. Clicks go to an instance
 * of an NSObject subclass registered at runtime, whose onClick: method points at
 * OnClickTrampoline, and that method invokes the stored Action. TryGetIconScreenRect reads the
 * frame of the button's window once Create has set _statusItem. Trace appends diagnostics to a log
 * file and ignores its own failures.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using PriraRix.Common.Agent;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// macOS 메뉴바 상태 항목을 Objective-C 런타임만으로 구현한다.
/// 클릭 핸들러는 동적으로 만든 objc 클래스(v@:@ 시그니처 메서드)로 전달한다.
/// </summary>
public static class MacStatusItem
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// A length of -1 asks AppKit to size the item to its content.
    /// </summary>
    private const double NSVariableStatusItemLength = -1.0;

    /// <summary>
    /// Read by OnClickTrampoline when native code delivers a click; it is assigned before the click
    /// target is wired.
    /// </summary>
    private static Action? _onClick;
    /// <summary>
    /// A nonzero value marks Create as done. If statusItemWithLength: returns 0, the field stays 0,
    /// so a later Create tries again.
    /// </summary>
    private static nint _statusItem;
    /// <summary>
    /// The click target created by class_createInstance; it is not released here.
    /// </summary>
    private static nint _target;

    /// <summary>메뉴바에 상태 항목(아이콘)을 만들고 클릭 시 onClick을 호출한다(1회만, macOS 전용).</summary>
    public static unsafe void Create(Action onClick)
    {
        if (!OperatingSystem.IsMacOS() || _statusItem != 0)
        {
            return;
        }

        _onClick = onClick;
        try
        {
            var bar = Send(objc_getClass("NSStatusBar"), sel("systemStatusBar"));
            _statusItem = Send_Double(bar, sel("statusItemWithLength:"), NSVariableStatusItemLength);
            if (_statusItem == 0)
            {
                Trace("Create: statusItemWithLength 실패");
                return;
            }

            // The item from statusItemWithLength: is not owned by the caller. Only the raw pointer
            // is stored, so retain keeps the item alive.
            Send(_statusItem, sel("retain"));
            var button = Send(_statusItem, sel("button"));

            // 아이콘(리소스 PNG), 없으면 제품명 텍스트
            var image = TryLoadCylarelImage();
            if (image != 0)
            {
                Send_Ptr(button, sel("setImage:"), image);
            }
            else
            {
                // Fallback text title, used when no image could be built.
                Send_Ptr(button, sel("setTitle:"),
                    Send_Str(objc_getClass("NSString"), sel("stringWithUTF8String:"), "priraRix"));
            }

            // 클릭 타깃: onClick: (v@:@) 메서드 하나를 가진 objc 클래스
            var cls = objc_getClass("PriraRixStatusItemTarget");
            // The first Create allocates the class, adds its method and then registers it, because
            // methods are added before objc_registerClassPair. Later runs find the registered
            // class by name and reuse it.
            if (cls == 0)
            {
                cls = objc_allocateClassPair(objc_getClass("NSObject"), "PriraRixStatusItemTarget", 0);
                // The "v@:@" encoding means void return, self, _cmd and one object argument,
                // matching the trampoline's three nint parameters.
                class_addMethod(cls, sel("onClick:"),
                    (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&OnClickTrampoline, "v@:@");
                objc_registerClassPair(cls);
            }

            _target = class_createInstance(cls, 0);
            // With the target and action both set, the button sends onClick: to _target and passes
            // itself as sender.
            Send_Ptr(button, sel("setTarget:"), _target);
            Send_Ptr(button, sel("setAction:"), sel("onClick:"));
            Trace($"Create OK statusItem=0x{_statusItem:X} target=0x{_target:X}");
        }
        catch (Exception ex)
        {
            Trace($"Create EXCEPTION {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>아이콘 버튼의 화면 절대 좌표 사각형(좌하단 원점, Cocoa 전역 좌표)을 반환(프런트 창 정렬용).</summary>
    public static bool TryGetIconScreenRect(out CGRect rect)
    {
        // Every false return leaves rect at all zeros.
        rect = default;
        if (!OperatingSystem.IsMacOS() || _statusItem == 0)
        {
            return false;
        }

        try
        {
            var button = Send(_statusItem, sel("button"));
            if (button == 0)
            {
                return false;
            }

            var window = Send(button, sel("window"));
            if (window == 0)
            {
                return false;
            }

            // x86_64에서는 16바이트를 넘는 구조체 반환을 objc_msgSend_stret으로 받는다(arm64는 objc_msgSend).
            if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
            {
                Send_Rect_Stret(out rect, window, sel("frame"));
            }
            else
            {
                rect = Send_Rect(window, sel("frame"));
            }

            // A zero-width frame counts as failure.
            return rect.Width > 0;
        }
        catch
        {
            return false;
        }
    }

    [DllImport(LibObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport(LibObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel(string name);

    [DllImport(LibObjC, EntryPoint = "objc_allocateClassPair")]
    private static extern nint objc_allocateClassPair(nint super, string name, nint extra);

    [DllImport(LibObjC, EntryPoint = "objc_registerClassPair")]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport(LibObjC, EntryPoint = "class_addMethod")]
    private static extern bool class_addMethod(nint cls, nint name, nint imp, string types);

    [DllImport(LibObjC, EntryPoint = "class_createInstance")]
    private static extern nint class_createInstance(nint cls, nint extra);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint r, nint op);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send_Ptr(nint r, nint op, nint a);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send_PtrPtr(nint r, nint op, nint a, nint b);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send_Double(nint r, nint op, double a);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send_Str(nint r, nint op,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string s);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern CGRect Send_Rect(nint r, nint op);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend_stret")]
    private static extern void Send_Rect_Stret(out CGRect rect, nint r, nint op);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send_BytesLen(nint r, nint op, nint bytes, nuint len);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void Send_Size(nint r, nint op, NSSize size);

    /// <summary>
    /// Two doubles, laid out like the native 64-bit size struct passed to setSize:.
    /// </summary>
    private struct NSSize { public double Width; public double Height; }

    /// <summary>Cocoa 전역 좌표(좌하단 원점) 화면 절대 사각형.</summary>
    public struct CGRect { public double X; public double Y; public double Width; public double Height; }

    /// <summary>
    /// Each line has a millisecond timestamp and the thread id padded to three columns, for example
    /// "12:03:04.567 [  5] Create OK ...".
    /// </summary>
    private static void Trace(string msg)
    {
        try
        {
            Directory.CreateDirectory(AgentPaths.LogDirectory);
            File.AppendAllText(Path.Combine(AgentPaths.LogDirectory, "menubar-trace.log"),
                $"{DateTimeOffset.Now:HH:mm:ss.fff} [{Environment.CurrentManagedThreadId,3}] {msg}\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Native code calls this directly, so no managed exception may escape; the catch logs the
    /// exception instead.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void OnClickTrampoline(nint self, nint cmd, nint sender)
    {
        Trace($"OnClickTrampoline ENTER self=0x{self:X} sender=0x{sender:X}");
        try
        {
            _onClick?.Invoke();
            Trace("OnClickTrampoline OK (onClick posted)");
        }
        catch (Exception ex)
        {
            Trace($"OnClickTrampoline EXCEPTION {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        }
    }

    // ---------- NSImage 생성(리소스 PNG) ----------
    private static unsafe nint TryLoadCylarelImage()
    {
        try
        {
            // Returns null when the resource is not embedded, and the caller then uses the text
            // title.
            using var stream = typeof(MacStatusItem).Assembly
                .GetManifestResourceStream("tray-icon.png");
            if (stream is null)
            {
                return 0;
            }

            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bytes = ms.ToArray();
            if (bytes.Length == 0)
            {
                return 0;
            }

            nint data;
            // The array is pinned only during the call, because dataWithBytes:length: copies the
            // bytes into the NSData.
            fixed (byte* p = bytes)
            {
                data = Send_BytesLen(objc_getClass("NSData"), sel("dataWithBytes:length:"),
                    (nint)p, (nuint)bytes.Length);
            }

            if (data == 0)
            {
                return 0;
            }

            var allocd = Send(objc_getClass("NSImage"), sel("alloc"));
            // initWithData: returns nil for data it cannot decode as an image, and the caller then
            // falls back to the title.
            var image = Send_Ptr(allocd, sel("initWithData:"), data);
            if (image == 0)
            {
                return 0;
            }

            // Sets the display size in points to 18x18, whatever the PNG's pixel size is.
            Send_Size(image, sel("setSize:"), new NSSize { Width = 18, Height = 18 });
            return image;
        }
        catch
        {
            return 0;
        }
    }
}
