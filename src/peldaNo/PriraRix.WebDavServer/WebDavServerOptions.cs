namespace PriraRix.WebDavServer;

/// <summary>스캔 수신용 WebDAV(HTTPS) 서버 설정 — AgentWorker 가 자격 증명·저장 폴더로 조립한다.</summary>
public sealed class WebDavServerOptions
{
    public int Port { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string BindAddress { get; set; } = "0.0.0.0";
    /// <summary>StorageRoot 를 노출하는 URL 경로("" = 루트).</summary>
    public string MountPath { get; set; } = string.Empty;
    /// <summary>구버전 스캔 항목이 쓰는 경로 — 같은 StorageRoot 로 연결.</summary>
    public string? LegacyMountPath { get; set; }
    public string StorageRoot { get; set; } = string.Empty;
    public bool EnableAuthentication { get; set; } = true;
    public CertificateOptions Certificate { get; set; } = new();
}

/// <summary>TLS 인증서(PFX). 파일이 없으면 SubjectName 으로 자체 서명해 Password 로 저장한다.</summary>
public sealed class CertificateOptions
{
    public string Path { get; set; } = string.Empty;
    public string? Password { get; set; }
    public string SubjectName { get; set; } = "localhost";
}
