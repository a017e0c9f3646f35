/*
 * Discovery that finds nothing: it lists no printers, reports no IP as installed and finds none,
 * completing synchronously without native code.
 */
namespace PriraRix.Common.Printing;

public sealed class NullPrinterDiscovery : IPrinterDiscovery
{
    public Task<IReadOnlyList<InstalledPrinter>> ListAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<InstalledPrinter>>(Array.Empty<InstalledPrinter>());

    public Task<bool> IsInstalledByIpAsync(string ip, CancellationToken ct = default)
        => Task.FromResult(false);

    public Task<InstalledPrinter?> FindByIpAsync(string ip, CancellationToken ct = default)
        => Task.FromResult<InstalledPrinter?>(null);
}
