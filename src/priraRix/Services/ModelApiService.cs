using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using PriraRix.Common;
using PriraRix.Common.Http;
using PriraRix.Snmp.Models;
using PriraRix.Snmp.OidMapping;

namespace PriraRix.Client.DesktopApp.Services;

public class ModelApiService
{
    private readonly HttpClient _http;

    public ModelApiService()
    {
        var baseUrl = AioBackendDefaults.Resolve();
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(6)
        };
        _http = CylarelUserAgent.Apply(_http);
    }

    public async Task<System.Collections.Generic.List<ModelSearchItem>>
        SearchAsync(string query, int limit = 20, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(query)) return new();
        try
        {
            var path = $"/api/public/models/search?q={System.Uri.EscapeDataString(query.Trim())}&limit={limit}";
            var resp = await _http.GetFromJsonAsync<StdEnvelope<System.Collections.Generic.List<ModelSearchItem>>>(path, ct).ConfigureAwait(false);
            return resp?.Content ?? new();
        }
        catch { return new(); }
    }
}

public class ModelSearchItem
{
    [JsonPropertyName("modelInfoId")] public int? ModelInfoId { get; set; }
    [JsonPropertyName("modelName")] public string? ModelName { get; set; }
    [JsonPropertyName("displayName")] public string? DisplayName { get; set; }
    [JsonPropertyName("manufacturer")] public string? Manufacturer { get; set; }
    [JsonPropertyName("modelType")] public string? ModelType { get; set; }
    [JsonPropertyName("seriesInfoId")] public int? SeriesInfoId { get; set; }

    public string Label => DisplayName ?? ModelName ?? "";
    /// <summary>
    /// typeCodes 매칭용 벤더 약자.
    /// 'B' = Lexmark(LXK). 그 외는 'A' fallback.
    /// </summary>
    public string TypeCode => (Manufacturer ?? "").ToUpperInvariant() == "LXK" ? "B" : "A";
    /// <summary>표시 이름 재사용</summary>
    public override string ToString() => DisplayName ?? ModelName ?? "";
}

/// <summary>
/// SNMP 디바이스 설명 문자열("Cylarel A920WE", "Cylarel a920we") → OidMap 매칭.
/// 프린터마다 prefix 가 다름 (Cylarel / KM / Lexmark / 다른 벤더).
/// 토큰 후보를 generic 하게 생성해서 차례로 시도.
/// </summary>
public static class ModelNameResolver
{
    public static async System.Threading.Tasks.Task<OidMap?>
        ResolveAsync(OidMapClient client, string? rawDescription, System.Threading.CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(rawDescription)) return null;

        foreach (var candidate in ExtractCandidates(rawDescription!))
        {
            try
            {
                var oidMap = await client.GetAsync(candidate, forceRefresh: false, ct);
                if (oidMap != null) return oidMap;
            }
            catch { /* try next */ }
        }
        return null;
    }

    /// <summary>토큰화된 후보 generator — Cylarel/KM/Lexmark/etc prefix 전부 대응.</summary>
    public static System.Collections.Generic.IEnumerable<string> ExtractCandidates(string raw)
    {
        var clean = raw.Trim().TrimEnd('\0').Trim();
        if (clean.Length == 0) yield break;
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        var tokens = clean.Split(new[] { ' ', '\t', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
        int firstModelIdx = -1;
        for (int i = 0; i < tokens.Length; i++)
        {
            if (IsModelToken(tokens[i])) { firstModelIdx = i; break; }
        }

        // 모델 토큰의 canonical 형태도 함께 계산 — Lexmark 가변 모델명 (CS622DP3 vs CS622de) 대응.
        string? canonical = null;
        if (firstModelIdx >= 0)
            canonical = ExtractCanonicalModel(tokens[firstModelIdx]);

        if (firstModelIdx > 0 && IsLikelyVendor(tokens[0]))
        {
            var combinedRaw = $"{tokens[0]} {tokens[firstModelIdx]}";
            if (seen.Add(combinedRaw)) yield return combinedRaw;
        }

        if (firstModelIdx >= 0)
        {
            var bare = tokens[firstModelIdx];
            if (seen.Add(bare)) yield return bare;
        }

        // raw 모델 토큰이 매칭 안 될 때 suffix 를 뗀 canonical 후보 시도.
        // 벤더 prefix 결합 후보도 같이.
        if (canonical != null && firstModelIdx > 0 && IsLikelyVendor(tokens[0]))
        {
            var combinedCanonical = $"{tokens[0]} {canonical}";
            if (seen.Add(combinedCanonical)) yield return combinedCanonical;
        }
        if (canonical != null && seen.Add(canonical)) yield return canonical;

        if (seen.Add(clean)) yield return clean;
    }

    /// <summary>
    /// Lexmark 가변 모델 canonical 추출 — suffix 를 뗀 짧은 prefix 만 반환.
    /// (예) "CS622DP3" → "CS622", "C950de"  → "C950", "XC8340" → "XC8340" (suffix 없음).
    /// letter-digits 매칭 실패 시 null.
    /// </summary>
    private static string? ExtractCanonicalModel(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        // 단순 케이스: 단일 letter prefix (1 letter + 3 digits). 예: "C950de" → "C950", "X658de" → "X658",
        // "T656" → "T656".
        var simple = System.Text.RegularExpressions.Regex.Match(token, @"^[A-Za-z]\d{3}");
        if (simple.Success) return simple.Value.ToUpperInvariant();
        // 다중 letter prefix (2 letters + 4 digits). 예: "XC8340" → "XC8340" (suffix 없음).
        var multi = System.Text.RegularExpressions.Regex.Match(token, @"^[A-Za-z]{2}\d{4}");
        if (multi.Success) return multi.Value.ToUpperInvariant();
        // 다중 letter prefix (2 letters + 3 digits). 예: "MX532dbe" → "MX532", "CS622DP3" → "CS622".
        var multiShort = System.Text.RegularExpressions.Regex.Match(token, @"^[A-Za-z]{2}\d{3}");
        if (multiShort.Success) return multiShort.Value.ToUpperInvariant();
        return null;
    }

    private static bool IsModelToken(string s)
    {
        if (s.Length < 2) return false;
        bool hasLetter = false, hasDigit = false;
        foreach (var c in s)
        {
            if (char.IsLetter(c)) hasLetter = true;
            else if (char.IsDigit(c)) hasDigit = true;
            else if (c != '-' && c != '_') return false;
        }
        return hasLetter && hasDigit;
    }

    private static bool IsLikelyVendor(string s) =>
        s.Equals("Cylarel", System.StringComparison.OrdinalIgnoreCase)
        || s.Equals("Lexmark", System.StringComparison.OrdinalIgnoreCase)
        || s.Equals("LXK", System.StringComparison.OrdinalIgnoreCase)
        || s.Equals("KM", System.StringComparison.OrdinalIgnoreCase)
        || s.Equals("Konica", System.StringComparison.OrdinalIgnoreCase)
        || s.Equals("HP", System.StringComparison.OrdinalIgnoreCase)
        || s.Equals("Canon", System.StringComparison.OrdinalIgnoreCase)
        || s.Equals("Epson", System.StringComparison.OrdinalIgnoreCase)
        || s.Equals("Brother", System.StringComparison.OrdinalIgnoreCase);
}
