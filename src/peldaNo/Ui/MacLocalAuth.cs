using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// macOS Touch ID / 시스템 암호 인증.
/// LocalAuthentication.framework의 LAContext.evaluatePolicy를 ObjC runtime으로 호출하고
/// 완료 블록(Block ABI)을 넘긴다.
/// NativeLibrary.Load로 LocalAuthentication 바이너리를 명시 적재해 LAContext 클래스를 얻는다.
/// </summary>
public static partial class MacLocalAuth
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";
    private const long LAPolicyDeviceOwnerAuthentication = 2; // Touch ID + 시스템 암호 폴백
    /// <summary>
    /// Block ABI flag that marks a block as global, so the runtime never copies or frees it.
    /// </summary>
    private const int BLOCK_IS_GLOBAL = 1 << 28;

    [DllImport(LibObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport(LibObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel(string name);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint recv, nint op);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send_Str(nint recv, nint op, [MarshalAs(UnmanagedType.LPUTF8Str)] string s);

    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void Send_Eval(nint recv, nint op, long policy, nint reason, nint block);

    private static readonly object _gate = new();
    private static nint _blockPtr;
    /// <summary>
    /// One pending request at a time. Callers should await a result before starting another
    /// authentication.
    /// </summary>
    private static TaskCompletionSource<bool>? _pending;

    /// <summary>
    /// Touch ID(또는 시스템 암호) 인증을 수행한다. 성공 시 true.
    /// LocalAuthentication 미지원/실패/취소는 false.
    /// reason은 OS 인증 창에 그대로 표시된다.
    /// </summary>
    public static Task<bool> AuthenticateAsync(string reason)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return Task.FromResult(false);
        }

        try
        {
            NativeLibrary.Load("/System/Library/Frameworks/LocalAuthentication.framework/LocalAuthentication");
            var cls = objc_getClass("LAContext");
            if (cls == 0)
            {
                return Task.FromResult(false);
            }

            var ctx = Send(Send(cls, sel("alloc")), sel("init"));
            if (ctx == 0)
            {
                return Task.FromResult(false);
            }

            var reasonStr = Send_Str(objc_getClass("NSString"), sel("stringWithUTF8String:"), reason);

            // Asynchronous continuations keep awaiting code off the LocalAuthentication callback
            // thread.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Must be set before Send_Eval, because the reply can arrive before Send_Eval returns.
            _pending = tcs;

            var block = GetReplyBlock();
            // evaluatePolicy:localizedReason:reply: — completion 블록은 임의 스레드에서 호출될 수 있다
            Send_Eval(ctx, sel("evaluatePolicy:localizedReason:reply:"), LAPolicyDeviceOwnerAuthentication, reasonStr, block);
            return tcs.Task;
        }
        catch
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Signature of the reply block: block pointer, ObjC BOOL (8-bit, hence byte), NSError pointer.
    /// The error is not inspected. Cancel and failure both yield false.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void ReplyTrampoline(nint block, byte success, nint error)
    {
        _pending?.TrySetResult(success != 0);
    }

    /// <summary>Objective-C 블록 디스크립터/리터럴 레이아웃.</summary>
    private struct BlockDescriptor
    {
        public ulong Reserved;
        public ulong Size;
    }

    /// <summary>
    /// On 64-bit, the layout is 8 + 4 + 4 + 8 + 8 = 32 bytes, the value the descriptor's Size
    /// should hold.
    /// </summary>
    private struct BlockLiteral
    {
        public nint Isa;
        public int Flags;
        public int Reserved;
        public nint Invoke;
        public nint Descriptor;
    }
}
