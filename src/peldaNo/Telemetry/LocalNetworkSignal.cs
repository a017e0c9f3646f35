namespace PriraRix.Client.Agent.Telemetry;

/// <summary>
/// 에이전트가 로컬 네트워크와 통신에 성공했는지 나타내는 신호.
/// </summary>
internal static class LocalNetworkSignal
{
    public static volatile bool Verified;

    /// <summary>권한 현황 파일에 상태를 기록하는 훅(Program.cs가 RecordLocalNetworkPermission을 주입).</summary>
    public static Action<string>? Record;
}
