using Windows.Security.Credentials.UI;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// Windows Hello(얼굴·지문·PIN) 사용자 확인. Windows SDK 프로젝션의 UserConsentVerifier를 쓰고,
/// 소유 창(hwnd)이 있으면 그 창 위에 확인 창을 띄운다.
/// 사용할 수 없음/실패/취소는 false.
/// </summary>
public static class WinHelloAuth
{
    public static async Task<bool> AuthenticateAsync(string reason, nint ownerHwnd = 0)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240))
        {
            return false;
        }

        try
        {
            var availability = await UserConsentVerifier.CheckAvailabilityAsync();
            if (availability != UserConsentVerifierAvailability.Available)
            {
                return false;
            }

            var result = ownerHwnd != 0
                ? await UserConsentVerifierInterop.RequestVerificationForWindowAsync(ownerHwnd, reason)
                : await UserConsentVerifier.RequestVerificationAsync(reason);
            return result == UserConsentVerificationResult.Verified;
        }
        catch
        {
            return false;
        }
    }
}
