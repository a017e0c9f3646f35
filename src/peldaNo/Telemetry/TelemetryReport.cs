using PriraRix.Snmp.Models;

namespace PriraRix.Client.Agent.Telemetry;

/// <summary>
/// 에이전트가 웹서버에 보고하는 정보. <c>POST /api/public/telemetry/report</c>로 전송 —
/// SNMP로 얻은 값만 보낸다. 상태 보고와 토너/카운터 보고는 따로 간다.
/// </summary>
public sealed record TelemetryReport(
    string Kind,                       // "STATUS" | "COUNTER"
    string AgentId,
    DateTimeOffset CollectedAt,
    TelemetryBasic Basic,
    // 종류에 해당하는 객체만 채운다. 공유 필드는 Basic.
    TelemetryStatus? Status = null,
    TelemetryToner? Toner = null,
    TelemetryCounter? Counter = null);

/// <summary>
/// 기본정보 — 모든 종류의 보고에 실어 보낸다.
/// </summary>
public sealed record TelemetryBasic(
    string IpAddress,
    string MacAddress,        // "" = 미보고
    string SerialNumber,      // "" = 미보고
    bool IsColor,
    int Function,
    long PrintStatus,         // <0 = 조회 실패
    int TotalCounter,         // 0 = 통신 실패 관례
    string ModelName,
    string ModelType,
    string Manufacturer)
{
    /// <summary>
    /// Function goes out as its int value. The PrintStatus and TotalCounter sentinels (&lt;0, 0)
    /// are passed through unchanged for the server to read.
    /// </summary>
    public static TelemetryBasic From(PrinterBasicInfo b) =>
        new(b.IpAddress, b.MacAddress, b.SerialNumber, b.IsColor, (int)b.Function,
            b.PrintStatus, b.TotalCounter, b.ModelName, b.ModelType, b.Manufacturer);
}
