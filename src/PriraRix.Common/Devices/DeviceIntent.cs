namespace PriraRix.Common.Devices;

/// <summary>
/// User intent for a device; used to tell "intent said yes, physically
/// missing" (degraded) from "user never asked for this" (preserve).
/// </summary>
public sealed class DeviceIntent
{
    public string? Serial { get; set; }
    /// <summary>
    /// Normalized family slug if the wizard supplied one, otherwise the raw
    /// sanitized model string.
    /// </summary>
    public string? Model { get; set; }
    public string? Manufacturer { get; set; }
    public string? Mac { get; set; }
    public string? MfpIp { get; set; }                    // from connectivity probe (optional column)
    public IntentAction Action { get; set; }              // PrintInstalled | ScanRegistered | PrintRemoved | ScanRemoved
    public List<string>? Queues { get; set; }             // queue names the wizard saw / will ensure (PrintInstalled)
    public ScanTarget? ScanTarget { get; set; }           // ScanRegistered only
    public string? RegisteredLaptopIp { get; set; }       // ScanRegistered: laptop LAN IP at wizard time
    public string? CylarelAdminPasswordProtected { get; set; } // ScanRegistered: protected admin password for later login / uninstall
    public string? AtUtc { get; set; }
}

public enum IntentAction { PrintInstalled, ScanRegistered, PrintRemoved, ScanRemoved }
