namespace PriraRix.Common.Printing;

/// <summary>
/// Ip is null when the device URI has no numeric host. Protocol is a known lowercase scheme or
/// "unknown".
/// </summary>
public sealed record InstalledPrinter(
    string Name,
    string DeviceUri,
    string? Ip,
    bool IsDefault,
    string Protocol,
    /// <summary>CUPS printer-info (표시용 이름)</summary>
    string? DisplayName = null)
{
    /// <summary>리스트/팝업에서 보여줄 이름 (없으면 큐 이름)</summary>
    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(DisplayName) ? Name : DisplayName.Trim();
}
