using System.Runtime.InteropServices;

namespace PriraRix.Client.Agent.Ui;

public static partial class MacLocalAuth
{
    /// <summary>
    /// evaluatePolicy의 reply 블록(전역 블록, 캡처 없음). invoke = ReplyTrampoline.
    /// 프로세스 수명 동안 한 번 만들어 재사용한다(결과는 _pending으로 전달).
    /// </summary>
    private static unsafe nint GetReplyBlock()
    {
        lock (_gate)
        {
            if (_blockPtr != 0)
            {
                return _blockPtr;
            }

            var libSystem = NativeLibrary.Load("/usr/lib/libSystem.B.dylib");
            var isa = NativeLibrary.GetExport(libSystem, "_NSConcreteGlobalBlock");

            var descriptor = (BlockDescriptor*)NativeMemory.AllocZeroed((nuint)sizeof(BlockDescriptor));
            descriptor->Reserved = 0;
            descriptor->Size = (ulong)sizeof(BlockLiteral);

            var block = (BlockLiteral*)NativeMemory.AllocZeroed((nuint)sizeof(BlockLiteral));
            block->Isa = isa;
            block->Flags = BLOCK_IS_GLOBAL;
            block->Reserved = 0;
            block->Invoke = (nint)(delegate* unmanaged[Cdecl]<nint, byte, nint, void>)&ReplyTrampoline;
            block->Descriptor = (nint)descriptor;

            _blockPtr = (nint)block;
            return _blockPtr;
        }
    }
}
