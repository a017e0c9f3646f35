using System.Runtime.InteropServices;

namespace PriraRix.Client.Agent.Internal;

/// <summary>
/// Windows GUI 서브시스템 EXE (WinExe)는 자체 콘솔이 없으므로
/// PowerShell 등에서 실행 시 stdout/stderr 가 consumer 로 전달되지 않는다.
/// 부모 PowerShell 콘솔에 attach 해 진단 출력을 보이게 한다.
/// 부모 콘솔이 없으면 조용히 실패한다.
/// </summary>
internal static class WinConsole
{
    /// <summary>
    /// -1 makes AttachConsole use the parent process's console.
    /// </summary>
    private const int ATTACH_PARENT_PROCESS = -1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    public static void AttachToParent()
    {
        // A false return when no parent console exists is ignored; the catch also covers kernel32
        // load failures.
        try { AttachConsole(ATTACH_PARENT_PROCESS); }
        catch { /* 실패해도 무시 */ }
    }
}
