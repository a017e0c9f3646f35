using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using PriraRix.Common.Agent;

namespace PriraRix.Common.Security;

/// <summary>
/// Protects small secrets (scan password, certificate password, MFP admin password) for the
/// current user before they are written to disk. Windows: DPAPI (CurrentUser scope).
/// Elsewhere: AES-GCM with a random per-user key file under ~/.prirarix (owner read/write only).
/// <see cref="Unprotect"/> throws when the value was not protected with this user's key.
/// </summary>
public sealed class SecretProtector
{
    internal const string DpapiScheme = "dpapi";
    internal const string KeyFileScheme = "keyfile-aesgcm";

    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PriraRix.Agent");

    private SecretProtector(string scheme) => Scheme = scheme;

    /// <summary>Name stored next to protected values (AgentConfig.ProtectorScheme).</summary>
    internal string Scheme { get; }

    internal static string KeyFile => Path.Combine(AgentPaths.ConfigDirectory, "secret.key");

    public static SecretProtector CreateDefault() =>
        new(OperatingSystem.IsWindows() ? DpapiScheme : KeyFileScheme);

    public string Protect(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        if (OperatingSystem.IsWindows() && Scheme == DpapiScheme)
            return Convert.ToBase64String(DpapiProtect(data));

        var key = LoadOrCreateKey();
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[data.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(nonce, data, cipher, tag);
        return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    /// <exception cref="CryptographicException">Wrong key, tampered value or wrong user.</exception>
    /// <exception cref="FormatException">Not a protected value.</exception>
    public string Unprotect(string protectedValue)
    {
        var blob = Convert.FromBase64String(protectedValue);
        if (OperatingSystem.IsWindows() && Scheme == DpapiScheme)
            return Encoding.UTF8.GetString(DpapiUnprotect(blob));

        if (blob.Length < NonceSize + TagSize)
            throw new CryptographicException("Protected value is too short.");
        if (!File.Exists(KeyFile))
            throw new CryptographicException("No secret key for this user: " + KeyFile);
        var key = File.ReadAllBytes(KeyFile);
        var plain = new byte[blob.Length - NonceSize - TagSize];
        using (var aes = new AesGcm(key, TagSize))
            aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    [SupportedOSPlatform("windows")]
    private static byte[] DpapiProtect(byte[] data) =>
        ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    [SupportedOSPlatform("windows")]
    private static byte[] DpapiUnprotect(byte[] blob) =>
        ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);

    // The wizard and the agent may both start first: whoever creates the file wins, the other reads it.
    private static byte[] LoadOrCreateKey()
    {
        if (File.Exists(KeyFile)) return File.ReadAllBytes(KeyFile);
        Directory.CreateDirectory(AgentPaths.ConfigDirectory);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using var fs = new FileStream(KeyFile, options);
            fs.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(KeyFile))
        {
            return File.ReadAllBytes(KeyFile);
        }
    }
}
