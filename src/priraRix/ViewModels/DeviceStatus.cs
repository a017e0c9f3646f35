namespace PriraRix.Client.DesktopApp.ViewModels;

// 탐색된 장치의 연결 상태 (DeviceRow.Status).
public enum DeviceStatus
{
    Online,
    Offline,
}
