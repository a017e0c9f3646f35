namespace PriraRix.Common.Devices;

// Pure decision for the headless scan-config self-healing loop, kept side-effect free so it is
// unit-testable without a stub UI window, stub MFP, or stub registry: caller feeds the current
// candidate IP (null when the laptop has no usable network), MFP reachability, and the IP that is
// already pending and when it first went pending (to carry the settle clock across runs); the
// caller performs any rewrite, grace state, or stale mark the returned decision calls for.
// This class must stay dependency-free (no MFP, UI, or registry calls).
public readonly record struct DriftInput(string RegisteredIp, string? CandidateIp, bool MfpReachable,
    string? PendingForIp, DateTimeOffset? PendingSince, DateTimeOffset Now, TimeSpan Settle);

public readonly record struct DriftResult(DriftDecision Decision, string? PendingForIp, DateTimeOffset? PendingSince);

public static class ScanDriftEvaluator
{
    public static DriftResult Evaluate(DriftInput input)
    {
        if (!string.IsNullOrWhiteSpace(input.CandidateIp)
            && string.Equals(input.RegisteredIp, input.CandidateIp, StringComparison.OrdinalIgnoreCase))
            return new DriftResult(DriftDecision.InSync, null, null);
        if (string.IsNullOrWhiteSpace(input.CandidateIp))
            return new DriftResult(DriftDecision.NoNetwork, input.PendingForIp, input.PendingSince);

        // Pending tracking: a fresh case for a new candidate IP starts the settle clock at Now;
        // repeat ticks for the same IP carry the existing clock across runs.
        var pendingFor = input.PendingForIp;
        var pendingSince = input.PendingSince;
        if (!string.Equals(pendingFor, input.CandidateIp, StringComparison.OrdinalIgnoreCase) || pendingSince is null)
        {
            pendingFor = input.CandidateIp;
            pendingSince = input.Now;
        }

        if (!input.MfpReachable)
            return new DriftResult(DriftDecision.Pending, pendingFor, pendingSince);
        if (input.Now - pendingSince.Value >= input.Settle)
            return new DriftResult(DriftDecision.ReadyToUpdate, pendingFor, pendingSince);
        return new DriftResult(DriftDecision.Pending, pendingFor, pendingSince);
    }
}

public enum DriftDecision { InSync, NoNetwork, Pending, ReadyToUpdate }
