/*
 * Contract for listing installed printers and finding one by its IP address.
 */
namespace PriraRix.Common.Printing;

public interface IPrinterDiscovery
{
    Task<IReadOnlyList<InstalledPrinter>> ListAsync(CancellationToken ct = default);
    Task<bool> IsInstalledByIpAsync(string ip, CancellationToken ct = default);
    Task<InstalledPrinter?> FindByIpAsync(string ip, CancellationToken ct = default);
}
