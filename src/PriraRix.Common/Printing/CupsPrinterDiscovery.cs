/*
 * Lists the printers installed in CUPS by calling libcups directly, binding to either the macOS or
 * the Linux library according to the name passed in. cupsGetDests returns an array of
 * destinations. Each entry is marshalled, its device-uri and printer-info options are read, and
 * the URI is parsed for IP and protocol before the array goes back to cupsFreeDests. ListAsync
 * reuses the result for one second behind a single-entry semaphore. FindByIpAsync and
 * IsInstalledByIpAsync both search that cached list.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PriraRix.Common.Printing;

[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
public sealed class CupsPrinterDiscovery : IPrinterDiscovery
{
    /// <summary>
    /// Selects the P/Invoke bindings: exactly "libcups.dylib" uses the macOS class, and any other
    /// value uses the Linux one.
    /// </summary>
    private readonly string _libName;

    /// <summary>
    /// Bursts of lookups within one second share a single native enumeration.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(1);
    private IReadOnlyList<InstalledPrinter>? _cache;
    private DateTime _cacheAt = DateTime.MinValue;
    /// <summary>
    /// Admits one refresh at a time so concurrent callers don't each enumerate CUPS.
    /// </summary>
    private readonly SemaphoreSlim _cacheGate = new(1, 1);

    public CupsPrinterDiscovery(string libName) => _libName = libName;

    private int NativeGetDests(out IntPtr dests) =>
        _libName == "libcups.dylib" ? CupsMacNative.cupsGetDests(out dests) : CupsLinuxNative.cupsGetDests(out dests);

    private void NativeFreeDests(int n, IntPtr dests)
    {
        if (_libName == "libcups.dylib") CupsMacNative.cupsFreeDests(n, dests);
        else CupsLinuxNative.cupsFreeDests(n, dests);
    }

    private IntPtr NativeGetOption(string name, int n, IntPtr options) =>
        _libName == "libcups.dylib"
            ? CupsMacNative.cupsGetOption(name, n, options)
            : CupsLinuxNative.cupsGetOption(name, n, options);

    public async Task<IReadOnlyList<InstalledPrinter>> ListAsync(CancellationToken ct = default)
    {
        // Fast path that returns a fresh cache without waiting on the gate.
        if (_cache != null && DateTime.UtcNow - _cacheAt < CacheTtl) return _cache;

        await _cacheGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after acquiring, because another caller may have refreshed the cache
            // while this one waited.
            if (_cache != null && DateTime.UtcNow - _cacheAt < CacheTtl) return _cache;

            // The native calls block, so they run on the thread pool; the token only stops the
            // task from starting, not a running enumeration.
            var list = await Task.Run(EnumerateNative, ct).ConfigureAwait(false);
            _cache = list;
            // Stamped after enumeration finishes, so the one-second TTL counts from completion.
            _cacheAt = DateTime.UtcNow;
            return list;
        }
        finally
        {
            // Released in finally so a throwing enumeration doesn't leave the gate held for later
            // callers.
            _cacheGate.Release();
        }
    }

    public async Task<bool> IsInstalledByIpAsync(string ip, CancellationToken ct = default)
        => await FindByIpAsync(ip, ct).ConfigureAwait(false) != null;

    public async Task<InstalledPrinter?> FindByIpAsync(string ip, CancellationToken ct = default)
    {
        // Blank input returns null without enumerating printers.
        if (string.IsNullOrWhiteSpace(ip)) return null;

        var all = await ListAsync(ct).ConfigureAwait(false);
        foreach (var p in all)
        {
            // IpEquals compares parsed addresses, so differently written forms of the same address
            // match; the first match in CUPS order wins.
            if (PrinterUriParser.IpEquals(p.Ip, ip)) return p;
        }
        return null;
    }

    /// <summary>
    /// cupsGetDests는 반드시 cupsFreeDests로 해제해야 합니다 (간헐적 크래시 방지).
    /// </summary>
    private List<InstalledPrinter> EnumerateNative()
    {
        // Any failure to load or call libcups yields this empty list instead of an exception.
        var results = new List<InstalledPrinter>();
        IntPtr dests = IntPtr.Zero;
        int n = 0;
        try
        {
            // Returns the destination count and points dests at a contiguous native array of that
            // many entries.
            n = NativeGetDests(out dests);
        }
        catch (DllNotFoundException)
        {
            // A missing library, a missing export or any other call failure all end in an empty
            // result.
            return results;
        }
        catch (EntryPointNotFoundException)
        {
            return results;
        }
        catch
        {
            return results;
        }

        // With no array or no entries there is nothing to read.
        if (dests == IntPtr.Zero || n <= 0) return results;

        try
        {
            // Array stride; on 64-bit this is 8+8+4+4+8 = 32 bytes, so entry i=2 starts at
            // dests+64.
            var structSize = Marshal.SizeOf<CupsDest>();
            for (int i = 0; i < n; i++)
            {
                var entry = IntPtr.Add(dests, i * structSize);
                CupsDest dest;
                try
                {
                    // An entry that fails to marshal is skipped rather than aborting the whole
                    // list.
                    dest = Marshal.PtrToStructure<CupsDest>(entry);
                }
                catch
                {
                    continue;
                }

                // Reads UTF-8 first and falls back to ANSI; a null name pointer becomes an empty
                // string.
                var name = SafeUtf8(dest.Name) ?? SafeAnsi(dest.Name) ?? string.Empty;
                string? uri = null;
                string? printerInfo = null;

                try
                {
                    // Looks the option up in this destination's own option array; an absent option
                    // gives a zero pointer, which SafeUtf8 and SafeAnsi turn into null.
                    var optPtr = NativeGetOption("device-uri", dest.NumOptions, dest.Options);
                    uri = SafeUtf8(optPtr) ?? SafeAnsi(optPtr);
                }
                catch
                {
                    // optional
                }

                try
                {
                    var infoPtr = NativeGetOption("printer-info", dest.NumOptions, dest.Options);
                    printerInfo = SafeUtf8(infoPtr) ?? SafeAnsi(infoPtr);
                }
                catch
                {
                    // optional
                }

                // A missing URI becomes empty, so the parsers yield a null IP and the protocol
                // "unknown".
                if (uri == null)
                {
                    uri = string.Empty;
                }

                var ip = PrinterUriParser.ExtractIp(uri);
                var proto = PrinterUriParser.ExtractProtocol(uri);
                // A nonzero is_default becomes true, and a blank printer-info is stored as null so
                // DisplayLabel falls back to the queue name.
                results.Add(
                    new InstalledPrinter(name, uri, ip, dest.IsDefault != 0, proto,
                        string.IsNullOrWhiteSpace(printerInfo) ? null : printerInfo.Trim()));
            }
        }
        finally
        {
            try
            {
                // Runs in finally with the count returned by cupsGetDests, so the array is
                // returned even if the loop throws; a failing release doesn't discard the
                // collected results.
                NativeFreeDests(n, dests);
            }
            catch
            {
                // ignore release errors
            }
        }

        return results;
    }

    private static string? SafeUtf8(IntPtr p)
    {
        if (p == IntPtr.Zero) return null;
        // Reads up to the terminating NUL; a marshalling failure becomes null so the caller can
        // try ANSI.
        try { return Marshal.PtrToStringUTF8(p); } catch { return null; }
    }

    private static string? SafeAnsi(IntPtr p)
    {
        if (p == IntPtr.Zero) return null;
        try { return Marshal.PtrToStringAnsi(p); } catch { return null; }
    }

    /// <summary>
    /// Field order and types must match the native destination layout, because both PtrToStructure
    /// and the array stride depend on it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CupsDest
    {
        public IntPtr Name;
        public IntPtr Instance;
        public int IsDefault;
        public int NumOptions;
        public IntPtr Options;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CupsOption
    {
        public IntPtr Name;
        public IntPtr Value;
    }

    private static class CupsLinuxNative
    {
        /// <summary>
        /// Versioned Linux soname, the same one the factory probes before constructing this class.
        /// </summary>
        private const string Lib = "libcups.so.2";

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int cupsGetDests(out IntPtr dests);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cupsFreeDests(int num_dests, IntPtr dests);

        /// <summary>
        /// The option key is marshalled as a narrow NUL-terminated string.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern IntPtr cupsGetOption(string name, int num_options, IntPtr options);
    }

    private static class CupsMacNative
    {
        private const string Lib = "libcups.dylib";

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int cupsGetDests(out IntPtr dests);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cupsFreeDests(int num_dests, IntPtr dests);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern IntPtr cupsGetOption(string name, int num_options, IntPtr options);
    }
}
