using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriraRix.Common.Agent;

namespace PriraRix.Common.Devices;

/// <summary>
/// Local-authoritative store for the device registry. The co-resident local service is the only
/// writer. The MSI and tech portal never write this directly; they drop a take-effect-now intent
/// file into the inbox that the local service claims and applies. One JSON file per device plus
/// any intent files in inbox; no shared-file locking across processes.
/// </summary>
public static class ManagedDeviceStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    private static string ManagedDir => Path.Combine(AgentPaths.ConfigDirectory, "managed");
    private static string InboxDir => Path.Combine(AgentPaths.ConfigDirectory, "inbox");

    private static string NowUtc() => DateTimeOffset.UtcNow.ToString("o");

    // MSI/portal side: append the intent; the co-resident local service claims and applies it.
    public static void WriteIntent(DeviceIntent intent)
    {
        try
        {
            intent.AtUtc ??= NowUtc();
            Directory.CreateDirectory(InboxDir);
            var path = Path.Combine(InboxDir, Guid.NewGuid().ToString("N") + ".json");
            AtomicWrite(path, JsonSerializer.Serialize(intent, Json));
        }
        catch { /* inbox contention: the next successful delivery re-drives state */ }
    }

    // ---- managed-device reads / snapshot ---------------------------------

    public static List<ManagedDevice> LoadAll()
    {
        var result = new List<ManagedDevice>();
        if (!Directory.Exists(ManagedDir)) return result;
        foreach (var f in Directory.GetFiles(ManagedDir, "*.json"))
        {
            try
            {
                var d = JsonSerializer.Deserialize<ManagedDevice>(File.ReadAllText(f), Json);
                if (d != null && !string.IsNullOrEmpty(d.DeviceId)) result.Add(d);
            }
            catch { /* skip an unreadable file rather than crash the service */ }
        }
        return result;
    }

    public static ManagedDevice? Get(string deviceId) => LoadAll().FirstOrDefault(d => d.DeviceId == deviceId);

    // Devices we manage whose scan target is an IP, for the local service's drift loop and the
    // mid-liveness MFP IP rescan. Only managed scanners are rewritten; external configs are left alone.
    public static List<ManagedDevice> ScanIpManaged()
        => LoadAll().Where(d => d.Scan.ManagedByUs && d.Scan.State == CapabilityState.Managed
            && d.Scan.Target?.Kind == ScanTargetKind.Ip && !string.IsNullOrWhiteSpace(d.Scan.Target?.EntryName)).ToList();

    // ---- local-service writes (authoritative) ----------------------------

    // Apply queued intent files into device records. This is the co-resident local service's
    // reaction to MSI/portal requests, so writes take effect before the next telemetry cycle.
    public static int IngestInbox()
    {
        if (!Directory.Exists(InboxDir)) return 0;
        var files = Directory.GetFiles(InboxDir, "*.json").OrderBy(f => SafeWriteTime(f)).ToList();
        var applied = 0;
        foreach (var f in files)
        {
            try
            {
                var intent = JsonSerializer.Deserialize<DeviceIntent>(File.ReadAllText(f), Json);
                if (intent is not null)
                {
                    Apply(intent);
                    applied++;
                }
                File.Delete(f);  // consumed (or unreadable/garbage); drop it so it cannot loop
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // file I/O failed: the intent stays in the inbox for the next run
            }
            catch
            {
                try { File.Delete(f); } catch { }  // corrupt intent files are discarded, not retried
            }
        }
        return applied;
    }

    private static void Apply(DeviceIntent intent)
    {
        var d = FindOrCreate(intent);
        if (!string.IsNullOrWhiteSpace(intent.Serial)) d.Identity.Serial = intent.Serial;
        if (!string.IsNullOrWhiteSpace(intent.Model)) d.Identity.Model = intent.Model;
        if (!string.IsNullOrWhiteSpace(intent.Manufacturer)) d.Identity.Manufacturer = intent.Manufacturer;
        if (!string.IsNullOrWhiteSpace(intent.Mac)) d.Identity.Mac = intent.Mac;
        if (!string.IsNullOrWhiteSpace(intent.MfpIp)) { d.Mfp.LastIp = intent.MfpIp; d.Mfp.LastSeenUtc = NowUtc(); }

        switch (intent.Action)
        {
            case IntentAction.PrintInstalled:
                d.Print.State = CapabilityState.Managed;
                d.Print.ManagedByUs = true;
                d.Print.Queues = (intent.Queues ?? new()).Where(q => !string.IsNullOrWhiteSpace(q)).Select(q => new PrintQueue { Name = q, CreatedByUs = true }).ToList();
                d.Print.UpdatedAtUtc = NowUtc();
                break;
            case IntentAction.ScanRegistered:
                d.Scan.State = CapabilityState.Managed;
                d.Scan.ManagedByUs = true;
                d.Scan.Target = intent.ScanTarget;
                d.Scan.RegisteredLaptopIp = intent.RegisteredLaptopIp;
                d.Scan.CylarelAdminPasswordProtected = intent.CylarelAdminPasswordProtected;
                d.Scan.UpdatedAtUtc = NowUtc();
                break;
            case IntentAction.PrintRemoved:
                d.Print.State = CapabilityState.Removed;
                d.Print.ManagedByUs = false;
                d.Print.Queues.Clear();
                d.Print.UpdatedAtUtc = NowUtc();
                break;
            case IntentAction.ScanRemoved:
                d.Scan.State = CapabilityState.Removed;
                d.Scan.ManagedByUs = false;
                d.Scan.Target = null;
                d.Scan.UpdatedAtUtc = NowUtc();
                break;
        }
        d.UpdatedAtUtc = NowUtc();
        Save(d);
    }

    private static ManagedDevice FindOrCreate(DeviceIntent intent)
    {
        var list = LoadAll();
        if (!string.IsNullOrWhiteSpace(intent.Serial))
        {
            var bySerial = list.FirstOrDefault(d => d.Identity.Serial == intent.Serial);
            if (bySerial != null) return bySerial;
            // The same MFP may have first been seen without EEPROM serial during provisioning.
            // Merge that serial-less record into its serial identity instead of forking drift watches.
            var byIp = list.FirstOrDefault(d => string.IsNullOrEmpty(d.Identity.Serial)
                && !string.IsNullOrEmpty(intent.MfpIp) && d.Mfp.LastIp == intent.MfpIp);
            if (byIp != null)
            {
                var oldId = byIp.DeviceId;
                byIp.Identity.Serial = intent.Serial;
                byIp.DeviceId = intent.Serial;
                Save(byIp);
                if (!IdEquals(oldId, byIp.DeviceId)) DeleteFile(oldId);
                return byIp;
            }
            return NewDevice(intent, intent.Serial);
        }
        var match = list.FirstOrDefault(d => string.IsNullOrEmpty(d.Identity.Serial)
            && !string.IsNullOrEmpty(intent.MfpIp) && d.Mfp.LastIp == intent.MfpIp);
        if (match != null) return match;
        var idSuffix = intent.MfpIp ?? intent.Model ?? Guid.NewGuid().ToString("N")[..8];
        return NewDevice(intent, "prov-" + idSuffix);
    }

    private static ManagedDevice NewDevice(DeviceIntent intent, string id) => new()
    {
        DeviceId = id,
        Identity = { Serial = intent.Serial, Model = intent.Model, Manufacturer = intent.Manufacturer, Mac = intent.Mac },
        Mfp = { LastIp = intent.MfpIp, LastSeenUtc = NowUtc() },
        CreatedAtUtc = NowUtc()
    };

    // Reconcile print queues against a fresh inventory. External queues are now listed too, because
    // the customer manages them and the portal needs to show them.
    public static void ReconcilePrintQueues(IReadOnlyCollection<ObservedQueue> observed)
    {
        var names = new HashSet<string>(observed.Select(o => o.Name), StringComparer.OrdinalIgnoreCase);
        foreach (var d in LoadAll())
        {
            var changed = false;
            if (d.Print.ManagedByUs && d.Print.State == CapabilityState.Managed && d.Print.Queues.Count > 0)
            {
                // A managed queue that has vanished from spooler is stale (designed: MFP swap / manual delete).
                if (!d.Print.Queues.Any(q => names.Contains(q.Name)))
                {
                    d.Print.State = CapabilityState.Stale;
                    changed = true;
                }
            }
            else if (!d.Print.ManagedByUs && (d.Print.State == default(CapabilityState) || d.Print.State == CapabilityState.Removed) && !string.IsNullOrEmpty(d.Mfp.LastIp))
            {
                var mine = observed.Where(o => !string.IsNullOrEmpty(o.Host) && o.Host == d.Mfp.LastIp).ToList();
                if (mine.Count > 0)
                {
                    d.Print.State = CapabilityState.External;
                    d.Print.Queues = mine.Select(o => new PrintQueue { Name = o.Name, CreatedByUs = false }).ToList();
                    changed = true;
                }
            }
            if (changed) { d.Print.UpdatedAtUtc = NowUtc(); Save(d); }
        }
    }

    public static void MarkScanStale(string deviceId)
    {
        var d = Get(deviceId);
        if (d == null || !d.Scan.ManagedByUs) return;
        d.Scan.State = CapabilityState.Stale;
        d.Scan.UpdatedAtUtc = NowUtc();
        d.UpdatedAtUtc = NowUtc();
        Save(d);
    }

    public static void StopScanManaging(string deviceId)
    {
        var d = Get(deviceId);
        if (d == null) return;
        d.Scan.State = CapabilityState.Removed;
        d.Scan.ManagedByUs = false;
        d.Scan.Target = null;
        d.Scan.RegisteredLaptopIp = null;
        d.Scan.UpdatedAtUtc = NowUtc();
        d.UpdatedAtUtc = NowUtc();
        Save(d);
    }

    public static void UpdateCylarelAdminPassword(string deviceId, string protectedPassword)
    {
        var d = Get(deviceId);
        if (d == null) return;
        d.Scan.CylarelAdminPasswordProtected = protectedPassword;
        d.Scan.UpdatedAtUtc = NowUtc();
        d.UpdatedAtUtc = NowUtc();
        Save(d);
    }

    // Successful drift rewrite: keep the EntryName opaque, update only the host value.
    public static void UpdateScanTargetIp(string deviceId, string newIp)
    {
        var d = Get(deviceId);
        if (d?.Scan.Target == null) return;
        d.Scan.Target.Kind = ScanTargetKind.Ip;
        d.Scan.Target.Value = newIp;
        d.Scan.RegisteredLaptopIp = newIp;
        d.Scan.State = CapabilityState.Managed;
        d.Scan.UpdatedAtUtc = NowUtc();
        d.UpdatedAtUtc = NowUtc();
        Save(d);
    }

    // ---- raw I/O ----------------------------------------------------------

    public static void Save(ManagedDevice d)
    {
        Directory.CreateDirectory(ManagedDir);
        AtomicWrite(PathFor(d.DeviceId), JsonSerializer.Serialize(d, Json));
    }

    public static void Remove(string deviceId) => DeleteFile(deviceId);

    private static string PathFor(string deviceId) => Path.Combine(ManagedDir, FileId(deviceId) + ".json");

    private static void DeleteFile(string deviceId)
    {
        try { var p = PathFor(deviceId); if (File.Exists(p)) File.Delete(p); } catch { }
    }

    private static void AtomicWrite(string path, string content)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    private static string FileId(string id)
    {
        var sb = new StringBuilder(id.Length);
        foreach (var c in id) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        var s = sb.ToString().Trim('_');
        return s.Length == 0 ? "device" : s;
    }

    private static bool IdEquals(string a, string b) => FileId(a) == FileId(b);

    private static DateTime SafeWriteTime(string f)
    {
        try { return File.GetLastWriteTimeUtc(f); } catch { return DateTime.MinValue; }
    }
}
