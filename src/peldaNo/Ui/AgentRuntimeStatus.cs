using PriraRix.Common.Agent;
using PriraRix.Common.Update;

namespace PriraRix.Client.Agent.Ui;

/// <summary>
/// 데몬(백그라운드)의 실시간 상태를 GUI에 제공. 같은 프로세스의 AgentWorker·ScanConnectivityService가 값을 채우고
/// 트레이 UI(Windows/macOS)의 팝오버와 창이 읽습니다(트레이가 없는 Linux에서는 읽는 쪽이 없음).
/// </summary>
public static class AgentRuntimeStatus
{
    /// <summary>실제 SFTP 서버 가동 여부. GUI는 이것으로 ON/OFF 표시.</summary>
    public static volatile bool SftpRunning;
    /// <summary>실제 WebDAV 서버 가동 여부.</summary>
    public static volatile bool WebDavRunning;
    /// <summary>SFTP tcp 포트(SFTP 클라이언트용).</summary>
    public static int SftpPort;
    /// <summary>WebDAV SSL 포트.</summary>
    public static int WebDavPort;
    /// <summary>스캔 저장 위치 변경을 반영하려 서버를 내렸다 올림.</summary>
    public static Func<Task>? RestartServers;
    /// <summary>이 호스트가 지금 스캔 서버를 띄울지(MacSessionMonitor.IsActiveConsoleSession 주입). 비활성 세션은 false.</summary>
    public static Func<bool>? ShouldServe;
    /// <summary>세션이 비활성이 될 때(macOS 사용자 전환) 서버 중지.</summary>
    public static Func<Task>? PauseServers;
    /// <summary>세션이 다시 활성이 될 때 서버 재시작.</summary>
    public static Func<Task>? ResumeServers;

    /// <summary>새 버전 확인 결과(null=미확인/최신). 트레이 팝오버 하단이 이것으로 업데이트 표시를 만든다.</summary>
    public static UpdateCheckResult? AvailableUpdate;
    /// <summary>AvailableUpdate가 바뀌었을 때(데몬의 재체크 결과) GUI에 다시 그리라고 알림; UI가 주입.</summary>
    public static Action? UpdateStateChanged;

    /// <summary>스캔 연결에 조치가 필요한 복합기 수(0=정상).</summary>
    public static volatile int ScanNeedsAttention;
    /// <summary>스캔 연결 상태가 바뀌었을 때 GUI에 다시 그리라고 알림(팝오버·스캔 연결 창이 구독).</summary>
    public static Action? ScanStateChanged;
    /// <summary>알림 설정 변경(스캔 연결 창): 스캔 연결 상태를 바로 다시 판정.</summary>
    public static Action? RequestScanReeval;
    /// <summary>지정 장치(DeviceId)의 스캔 주소를 지금 변경 요청.</summary>
    public static Func<string, Task>? RequestScanChangeNow;
    /// <summary>지정 장치(DeviceId)의 스캔 연결 끄기 요청.</summary>
    public static Func<string, Task>? RequestScanDisableNow;
    /// <summary>장애진단 창이 검사할 때 권한 상태를 GUI 프로세스에서 직접 다시 확인(데몬 캐시 stale 회피, 빠름).</summary>
    public static Func<AgentPermissionStatus>? RecheckPermissions;
    /// <summary>현재 스캔 폴더 경로(표시용).</summary>
    public static string ScanRoot = "";
    /// <summary>스캔 연결 요약(표시용).</summary>
    public static string ScanConnSummary = "";
}
