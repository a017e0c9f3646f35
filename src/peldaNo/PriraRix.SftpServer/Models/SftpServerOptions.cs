using PriraRix.Common.Hosting;

namespace PriraRix.SftpServer.Models;

/// <summary>SFTP 서버 설정. ListenAddress·Port·RootDirectory·MaxConcurrentConnections 는 공통 베이스에서 온다.</summary>
public sealed class SftpServerOptions : ConnectServerOptionsBase
{
    /// <summary>구버전 프린터가 등록한 최상위 폴더 이름 — 대소문자만 다른 기존 폴더로 연결한다.</summary>
    public string? LegacyRootFolder { get; set; }
    /// <summary>호스트 키 보관 폴더(null 이면 에이전트 설정 폴더 아래 sftp/).</summary>
    public string? HostKeyDirectory { get; set; }
    public List<SftpUserOptions> Users { get; set; } = new();
}
