namespace PriraRix.Client.Agent.Ui;

/// <summary>[스캔 주소 변경 권고] 경보의 사용자 선택지.</summary>
public enum ScanChangeChoice
{
    Change,        // 변경 — 새 IP로 스캔 등록 갱신
    Later,         // 나중에 — 이번만 해제
    StopManaging,  // 이 MFP는 스캔 대상에서 제외
}
