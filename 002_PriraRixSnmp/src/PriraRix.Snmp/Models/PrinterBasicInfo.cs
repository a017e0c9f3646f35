namespace PriraRix.Snmp.Models;

/// <summary>
/// 프린터 기본 정보
/// </summary>
/// <param name="IpAddress">IP 주소</param>
/// <param name="HostName">호스트명</param>
/// <param name="Model">모델명</param>
/// <param name="MacAddress">MAC 주소</param>
public sealed record PrinterBasicInfo(
    string IpAddress,
    string HostName,
    string Model,
    string MacAddress);
