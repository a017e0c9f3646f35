using PriraRix.Common.Agent;
using PriraRix.Common.Devices;

namespace PriraRix.Tests.Common;

public class DeviceRegistryTests
{
    [Fact]
    public void WrittenIntentIsIngestedIntoAManagedScanDevice()
    {
        Assert.StartsWith(TestHome.Root, AgentPaths.ConfigDirectory);
        ManagedDeviceStore.WriteIntent(new DeviceIntent
        {
            Serial = "SN-REG-1", Model = "Cylarel A920WE", MfpIp = "10.88.0.21",
            Action = IntentAction.ScanRegistered, RegisteredLaptopIp = "10.88.0.1",
            ScanTarget = new ScanTarget { Kind = ScanTargetKind.Ip, Value = "10.88.0.1", EntryName = "PC-scan", Port = 50443 },
        });

        Assert.Equal(1, ManagedDeviceStore.IngestInbox());
        Assert.Equal(0, ManagedDeviceStore.IngestInbox());

        var d = ManagedDeviceStore.Get("SN-REG-1");
        Assert.NotNull(d);
        Assert.Equal(CapabilityState.Managed, d!.Scan.State);
        Assert.Equal("10.88.0.21", d.Mfp.LastIp);
        Assert.Contains(ManagedDeviceStore.ScanIpManaged(), m => m.DeviceId == "SN-REG-1" && m.Scan.Target!.EntryName == "PC-scan");
    }

    [Fact]
    public void DriftEvaluatorDecidesByCandidateReachabilityAndSettle()
    {
        var now = DateTimeOffset.UtcNow;
        var settle = TimeSpan.FromMinutes(2);
        DriftResult Eval(string? cand, bool reach, string? pendFor = null, DateTimeOffset? since = null)
            => ScanDriftEvaluator.Evaluate(new DriftInput("10.0.0.5", cand, reach, pendFor, since, now, settle));

        Assert.Equal(DriftDecision.InSync, Eval("10.0.0.5", true).Decision);
        Assert.Equal(DriftDecision.NoNetwork, Eval(null, true).Decision);

        var fresh = Eval("10.0.0.9", true);
        Assert.Equal(DriftDecision.Pending, fresh.Decision);
        Assert.Equal(("10.0.0.9", (DateTimeOffset?)now), (fresh.PendingForIp, fresh.PendingSince));

        Assert.Equal(DriftDecision.Pending, Eval("10.0.0.9", false, "10.0.0.9", now - settle * 2).Decision);
        Assert.Equal(DriftDecision.ReadyToUpdate, Eval("10.0.0.9", true, "10.0.0.9", now - settle).Decision);
        // another candidate restarts the settle clock
        Assert.Equal(DriftDecision.Pending, Eval("10.0.0.7", true, "10.0.0.9", now - settle * 2).Decision);
    }
}
