using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace PriraRix.Mfp.Core;

/// <summary>
/// HTTPS support for MFPs served on an https:// URL, typically with a
/// self-signed or internal-CA certificate.
/// <para>Default (<paramref name="verifySsl"/>=false): accept any certificate.</para>
/// <para>Opt-in <paramref name="verifySsl"/>=true: keep the default chain
/// validation.</para>
/// <para>In both cases TLS 1.0 through 1.3 are enabled.</para>
/// </summary>
public static class MfpSslContext
{
    /// <summary>Configure the given HttpClientHandler for https:// scheme.
    /// Leave verifySsl at its default false for devices with self-signed
    /// certificates; pass true to validate the certificate chain.</summary>
    public static void Apply(HttpClientHandler handler, bool verifySsl = false)
    {
        if (!verifySsl)
        {
            // Device certificates are usually self-signed and would fail the
            // TLS handshake without an accept-all callback.
            handler.ServerCertificateCustomValidationCallback =
                static (_, _, _, _) => true;
        }

        // Enable legacy TLS versions alongside the current ones so older
        // device firmware can still be reached.
        handler.SslProtocols =
            SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
    }
}
