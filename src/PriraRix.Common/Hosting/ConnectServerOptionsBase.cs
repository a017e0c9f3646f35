namespace PriraRix.Common.Hosting;

/// <summary>
/// Default HTTP listening settings shared by every admin-server kind.
/// </summary>
public abstract class ConnectServerOptionsBase
{
    /// <summary>
    /// There is no default; the value stays 0 unless configured.
    /// </summary>
    public int Port { get; set; }
    /// <summary>
    /// Binds to every IPv4 interface.
    /// </summary>
    public string ListenAddress { get; set; } = "0.0.0.0";
    public string RootDirectory { get; set; } = "data";
    public int MaxConcurrentConnections { get; set; } = 32;
}
