using System.Security.Cryptography;
using PriraRix.Common;
using PriraRix.Common.Agent;
using PriraRix.Common.Security;

namespace PriraRix.Tests.Common;

// One class: these share ~/.prirarix/agent-config.json and secret.key under the test HOME; it runs alone,
// since one case leaves the config unreadable for a moment.
[CollectionDefinition("config", DisableParallelization = true)]
public class ConfigCollection;

[Collection("config")]
public class AgentConfigTests
{
    [Fact]
    public void ConfigIsCreatedOnceWithProtectedSecretsAndReadBack()
    {
        var created = AgentConfigStore.LoadOrCreate();
        var creds = AgentConfigStore.Load();
        Assert.NotNull(creds);

        var onDisk = File.ReadAllText(Path.Combine(AgentPaths.ConfigDirectory, "agent-config.json"));
        Assert.DoesNotContain(creds!.Password, onDisk);
        Assert.DoesNotContain(creds.CertPassword, onDisk);
        Assert.Contains(created.ProtectedPassword, onDisk);

        var again = AgentConfigStore.LoadOrCreate();
        Assert.Equal(created.AgentId, again.AgentId);
        Assert.Equal(creds, AgentConfigStore.Load());
        Assert.Equal(created.AgentId, AgentConfigStore.LoadTelemetrySettings().AgentId);
        Assert.Equal(created.BackendBaseUrl, AioBackendDefaults.Resolve());

        // A config that can't be read (half-written, broken by hand) is not replaced by a new one.
        var file = Path.Combine(AgentPaths.ConfigDirectory, "agent-config.json");
        File.WriteAllText(file, onDisk[..^5]);
        try
        {
            Assert.Throws<IOException>(() => AgentConfigStore.LoadOrCreate());
            Assert.Equal(onDisk[..^5], File.ReadAllText(file));
        }
        finally { File.WriteAllText(file, onDisk); }
    }

    [Fact]
    public void SecretProtectorRoundTripsAndRejectsTamperedValues()
    {
        var p = SecretProtector.CreateDefault();
        var prot = p.Protect("관리자-pw!");
        Assert.NotEqual("관리자-pw!", prot);
        Assert.Equal("관리자-pw!", SecretProtector.CreateDefault().Unprotect(prot));

        var bytes = Convert.FromBase64String(prot);
        bytes[^1] ^= 0x01;
        Assert.ThrowsAny<CryptographicException>(() => p.Unprotect(Convert.ToBase64String(bytes)));
    }

    [Fact]
    public void ScanLocationChangePersistsAndSplitsSftpRootAndFolder()
    {
        var dir = Path.Combine(TestHome.Root, "picked", "MyScans");
        var (ok, _) = ScanLocation.Change(dir + Path.DirectorySeparatorChar);
        Assert.True(ok);
        Assert.Equal(dir, ScanLocation.CurrentTarget());
        Assert.Equal(Path.Combine(TestHome.Root, "picked"), ScanLocation.SftpChrootRoot());
        Assert.Equal("/MyScans", ScanLocation.SftpRegisteredFolder());

        // A folder that can't be created (its parent is a file) is refused and the old one stays.
        var file = Path.Combine(TestHome.Root, "not-a-dir");
        File.WriteAllText(file, "x");
        var (ok2, msg) = ScanLocation.Change(Path.Combine(file, "sub"));
        Assert.False(ok2);
        Assert.False(string.IsNullOrEmpty(msg));
        Assert.Equal(dir, ScanLocation.Target());
    }
}
