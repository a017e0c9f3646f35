/*
 * Chooses a discovery backend by operating system. Windows gets its own implementation, while
 * macOS and Linux get the CUPS one only if the matching libcups loads. Any other platform, and any
 * exception during selection, falls back to the empty implementation, so callers always receive an
 * instance.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PriraRix.Common.Printing;

public static class PrinterDiscoveryFactory
{
    private const string MacLib = "libcups.dylib";
    private const string LinuxLib = "libcups.so.2";

    public static IPrinterDiscovery Create()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return new WindowsPrinterDiscovery();

            if (OperatingSystem.IsMacOS())
                return ProbeAndCreateCups(MacLib);

            if (OperatingSystem.IsLinux())
                return ProbeAndCreateCups(LinuxLib);
        }
        catch
        {
            // 타입 로드·P/Invoke 정적 초기화 실패 시에도 파이프라인은 계속 (Null 구현)
        }

        return new NullPrinterDiscovery();
    }

    [SupportedOSPlatform("macos")]
    [SupportedOSPlatform("linux")]
    private static IPrinterDiscovery ProbeAndCreateCups(string libName)
    {
        try
        {
            // Loading here is only a probe: the handle is freed at once, and the CUPS class then
            // binds through its own DllImport declarations.
            if (NativeLibrary.TryLoad(libName, out var h))
            {
                if (h != IntPtr.Zero)
                    NativeLibrary.Free(h);
                return new CupsPrinterDiscovery(libName);
            }
        }
        catch
        {
            // ignore
        }

        return new NullPrinterDiscovery();
    }
}
