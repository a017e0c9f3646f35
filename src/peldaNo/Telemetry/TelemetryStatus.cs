/*
 * Maps SNMP printer readings for status, toner and counters into telemetry records, each built by
 * a static From factory that copies fields one to one. TelemetryCounter also carries its source
 * object as Detail.
 */
using PriraRix.Snmp.Models;

namespace PriraRix.Client.Agent.Telemetry;

/// <summary>
/// 프린터에서 읽어낸 측정치를 와이어 형식과 분리해 담는 레코드.
/// </summary>
public sealed record TelemetryStatus(
    long CopyStatus,
    long ScanStatus,
    long FaxStatus,
    string PrintAlert,
    string CopyAlert,
    string ScanAlert,
    string FaxAlert)
{
    /// <summary>
    /// Arguments follow the primary constructor order, so each *AlertMessage lands in the matching
    /// Alert property.
    /// </summary>
    public static TelemetryStatus From(PrinterStatusInfo s) => new(
        s.CopyStatus, s.ScanStatus, s.FaxStatus,
        s.PrintAlertMessage, s.CopyAlertMessage, s.ScanAlertMessage, s.FaxAlertMessage);
}

/// <summary>
/// Holds one value per toner color, copied unchanged from PrinterTonerInfo.
/// </summary>
public sealed record TelemetryToner(int Black, int Cyan, int Magenta, int Yellow)
{
    public static TelemetryToner From(PrinterTonerInfo t) =>
        new(t.TonerBlack, t.TonerCyan, t.TonerMagenta, t.TonerYellow);
}

public sealed record TelemetryCounter(
    int ColorCounter,
    int BlackCounter,
    int PrintTotalCounter,
    int CopyTotalCounter,
    int ScanTotalCounter,
    int FaxTotalCounter,
    int DuplexCounter,
    PrinterCounterInfo Detail)
{
    /// <summary>
    /// Besides the seven summary counters, c itself is passed as Detail.
    /// </summary>
    public static TelemetryCounter From(PrinterCounterInfo c) => new(
        c.ColorCounter, c.BlackCounter, c.PrintTotalCounter,
        c.CopyTotalCounter, c.ScanTotalCounter, c.FaxTotalCounter, c.DuplexCounter, c);
}
