namespace PriraRix.Client.Agent.Telemetry;

/// <summary>
/// 에이전트가 로컬 네트워크와 통신에 성공했는지 나타내는 신호.
/// </summary>
internal static class LocalNetworkSignal
{
    public static volatile bool Verified;
}
