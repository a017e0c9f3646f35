using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PriraRix.Client.Agent.Ui;

/// <summary>서비스 상태 점검 항목(이름·정상 여부·상세).</summary>
public sealed record ServiceCheck(string Name, bool Ok, string Detail);

/// <summary>전역 설정의 프린트 대상(큐/호스트/프로토콜/포트).</summary>
public sealed record PrinterDevice(string Queue, string Host, string Scheme, int Port);

/// <summary>프린터 생존 점검 결과(ping + Port 연결).</summary>
public sealed record PrinterCheck(bool PingOk, long PingMs, int Port, bool? PortOk, string Detail);
