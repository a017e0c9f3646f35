/*
 * Lists the Windows print queues installed on this machine and finds one by IP address. ListAsync
 * runs the native enumeration on a thread-pool thread and keeps the result for one second behind a
 * single-entry semaphore, and FindByIpAsync and IsInstalledByIpAsync read through that cache.
 * EnumeratePrinters calls EnumPrinters twice, first for the size and then to fill a buffer, and
 * reads each PRINTER_INFO_2 from it. It takes an IP from the port name or, failing that, from the
 * Standard TCP/IP Port registry key, then tags each queue with a port classification and a default
 * flag. Native failures give a shorter or empty list instead of an exception.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PriraRix.Common.Printing;

/// <summary>
/// Win32-spooler IPrinterDiscovery. Enumerates every installed print queue
/// via <c>EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, Level=2)</c>
/// (PRINTER_ENUM_NETWORKONLY is documented by MSDN as valid only at Level=4
/// and would return ERROR_INVALID_LEVEL here, so it is omitted).
///
/// Caching: 1 s window. Wizard step transitions call ListAsync + FindByIpAsync
/// + (post-install) ListAsync in quick succession; caching avoids triple
/// charging the syscall. 1 s is short enough that install-then-verify still
/// sees the new queue.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPrinterDiscovery : IPrinterDiscovery
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Last enumeration result, shared by every caller of this instance; null until the first
    /// ListAsync completes, then replaced as a whole on each refresh.
    /// </summary>
    private IReadOnlyList<InstalledPrinter>? _cache;
    private DateTime _cacheAt = DateTime.MinValue;
    /// <summary>
    /// Lets one caller refresh at a time; callers that waited then hit the recheck in ListAsync
    /// instead of enumerating again.
    /// </summary>
    private readonly SemaphoreSlim _cacheGate = new(1, 1);

    // Win32 constants.
    private const uint PRINTER_ENUM_LOCAL = 0x2;
    private const uint PRINTER_ENUM_CONNECTIONS = 0x4;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;

    /// <summary>
    /// Field order and sequential layout match the native Level-2 record, so Marshal.SizeOf gives
    /// the stride used to walk the buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2
    {
        public IntPtr pServerName;
        public IntPtr pPrinterName;
        public IntPtr pShareName;
        public IntPtr pPortName;
        public IntPtr pDriverName;
        public IntPtr pComment;
        public IntPtr pLocation;
        public IntPtr pDevMode;
        public IntPtr pSepFile;
        public IntPtr pPrintProcessor;
        public IntPtr pDatatype;
        public IntPtr pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    // Fully Unicode (W) API surface, so non-ASCII printer/port names come
    // back intact for matching.
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "EnumPrintersW")]
    private static extern bool EnumPrinters(
        uint Flags, string? Name, uint Level, IntPtr pPrinterEnum, uint cbBuf,
        out uint pcbNeeded, out uint pcReturned);

    /// <summary>
    /// Called twice in TryGetDefaultPrinter: with a null buffer to learn the length in characters,
    /// then with a buffer of that length.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetDefaultPrinterW")]
    private static extern bool GetDefaultPrinter(System.Text.StringBuilder? pszBuffer, ref uint pcchBuffer);

    /// <summary>
    /// The fast path returns without the semaphore. Cancellation applies to the semaphore wait and
    /// to starting Task.Run, not to an enumeration already running.
    /// </summary>
    public async Task<IReadOnlyList<InstalledPrinter>> ListAsync(CancellationToken ct = default)
    {
        if (_cache is not null && DateTime.UtcNow - _cacheAt < CacheTtl) return _cache;
        await _cacheGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_cache is not null && DateTime.UtcNow - _cacheAt < CacheTtl) return _cache;
            var list = await Task.Run(EnumeratePrinters, ct).ConfigureAwait(false);
            // The timestamp is taken after enumeration ends, so the one-second window starts when
            // the data is fresh.
            _cache = list;
            _cacheAt = DateTime.UtcNow;
            return list;
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    public async Task<bool> IsInstalledByIpAsync(string ip, CancellationToken ct = default)
    {
        var p = await FindByIpAsync(ip, ct).ConfigureAwait(false);
        return p is not null;
    }

    /// <summary>
    /// Linear scan of the cached list; the first queue that IpEquals matches wins, so with two
    /// queues on one IP the earlier in spooler order is returned. Blank input returns null without
    /// enumerating.
    /// </summary>
    public async Task<InstalledPrinter?> FindByIpAsync(string ip, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ip)) return null;
        var all = await ListAsync(ct).ConfigureAwait(false);
        foreach (var p in all)
        {
            if (PrinterUriParser.IpEquals(p.Ip, ip)) return p;
        }
        return null;
    }

    // ---------------- native enumeration ----------------

    private static List<InstalledPrinter> EnumeratePrinters()
    {
        var results = new List<InstalledPrinter>();
        // Read before enumerating so each queue can be flagged by a case-insensitive name
        // comparison.
        string? defaultPrinter = TryGetDefaultPrinter();
        IntPtr buffer = IntPtr.Zero;
        try
        {
            uint needed = 0, returned = 0;
            // First call with null buffer → returns ERROR_INSUFFICIENT_BUFFER + needed size.
            bool ok = EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS,
                                   null, 2, IntPtr.Zero, 0, out needed, out returned);
            if (ok)
            {
                // Zero printers installed.
                return results;
            }
            // Any error other than insufficient buffer, or a zero size, ends with the empty list.
            int err = Marshal.GetLastWin32Error();
            if (err != ERROR_INSUFFICIENT_BUFFER || needed == 0)
            {
                return results;
            }

            // needed covers the whole block the second call fills, so one allocation serves all
            // records.
            buffer = Marshal.AllocHGlobal((int)needed);
            if (!EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS,
                              null, 2, buffer, needed, out needed, out returned))
            {
                return results;
            }
            if (returned == 0) return results;

            int structSize = Marshal.SizeOf<PRINTER_INFO_2>();
            for (uint i = 0; i < returned; i++)
            {
                // Records are contiguous: on 64-bit a record is 136 bytes (13 pointers, 8 uints),
                // so the third one (i = 2) starts at offset 272.
                IntPtr cur = IntPtr.Add(buffer, (int)(i * structSize));
                PRINTER_INFO_2 info;
                try { info = Marshal.PtrToStructure<PRINTER_INFO_2>(cur); }
                catch { continue; }

                string name = SafeWide(info.pPrinterName) ?? "";
                string portRaw = SafeWide(info.pPortName) ?? "";
                // Port-name parsing comes first; the registry is read only when it gives no IP,
                // and a registry host that is not a literal IP address leaves ip null.
                string? ip = PrinterUriParser.ExtractIpFromWindowsPortName(portRaw);
                if (ip is null)
                {
                    var host = ReadStandardTcpIpPortHost(portRaw);
                    if (host is not null && System.Net.IPAddress.TryParse(host, out var addr))
                        ip = addr.ToString();
                }
                bool def = defaultPrinter is not null
                    && string.Equals(defaultPrinter, name, StringComparison.OrdinalIgnoreCase);
                // Built from the port rather than the queue name, so two queues on one port share
                // a URI.
                string uri = "windows://printer/" + portRaw;
                // Order matters: any resolved IP gives "socket" whatever the prefix; with no IP,
                // "USB001" gives "usb" and a UNC path such as \\server\queue gives "smb".
                string classification = ip is not null
                    ? "socket"
                    : portRaw.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ? "usb"
                    : portRaw.StartsWith("WSD-", StringComparison.OrdinalIgnoreCase) ? "wsd"
                    : portRaw.StartsWith("LPT", StringComparison.OrdinalIgnoreCase) ? "lpt"
                    : portRaw.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ? "com"
                    : portRaw.StartsWith(@"\\") ? "smb"
                    : "unknown";
                results.Add(new InstalledPrinter(name, uri, ip, def, classification, null));
            }
        }
        catch (DllNotFoundException) { /* spooler not available */ }
        catch (EntryPointNotFoundException) { /* unexpected */ }
        catch { /* swallow — only result is the empty list */ }
        finally
        {
            // Runs on every exit path, including the early returns and swallowed exceptions above.
            if (buffer != IntPtr.Zero)
            {
                try { Marshal.FreeHGlobal(buffer); } catch { }
            }
        }
        return results;
    }

    private static string? TryGetDefaultPrinter()
    {
        try
        {
            uint size = 0;
            GetDefaultPrinter(null, ref size);
            // No reported length is treated as no default printer.
            if (size == 0) return null;
            // size counts characters including the terminator, so it serves directly as the
            // capacity.
            var sb = new System.Text.StringBuilder((int)size);
            if (!GetDefaultPrinter(sb, ref size)) return null;
            return sb.ToString();
        }
        catch { return null; }
    }

    // Registry constants for the Standard TCP/IP Port reader.
    private static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
    private const int KEY_READ = 0x20019;
    private const int REG_SZ = 1;
    private const int REG_EXPAND_SZ = 2;

    /// <summary>
    /// Port moniker arrive as "IP_1.2.3.4", "WSD-&lt;guid&gt;", "USB010", "LPT1:",
    /// "COM3:", "FILE:", or "\\SERVER\share\port". The moniker alone does not
    /// always carry the real IP. The actual IP for a Standard TCP/IP Port
    /// monitor lives at:
    ///  HKLM\SYSTEM\CurrentControlSet\Control\Print\Monitors\
    ///      Standard TCP/IP Port\Ports\&lt;PortName&gt;\HostName  (or IPAddress)
    /// Returns null for any other port type, and on any read failure.
    /// </summary>
    internal static string? ReadStandardTcpIpPortHost(string portName)
    {
        if (string.IsNullOrWhiteSpace(portName)) return null;
        // portName is appended to a registry path, so names PrinterUriParser rejects are never
        // looked up.
        if (!PrinterUriParser.IsSafePortNameForRegistry(portName)) return null;

        string subkey =
            @"SYSTEM\CurrentControlSet\Control\Print\Monitors\" +
            @"Standard TCP/IP Port\Ports\" + portName;
        UIntPtr hKey = default;
        try
        {
            if (RegOpenKeyEx(HKEY_LOCAL_MACHINE, subkey, 0, KEY_READ, out hKey) != 0)
                return null;
            // IPAddress is read only when HostName is missing, empty, or not a string value.
            return ReadRegStringValue(hKey, "HostName")
                ?? ReadRegStringValue(hKey, "IPAddress");
        }
        catch { return null; }
        finally
        {
            // hKey stays default when RegOpenKeyEx fails, so only an opened key is closed.
            if (hKey != default)
            {
                try { RegCloseKey(hKey); } catch { }
            }
        }
    }

    /// <summary>
    /// Two-call read: the first query gets type and byte size, the second fills a buffer of that
    /// size. REG_EXPAND_SZ is returned unexpanded.
    /// </summary>
    private static string? ReadRegStringValue(UIntPtr hKey, string valueName)
    {
        int size = 0, type = 0;
        if (RegQueryValueEx(hKey, valueName, IntPtr.Zero, out type, IntPtr.Zero, ref size) != 0)
            return null;
        if (size == 0) return null;
        if (type != REG_SZ && type != REG_EXPAND_SZ) return null;

        IntPtr buf = Marshal.AllocHGlobal(size);
        try
        {
            if (RegQueryValueEx(hKey, valueName, IntPtr.Zero, out type, buf, ref size) != 0)
                return null;
            int chars = size / 2;
            if (chars > 0 && Marshal.ReadInt16(buf, (chars - 1) * 2) == 0) chars--;
            if (chars <= 0) return null;
            return Marshal.PtrToStringUni(buf, chars);
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>
    /// A null pointer or a read failure both give null, which EnumeratePrinters turns into an empty
    /// string.
    /// </summary>
    private static string? SafeWide(IntPtr p)
    {
        if (p == IntPtr.Zero) return null;
        try { return Marshal.PtrToStringUni(p); }
        catch { return null; }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "RegOpenKeyExW")]
    private static extern int RegOpenKeyEx(UIntPtr hKey, string lpSubKey,
        uint ulOptions, int samDesired, out UIntPtr phkResult);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "RegQueryValueExW")]
    private static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName,
        IntPtr lpReserved, out int lpType, IntPtr lpData, ref int lpcbData);

    [DllImport("advapi32.dll", EntryPoint = "RegCloseKey")]
    private static extern int RegCloseKey(UIntPtr hKey);
}
