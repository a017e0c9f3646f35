namespace PriraRix.Client.DesktopApp.ViewModels.Controls;

// IP 직접 추가 대화상자(IpInputDialogViewModel)가 오가는 화면 상태.
public enum IpInputView
{
    Input,             // IP 입력
    Checking,          // 응답 확인 중
    OfflineConfirm,    // 응답 없음 — 그래도 추가할지 확인
    OfflineTypeSelect, // 응답 없는 장치의 모델 선택
    TypeSelect,        // 모델 선택
    Guide,             // IP 확인 방법 안내
}
