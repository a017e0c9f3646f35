namespace PriraRix.Mfp.Core.Models;

/// <summary>/auth/v1/info 응답을 정규화한 결과.</summary>
public sealed record AuthInfo(
    string UserName,
    string LoginMode,
    string ProductName,
    string Serial,
    bool ScanEnabled,
    string ClientIp,
    string HostIp)
{
    /// <summary>PublicUser 로그인 모드 또는 Public 계정.</summary>
    public bool IsPublic =>
        LoginMode == "PublicUser"
        || UserName == "Public";
}
