namespace PriraRix.Client.Agent.Telemetry;

/// <summary>
/// 보고 주기 공유 슬롯의 수학 — <c>PeriodicCollectorService</c>의 슬롯 분산이 쓴다.
/// 오프셋이 주기 범위 밖이거나 음수여도 나머지를 양수로 맞춰 계산한다.
/// </summary>
public static class CollectorSlots
{
    /// <summary>offset만큼 밀린 주기(period) 격자에서 t 이상인 가장 이른 슬롯 — 격자의 기준은 Unix epoch(1970-01-01T00:00:00Z).</summary>
    public static DateTimeOffset NextAtOrAfter(DateTimeOffset t, TimeSpan period, TimeSpan offset)
    {
        // Sub-second periods truncate to 0, so the clamp to 1 second keeps the modulo and division
        // off zero.
        var p = Math.Max(1, (long)period.TotalSeconds);
        // Example: p=300 and offset=-60s give o=240, so slots fall 240s past each 300s multiple.
        var o = ((long)offset.TotalSeconds % p + p) % p;   // 양수 모드(0 ≤ o < p)
        var slot = DateTimeOffset.FromUnixTimeSeconds((long)Math.Floor((t.ToUnixTimeSeconds() - o) / (double)p) * p + o);
        while (slot < t) slot = slot.AddSeconds(p);
        return slot;
    }
}
