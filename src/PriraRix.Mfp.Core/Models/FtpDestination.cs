namespace PriraRix.Mfp.Core.Models;

/// <summary>/scan/v1/ftp 응답. Password 는 PasswordSet 으로 존재 여부만 노출한다.</summary>
public sealed record FtpDestination(
    string Host,
    int Port,
    string User,
    string Folder,
    bool Anonymous,
    bool Passive,
    bool Proxy,
    bool PasswordSet);
