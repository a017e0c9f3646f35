namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// OS 사용자 인증창 호출.
/// macOS: LocalAuthentication(LAContext) via ObjC runtime.
/// Windows: WinHelloAuth.
/// 그 외 OS에서는 false.
/// </summary>
public static class LocalAuth
{
    /// <summary>
    /// ownerHwnd is passed only on Windows. macOS ignores it.
    /// </summary>
    public static Task<bool> AuthenticateAsync(string reason, nint ownerHwnd = 0)
    {
        if (OperatingSystem.IsMacOS())
        {
            return MacLocalAuth.AuthenticateAsync(reason);
        }

        if (OperatingSystem.IsWindows())
        {
            return WinHelloAuth.AuthenticateAsync(reason, ownerHwnd);
        }

        return Task.FromResult(false);
    }
}
