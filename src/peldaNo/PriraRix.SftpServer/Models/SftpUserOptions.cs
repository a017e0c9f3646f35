namespace PriraRix.SftpServer.Models;

/// <summary>SFTP 사용자. HomeDirectory 는 RootDirectory 기준 상대 경로(비면 사용자 이름).</summary>
public sealed class SftpUserOptions
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? HomeDirectory { get; set; }
    public bool ReadOnly { get; set; }
    public bool Disabled { get; set; }
}
