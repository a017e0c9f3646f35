namespace PriraRix.Common.Devices;

/// <summary>
/// Per-device dynamic state. Persisted as managed/&lt;DeviceId&gt;.json under ~/.prirarix.
/// Newer fields have defaults so old record files still deserialize.
/// </summary>
public sealed class ManagedDevice
{
    public int SchemaVersion { get; set; } = 1;
    /// <summary>Directory name + primary key.</summary>
    public string DeviceId { get; set; } = "";
    public DeviceIdentity Identity { get; set; } = new();
    public MfpInfo Mfp { get; set; } = new();
    public PrintCapability Print { get; set; } = new();
    public ScanCapability Scan { get; set; } = new();
    public string? CreatedAtUtc { get; set; }
    public string? UpdatedAtUtc { get; set; }
}

public sealed class DeviceIdentity
{
    public string? Serial { get; set; }
    /// <summary>
    /// Normalized family slug when one is known, otherwise the raw sanitized
    /// model string.
    /// </summary>
    public string? Model { get; set; }
    public string? Manufacturer { get; set; }
    public string? Mac { get; set; }
}

public sealed class MfpInfo
{
    public string? LastIp { get; set; }
    public string? LastSeenUtc { get; set; }
}

public sealed class PrintCapability
{
    public CapabilityState State { get; set; }
    public List<PrintQueue> Queues { get; set; } = new();
    /// <summary>True only when we installed at least one queue (uninstall ownership).</summary>
    public bool ManagedByUs { get; set; }
    public string? UpdatedAtUtc { get; set; }
}

public sealed class PrintQueue
{
    public string Name { get; set; } = "";
    /// <summary>True when we created the queue (vs. adopted an existing one).</summary>
    public bool CreatedByUs { get; set; }
}

public sealed class ScanCapability
{
    public CapabilityState State { get; set; }
    public ScanTarget? Target { get; set; }
    /// <summary>True only when we performed a delete+create/update on this device.</summary>
    public bool ManagedByUs { get; set; }
    /// <summary>
    /// Laptop IP value observed at registration time. Persisted for audit +
    /// conflict detection (the laptop's LAN IP may move between registrations).
    /// </summary>
    public string? RegisteredLaptopIp { get; set; }
    /// <summary>
    /// Protected device admin password captured during registration, so the
    /// scan registration can be removed later without prompting again.
    /// null when no login succeeded or login was skipped.
    /// </summary>
    public string? CylarelAdminPasswordProtected { get; set; }
    public string? UpdatedAtUtc { get; set; }
}

public sealed class ScanTarget
{
    public ScanTargetKind Kind { get; set; }
    /// <summary>Scan server host (this PC): numeric IPv4 or host name.</summary>
    public string Value { get; set; } = "";
    /// <summary>
    /// Entry name of the registration in the device's address book, used for
    /// lookup/delete. Distinct from <see cref="Value" /> (the scan server
    /// host). Null on records written before this field existed.
    /// </summary>
    public string? EntryName { get; set; }
    /// <summary>"webdav", "sftp", or null when not applicable.</summary>
    public string? Proto { get; set; }
    /// <summary>Destination port.</summary>
    public int Port { get; set; }
}

/// <summary>0 = never set; ReconcilePrintQueues tests <c>default</c>.</summary>
public enum CapabilityState { Unset, Managed, Stale, External, Removed }

public enum ScanTargetKind { Ip, Host }
