/*
 * Holds a WebDAV scan destination, with a password flag but no password.
 */
namespace PriraRix.Mfp.Core.Models;

/// <summary>
/// Record equality compares all seven fields.
/// </summary>
public sealed record WebDavDestination(
    string Host,
    int Port,
    string User,
    string Folder,
    bool Ssl,
    bool Proxy,
    bool PasswordSet);
