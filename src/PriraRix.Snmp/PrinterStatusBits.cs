/*
 * Holds the numeric state codes and bit flags for printer status: host-resource device states,
 * printer error-state bits, and KMWAgent-v2 copy, scan, fax and function status values. It also
 * has one helper that turns a free-text alert message into printer error-state bits by keyword
 * matching. Flag groups are meant to be combined with bitwise OR and tested with AND. The device
 * and function status groups are plain codes that get compared whole.
 */
namespace PriraRix.Snmp;

/// <summary>
/// RFC 3805 (Printer MIB) and KMWAgent-v2 state bit/value constants. Mirrors
/// src/pc-client/printer_status.py — kept as plain consts for direct parity.
/// </summary>
public static class PrinterStatusBits
{
    // disconnected is a synthetic bit we set on the emitted payload when the
    // printer is unreachable, so the app's existing dashboard logic (which
    // reads the `disconnected` bit) keeps working without app-side changes.
    public const long Disconnected = 0x40000;

    // hrDeviceStatus (RFC 2790)
    public const long OtherDevice = 0x20000;
    public const long NoSupport = 0x10000;
    /// <summary>
    /// DevUnknown through DevDown are sequential codes from 1 to 5, one per state, so a device
    /// status equals exactly one of them rather than combining several.
    /// </summary>
    public const long DevUnknown = 1;
    public const long DevRunning = 2;
    public const long DevWarning = 3;
    public const long DevTesting = 4;
    public const long DevDown = 5;

    // hrPrinterDetectedErrorState bits (RFC 3805 A.2)
    public const long PrtOther = 0x0001;
    public const long PrtUnknown = 0x0002;
    public const long PrtIdle = 0x0003;
    public const long PrtPrinting = 0x0004;
    public const long PrtWarmup = 0x0005;
    public const long PrtOverduePreventMaint = 0x0002;
    public const long PrtInputTrayEmpty = 0x0004;
    public const long PrtOutputFull = 0x0008;
    public const long PrtOutputNearFull = 0x0010;
    public const long PrtMarkerSupplyMissing = 0x0020;
    public const long PrtOutputTrayMissing = 0x0040;
    public const long PrtInputTrayMissing = 0x0080;
    public const long PrtSvcRequested = 0x0100;
    public const long PrtOffline = 0x0200;
    public const long PrtJammed = 0x0400;
    public const long PrtDoorOpen = 0x0800;
    public const long PrtNoToner = 0x1000;
    public const long PrtLowToner = 0x2000;
    public const long PrtNoPaper = 0x4000;
    public const long PrtLowPaper = 0x8000;
    public const long PrtServiceManCall = 0x10000;

    // KMWAgent-v2 consumable device enum values
    public const long CopyReady = 0;
    /// <summary>
    /// Each copy flag is a distinct single bit and CopyReady is 0, so ready means no bit is set.
    /// For example, 0x0082 reads as CopyErrorPaperEnd plus CopyAlertTonerLow.
    /// </summary>
    public const long CopyAlertOther = 0x0001;
    public const long CopyAlertTonerLow = 0x0002;
    public const long CopyAlertOccupied = 0x0004;
    public const long CopyAlertWarmup = 0x0008;
    public const long CopyErrorOther = 0x0010;
    public const long CopyErrorScannerCoverOpen = 0x0020;
    public const long CopyErrorPlotterCoverOpen = 0x0040;
    public const long CopyErrorPaperEnd = 0x0080;
    public const long CopyErrorScannerPaperJam = 0x0100;
    public const long CopyErrorPlotterPaperJam = 0x0200;
    public const long CopyErrorTonerEnd = 0x0400;
    public const long CopyServiceManCall = 0x0800;

    /// <summary>
    /// Scan flags are distinct single bits from 0x0001 to 0x0200, with ScanReady as 0. Their
    /// meanings differ from the copy flags at the same positions, so a value must be read against
    /// the group it came from.
    /// </summary>
    public const long ScanReady = 0;
    public const long ScanErrorPaperOnGlass = 0x0001;
    public const long ScanErrorAdfLiftUp = 0x0002;
    public const long ScanErrorAdfJam = 0x0004;
    public const long ScanErrorAdfCoverOpen = 0x0008;
    public const long ScanErrorOther = 0x0010;
    public const long ScanErrorUserMaintenance = 0x0020;
    public const long ScanServiceManCall = 0x0040;
    public const long ScanPowerOff = 0x0080;
    public const long ScanAlertOccupied = 0x0100;
    public const long ScanAlertOther = 0x0200;

    /// <summary>
    /// The fax flags from 0x0001 through 0x0400 use the same names as the copy flags at those bits.
    /// At 0x0800 they diverge: it means a communication error for fax but a service call for copy.
    /// </summary>
    public const long FaxReady = 0;
    public const long FaxAlertOther = 0x0001;
    public const long FaxAlertTonerLow = 0x0002;
    public const long FaxAlertOccupied = 0x0004;
    public const long FaxAlertWarmup = 0x0008;
    public const long FaxErrorOther = 0x0010;
    public const long FaxErrorScannerCoverOpen = 0x0020;
    public const long FaxErrorPlotterCoverOpen = 0x0040;
    public const long FaxErrorPaperEnd = 0x0080;
    public const long FaxErrorScannerPaperJam = 0x0100;
    public const long FaxErrorPlotterPaperJam = 0x0200;
    public const long FaxErrorTonerEnd = 0x0400;
    public const long FaxErrorCommunication = 0x0800;
    public const long FaxErrorMaintenance = 0x1000;
    public const long FaxServiceManCall = 0x2000;

    // KMWAgent-v2 status enum values
    public const long KmFunFatal = 3;
    /// <summary>
    /// These codes are neither contiguous (6 and 8 are absent) nor single bits. For example, 3 and
    /// 5 share a bit, so they can only be compared for equality, not masked.
    /// </summary>
    public const long KmFunError = 4;
    public const long KmFunWarning = 5;
    public const long KmFunNotReady = 7;
    public const long KmFunReady = 9;
    public const long KmFunProcessing = 10;
    public const long KmFunPrinting = 11;
    public const long KmFunScanning = 12;
    public const long KmFunCopying = 13;
    public const long KmFunReceiving = 14;
    public const long KmFunSending = 15;
    public const long KmFunPause = 16;

    /// <summary>
    /// Scan status codes skip 5, and KmScanReady is 6, so readiness is an equality check.
    /// </summary>
    public const long KmScanFatalError = 1;
    public const long KmScanError = 2;
    public const long KmScanWarning = 3;
    public const long KmScanScanning = 4;
    public const long KmScanReady = 6;

    // Keyword substrings matched against the spaces-stripped, upper-cased
    // alert message.
    private const string KmKwServiceCall = "SERVICECALL";
    /// <summary>
    /// These are written upper-case without spaces to match the normalized message. Matching uses
    /// Contains, so "JAM" fires for any text holding that sequence anywhere.
    /// </summary>
    private const string KmKwPaperJam = "JAM";
    private const string KmKwNoToner = "TONEREMPTY";
    private const string KmKwLowToner = "TONERNEAREMPTY";
    private const string KmKwNoPaper = "NOPAPER";
    private const string KmKwLowPaper = "LOWPAPER";
    private const string KmKwCoverOpen = "COVEROPEN";

    /// <summary>
    /// Best-effort translation of the proprietary alert-message text into
    /// RFC 3805 state bits, so it surfaces in the dashboard's friendly-name
    /// column instead of as an opaque numeric code. Returns 0 when the text
    /// is unrecognizable.
    /// </summary>
    public static long KmAlertMessageToState(string alertMessage)
    {
        // A null or empty message yields no bits. A message of only spaces also yields 0, because
        // it normalizes to an empty string that contains no keyword.
        if (string.IsNullOrEmpty(alertMessage)) return 0;
        // Only the space character is removed, so "Toner Empty" matches but "Toner-Empty" does
        // not. ToUpperInvariant makes the match case-insensitive regardless of culture.
        string normalized = alertMessage.Replace(" ", "").ToUpperInvariant();
        long bits = 0;
        // Each check ORs its own bit independently, so several keywords combine. For example,
        // "Cover Open, No Paper" becomes "COVEROPEN,NOPAPER", giving 0x0800 | 0x4000 = 0x4800.
        if (normalized.Contains(KmKwServiceCall)) bits |= PrtServiceManCall;
        if (normalized.Contains(KmKwPaperJam)) bits |= PrtJammed;
        if (normalized.Contains(KmKwNoToner)) bits |= PrtNoToner;
        // "TONERNEAREMPTY" does not contain "TONEREMPTY", because "NEAR" sits between the two
        // parts. A near-empty message therefore sets only PrtLowToner (0x2000), not PrtNoToner.
        if (normalized.Contains(KmKwLowToner)) bits |= PrtLowToner;
        if (normalized.Contains(KmKwNoPaper)) bits |= PrtNoPaper;
        if (normalized.Contains(KmKwLowPaper)) bits |= PrtLowPaper;
        if (normalized.Contains(KmKwCoverOpen)) bits |= PrtDoorOpen;
        return bits;
    }
}
