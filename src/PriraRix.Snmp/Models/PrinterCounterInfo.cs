namespace PriraRix.Snmp.Models;

/// <summary>
/// 프린터 Counter 정보
/// </summary>
/// <param name="Basic">기본 정보</param>
/// <param name="ColorCounter">칼라 총 카운터</param>
/// <param name="BlackCounter">흑백 총 카운터</param>
/// <param name="CopyTotalCounter">복사 총 카운터</param>
/// <param name="CopyBlackCounter">복사 흑백 카운터</param>
/// <param name="CopyFullColorCounter">복사 풀컬러 카운터</param>
/// <param name="CopySingleColorCounter">복사 단일컬러 카운터</param>
/// <param name="CopyTwinColorCounter">복사 2도 카운터</param>
/// <param name="PrintTotalCounter">프린터 총 카운터</param>
/// <param name="PrintBlackCounter">프린터 흑백 카운터</param>
/// <param name="PrintFullColorCounter">프린터 풀컬러 카운터</param>
/// <param name="PrintSingleColorCounter">프린터 단일컬러 카운터</param>
/// <param name="PrintTwinColorCounter">프린터 2도 카운터</param>
/// <param name="FaxTotalCounter">팩스 총 카운터</param>
/// <param name="FaxBlackCounter">팩스 흑백 카운터</param>
/// <param name="FaxSingleColorCounter">팩스 단일컬러 카운터</param>
/// <param name="ScanTotalCounter">스캔 총 카운터</param>
/// <param name="FaxSendTotalCounter">팩스 송신 총 카운터</param>
/// <param name="LargeCopyBlackCounter">대형인쇄 복사 흑백 카운터</param>
/// <param name="LargeCopyColorCounter">대형인쇄 복사 칼라 카운터</param>
/// <param name="LargePrintBlackCounter">대형인쇄 프린터 흑백 카운터</param>
/// <param name="LargePrintColorCounter">대형인쇄 프린터 칼라 카운터</param>
/// <param name="LargeScanCounter">대형인쇄 스캔 카운터</param>
/// <param name="LargeBlackCounter">대형인쇄 프린터흑백 총 카운터</param>
/// <param name="LargeColorCounter">대형인쇄 프린터칼라 총 카운터</param>
/// <param name="NormalBlackCounter">일반인쇄 프린터흑백 총 카운터</param>
/// <param name="NormalColorCounter">일반인쇄 프린터칼라 총 카운터</param>
/// <param name="DuplexCounter">양면 카운터</param>
/// <param name="DuplexLargeCounter">양면 대형 카운터</param>
public sealed record PrinterCounterInfo(
    PrinterBasicInfo Basic,
    int ColorCounter = 0,
    int BlackCounter = 0,
    int CopyTotalCounter = 0,
    int CopyBlackCounter = 0,
    int CopyFullColorCounter = 0,
    int CopySingleColorCounter = 0,
    int CopyTwinColorCounter = 0,
    int PrintTotalCounter = 0,
    int PrintBlackCounter = 0,
    int PrintFullColorCounter = 0,
    int PrintSingleColorCounter = 0,
    int PrintTwinColorCounter = 0,
    int FaxTotalCounter = 0,
    int FaxBlackCounter = 0,
    int FaxSingleColorCounter = 0,
    int ScanTotalCounter = 0,
    int FaxSendTotalCounter = 0,
    int LargeCopyBlackCounter = 0,
    int LargeCopyColorCounter = 0,
    int LargePrintBlackCounter = 0,
    int LargePrintColorCounter = 0,
    int LargeScanCounter = 0,
    int LargeBlackCounter = 0,
    int LargeColorCounter = 0,
    int NormalBlackCounter = 0,
    int NormalColorCounter = 0,
    int DuplexCounter = 0,
    int DuplexLargeCounter = 0);
