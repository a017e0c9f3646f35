using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriraRix.Snmp.Models;


#region Printer Basic Information Record
/// <summary>
/// プリンター基本情報を表すレコードです。
/// プリンターの識別情報と基本的な機能状態を含みます。
/// </summary>
/// <param name="IpAddress">プリンターのIPアドレス</param>
/// <param name="MacAddress">プリンターのMACアドレス</param>
/// <param name="SerialNumber">プリンターのシリアルナンバー</param>
/// <param name="IsColor">カラープリンターかどうか</param>
/// <param name="Function">プリンターの機能状態</param>
/// <param name="PrintStatus">印刷機能の動作状態（VARIABLE_BITS型4バイト）</param>
/// <param name="TotalCounter">総印刷枚数</param>
/// <param name="ModelName">製品名（OID: 1.3.6.1.2.1.43.5.1.1.16.1）</param>
/// <param name="ModelType">機種名（OID: 1.3.6.1.2.1.1.1.0）</param>
/// <param name="Manufacturer">製造会社名（OID: 1.3.6.1.2.1.1.1.0）</param>
public sealed record PrinterBasicInfo(
    string IpAddress,
    string MacAddress,
    string SerialNumber,
    bool IsColor,
    PrinterFunction Function,
    long PrintStatus,
    int TotalCounter,
    string ModelName,
    string ModelType,
    string Manufacturer)
{
}
#endregion

#region Printer Status Information Record
/// <summary>
/// プリンターの詳細ステータス情報を表すレコードです。
/// 基本情報に加えて、各機能の詳細な状態とアラートメッセージを含みます。
/// </summary>
/// <param name="Basic">プリンター基本情報</param>
/// <param name="CopyStatus">コピー機能の動作状態（VARIABLE_BITS型4バイト）</param>
/// <param name="ScanStatus">スキャン機能の動作状態（VARIABLE_BITS型4バイト）</param>
/// <param name="FaxStatus">FAX機能の動作状態（VARIABLE_BITS型4バイト）</param>
/// <param name="PrintAlertMessage">印刷アラートメッセージ（OID: 1.3.6.1.2.1.43.18.1.1.8.1.1、設定されていない場合はnull）</param>
/// <param name="CopyAlertMessage">コピーアラートメッセージ（OID: 1.3.6.1.2.1.43.18.1.1.8.1.2、設定されていない場合はnull）</param>
/// <param name="ScanAlertMessage">スキャンアラートメッセージ（OID: 1.3.6.1.2.1.43.18.1.1.8.1.3、設定されていない場合はnull）</param>
/// <param name="FaxAlertMessage">FAXアラートメッセージ（OID: 1.3.6.1.2.1.43.18.1.1.8.1.4、設定されていない場合はnull）</param>
public sealed record PrinterStatusInfo(
    PrinterBasicInfo Basic,
    long CopyStatus,
    long ScanStatus,
    long FaxStatus,
    string? PrintAlertMessage,
    string? CopyAlertMessage,
    string? ScanAlertMessage,
    string? FaxAlertMessage
    )
{
}
#endregion

#region Printer Toner Information Record
/// <summary>
/// プリンターのトナー情報を表すレコードです。
/// 基本情報に加えて、各色のトナー残量を含みます。
/// </summary>
/// <param name="Basic">プリンター基本情報</param>
/// <param name="TonerBlack">ブラックトナー残量（パーセンテージ、デフォルト値：-1）</param>
/// <param name="TonerCyan">シアントナー残量（パーセンテージ、デフォルト値：-1）</param>
/// <param name="TonerMagenta">マゼンタトナー残量（パーセンテージ、デフォルト値：-1）</param>
/// <param name="TonerYellow">イエロートナー残量（パーセンテージ、デフォルト値：-1）</param>
public sealed record PrinterTonerInfo(
    PrinterBasicInfo Basic,
    int TonerBlack = -1,
    int TonerCyan = -1,
    int TonerMagenta = -1,
    int TonerYellow = -1)
{
}
#endregion
