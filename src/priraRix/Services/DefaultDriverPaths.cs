/*
 * Maps a manufacturer, or a model name plus type code, to a zip archive path inside the
 * drivers-cache folder under the agent config directory.
 */
using PriraRix.Common.Agent;

namespace PriraRix.Client.DesktopApp.Services;

public static class DefaultDriverPaths
{
    public static string CacheDir => System.IO.Path.Combine(AgentPaths.ConfigDirectory, "drivers-cache");

    public static string ForManufacturer(string manufacturer)
    {
        // Blank input falls back to KM; otherwise the code is trimmed and upper-cased, so " lxk "
        // gives LXK.zip.
        var m = string.IsNullOrWhiteSpace(manufacturer) ? "KM" : manufacturer.Trim().ToUpperInvariant();
        return System.IO.Path.Combine(CacheDir, m + ".zip");
    }

    public static string? ForModel(string? modelType, string? typeCode)
    {
        string mt = (modelType ?? string.Empty).Trim().ToUpperInvariant();
        if (mt.StartsWith("KM")) return ForManufacturer("KM");
        if (mt.StartsWith("LXK")) return ForManufacturer("LXK");
        // A non-empty model with no known prefix returns null, and typeCode is never consulted;
        // typeCode is matched case-sensitively, only when the model is empty.
        if (mt.Length > 0) return null;

        return typeCode switch
        {
            "B" => ForManufacturer("LXK"),
            "A" => ForManufacturer("KM"),
            _ => null,
        };
    }
}
