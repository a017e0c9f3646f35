using System.Text.Json.Serialization;

namespace PriraRix.Snmp.OidMapping;

/// <summary>
/// Canonical response envelope:
/// <c>{ status, code, content, message }</c>.
/// </summary>
public sealed record ApiEnvelope<T>(
    [property: JsonPropertyName("status")]  int     Status,
    [property: JsonPropertyName("code")]    string  Code,
    [property: JsonPropertyName("content")] T       Content,
    [property: JsonPropertyName("message")] string? Message = null);
