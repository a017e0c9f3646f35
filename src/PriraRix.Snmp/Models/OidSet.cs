using System.Text.Json.Serialization;

namespace PriraRix.Snmp.Models;

/// <summary>
/// 프린터 제조사별 SNMP OID 세트
/// </summary>
/// <param name="TotalCounter">전체 카운터</param>
/// <param name="PrintTotalCounter">출력 전체 카운터</param>
/// <param name="PrintBlackCounter">출력 흑백 카운터</param>
/// <param name="PrintFullColorCounter">출력 컬러 카운터</param>
/// <param name="PrintSingleColorCounter">출력 단일 색상 카운터</param>
/// <param name="PrintTwinColorCounter">출력 2가지 색상 카운터</param>
/// <param name="CopyTotalCounter">복사 전체 카운터</param>
/// <param name="CopyBlackCounter">복사 흑백 카운터</param>
/// <param name="CopyFullColorCounter">복사 컬러 카운터</param>
/// <param name="CopySingleColorCounter">복사 단일 색상 카운터</param>
/// <param name="CopyTwinColorCounter">복사 2가지 색상 카운터</param>
/// <param name="FaxTotalCounter">팩스 전체 카운터</param>
/// <param name="FaxBlackCounter">팩스 흑백 카운터</param>
/// <param name="FaxSingleColorCounter">팩스 단일 색상 카운터</param>
/// <param name="FaxSendTotalCounter">팩스 전송 카운터</param>
/// <param name="ScanTotalCounter">스캔 전체 카운터</param>
/// <param name="LargeCopyBlackCounter">대형 복사 흑백 카운터</param>
/// <param name="LargePrintBlackCounter">대형 출력 흑백 카운터</param>
/// <param name="LargeCopyColorCounter">대형 복사 컬러 카운터</param>
/// <param name="LargePrintColorCounter">대형 출력 컬러 카운터</param>
/// <param name="LargeScanCounter">대형 스캔 카운터</param>
/// <param name="TonerBlack">검정 토너</param>
/// <param name="TonerCyan">청록 토너</param>
/// <param name="TonerMagenta">자홍 토너</param>
/// <param name="TonerYellow">노랑 토너</param>
/// <param name="TonerWaste">폐토너</param>
/// <param name="HostName">호스트명 OID</param>
/// <param name="Nic">NIC OID </param>
/// <param name="Memory">Memory OID</param>
/// <param name="DocBoxCapa">문서함 용량 OID</param>
/// <param name="DocBoxCur">문서함 현재 사용량 OID</param>
/// <param name="Function">기능 OID</param>
/// <param name="PrintErrorMsg">출력 오류 메시지</param>
/// <param name="CopyErrorMsg">복사 오류 메시지</param>
/// <param name="FaxErrorMsg">팩스 오류 메시지</param>
/// <param name="ScanErrorMsg">스캔 오류 메시지</param>
/// <param name="PrintStatus">출력 상태</param>
/// <param name="CopyStatus">복사 상태</param>
/// <param name="ScanStatus">스캔 상태</param>
/// <param name="FaxStatus">팩스 상태</param>
/// <param name="DuplexCounter">양면 인쇄 카운터</param>
/// <param name="DuplexLargeCounter">양면 대형 인쇄 카운터</param>
public sealed record OidSet(
    [property: JsonPropertyName("totalCounter")] string TotalCounter,
    [property: JsonPropertyName("printTotalCounter")] string PrintTotalCounter,
    [property: JsonPropertyName("printBlackCounter")] string PrintBlackCounter,
    [property: JsonPropertyName("printFullColorCounter")] string PrintFullColorCounter,
    [property: JsonPropertyName("printSingleColorCounter")] string PrintSingleColorCounter,
    [property: JsonPropertyName("printTwinColorCounter")] string PrintTwinColorCounter,
    [property: JsonPropertyName("copyTotalCounter")] string CopyTotalCounter,
    [property: JsonPropertyName("copyBlackCounter")] string CopyBlackCounter,
    [property: JsonPropertyName("copyFullColorCounter")] string CopyFullColorCounter,
    [property: JsonPropertyName("copySingleColorCounter")] string CopySingleColorCounter,
    [property: JsonPropertyName("copyTwinColorCounter")] string CopyTwinColorCounter,
    [property: JsonPropertyName("faxTotalCounter")] string FaxTotalCounter,
    [property: JsonPropertyName("faxBlackCounter")] string FaxBlackCounter,
    [property: JsonPropertyName("faxSingleColorCounter")] string FaxSingleColorCounter,
    [property: JsonPropertyName("faxSendTotalCounter")] string FaxSendTotalCounter,
    [property: JsonPropertyName("scanTotalCounter")] string ScanTotalCounter,
    [property: JsonPropertyName("largeCopyBlackCounter")] string LargeCopyBlackCounter,
    [property: JsonPropertyName("largePrintBlackCounter")] string LargePrintBlackCounter,
    [property: JsonPropertyName("largeCopyColorCounter")] string LargeCopyColorCounter,
    [property: JsonPropertyName("largePrintColorCounter")] string LargePrintColorCounter,
    [property: JsonPropertyName("largeScanCounter")] string LargeScanCounter,
    [property: JsonPropertyName("tonerBlack")] string TonerBlack,
    [property: JsonPropertyName("tonerCyan")] string TonerCyan,
    [property: JsonPropertyName("tonerMagenta")] string TonerMagenta,
    [property: JsonPropertyName("tonerYellow")] string TonerYellow,
    [property: JsonPropertyName("tonerWaste")] string TonerWaste,
    [property: JsonPropertyName("hostName")] string HostName,
    [property: JsonPropertyName("nic")] string Nic,
    [property: JsonPropertyName("memory")] string Memory,
    [property: JsonPropertyName("docBoxCapa")] string DocBoxCapa,
    [property: JsonPropertyName("docBoxCur")] string DocBoxCur,
    [property: JsonPropertyName("function")] string Function,
    [property: JsonPropertyName("printErrorMsg")] string PrintErrorMsg,
    [property: JsonPropertyName("copyErrorMsg")] string CopyErrorMsg,
    [property: JsonPropertyName("faxErrorMsg")] string FaxErrorMsg,
    [property: JsonPropertyName("scanErrorMsg")] string ScanErrorMsg,
    [property: JsonPropertyName("printStatus")] string PrintStatus,
    [property: JsonPropertyName("copyStatus")] string CopyStatus,
    [property: JsonPropertyName("scanStatus")] string ScanStatus,
    [property: JsonPropertyName("faxStatus")] string FaxStatus,
    [property: JsonPropertyName("duplexCounter")] string DuplexCounter,
    [property: JsonPropertyName("duplexLargeCounter")] string DuplexLargeCounter);
