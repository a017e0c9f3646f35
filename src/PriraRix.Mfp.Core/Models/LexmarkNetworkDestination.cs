using PriraRix.Mfp.Core.Vendors.Lexmark;

namespace PriraRix.Mfp.Core.Models;

/// <summary>base_file_transfer_service.db 에서 읽은 Lexmark 자체 Host(스캔 목적지).</summary>
public sealed record LexmarkNetworkDestination(
    string Guid,
    string Name,
    string Address,
    int ConnectionType,
    string ConnectionTypeLabel)
{
    /// <summary>ConnectionType → 어댑터 분기용 정규 키. 미지는 Network 로 폴백한다.</summary>
    public string Kind => ConnectionType switch
    {
        LexmarkAbbrService.ConnectionTypeSmb => "Smb",
        LexmarkAbbrService.ConnectionTypeFtp => "Ftp",
        LexmarkAbbrService.ConnectionTypeSftp => "Sftp",
        _ => "Network",
    };
}
