namespace PriraRix.Client.DesktopApp.ViewModels.Pages;

/// <summary>한 건의 실패 항목.</summary>
public record FailedInstallItem(string Ip, string Model, string Phase, string Reason)
{
    /// <summary>단계 분류 — "스캔 주소록 등록" → "주소록 등록", 그 외 → "드라이버 설치".</summary>
    public string PhaseLabel =>
        Phase == InstallPageViewModel.PhaseScan ? "주소록 등록" : "드라이버 설치";
}
