namespace PriraRix.Common.Devices;

// Length limit for the scan address-book entry name shown on the MFP.
public static class ScanEntryNameRules
{
    public const int MaxLength = 10;

    /// <summary>
    /// Null or empty never counts as too long; exactly 10 characters passes.
    /// </summary>
    public static bool TooLong(string text) => !string.IsNullOrEmpty(text) && text.Length > MaxLength;

    public static readonly string TooLongErrorMessage = $"스캔 주소록 이름은 {MaxLength}자를 넘을 수 없습니다.";
}
