/*
 * Holds one model's OID map as read from the service JSON, and derives capability flags from it.
 * Each flag checks both the 2D and the 1D OID sets, so a capability counts when either set names a
 * relevant counter OID.
 */
using System.Text.Json.Serialization;

namespace PriraRix.Snmp.Models;

/// <summary>
/// JSON shape of the service contract:
/// { modelName, displayName, modelType, dimension, manufacturer, hrDeviceDesc, description, serialNumber, oid2d, oid1d, connectSupported }
/// </summary>
public sealed record OidMap(
    [property: JsonPropertyName("modelName")]        string  ModelName,
    [property: JsonPropertyName("displayName")]      string  DisplayName,
    [property: JsonPropertyName("modelType")]        string  ModelType,
    [property: JsonPropertyName("dimension")]        int     Dimension,
    [property: JsonPropertyName("manufacturer")]     string  Manufacturer,
    [property: JsonPropertyName("hrDeviceDesc")]     string  HrDeviceDesc,
    [property: JsonPropertyName("description")]      string  Description,
    [property: JsonPropertyName("serialNumber")]     string  SerialNumber,
    [property: JsonPropertyName("oid2d")]            OidSet  Oid2D,
    [property: JsonPropertyName("oid1d")]            OidSet  Oid1D,
    [property: JsonPropertyName("connectSupported")] bool?   ConnectSupported = null)
{
    /// <summary>
    /// Explicit support flag from the service; treated as supported when absent.
    /// </summary>
    [JsonIgnore]
    public bool IsConnectSupported => ConnectSupported ?? true;

    /// <summary>
    /// True when either set has any print color counter (full, single or twin); for example, a map
    /// where only Oid1D.PrintSingleColorCounter is filled still counts as color.
    /// </summary>
    [JsonIgnore]
    public bool IsColorModel
        => HasPrintColorCounter(Oid2D) || HasPrintColorCounter(Oid1D);

    /// <summary>
    /// True when either set has a scan total counter or a large scan counter.
    /// </summary>
    [JsonIgnore]
    public bool IsScanModel
        => HasScanOid(Oid2D) || HasScanOid(Oid1D);

    /// <summary>
    /// Takes null because a deserialized set may be absent; a null or whitespace-only OID string
    /// counts as missing.
    /// </summary>
    private static bool HasPrintColorCounter(OidSet? s) =>
        s is not null &&
        (!string.IsNullOrWhiteSpace(s.PrintFullColorCounter)
         || !string.IsNullOrWhiteSpace(s.PrintSingleColorCounter)
         || !string.IsNullOrWhiteSpace(s.PrintTwinColorCounter));

    /// <summary>
    /// Uses the same null and blank rules as the color check, applied to the two scan counters.
    /// </summary>
    private static bool HasScanOid(OidSet? s) =>
        s is not null &&
        (!string.IsNullOrWhiteSpace(s.ScanTotalCounter)
         || !string.IsNullOrWhiteSpace(s.LargeScanCounter));
}
