namespace PriraRix.Client.DesktopApp.ViewModels;

// 설치 유형. Both 가 기본값(0)이다 — ResetAsync 와 새 MainWindowViewModel 이 이 값으로 시작한다.
public enum InstallType
{
    Both,
    Driver,
    Scan,
}
