using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PriraRix.Common.Agent;
using PriraRix.Common.Devices;

namespace PriraRix.Client.DesktopApp.Services;

public sealed record ScanDestinationSettings(
    string Host,
    string User,
    string Password,
    string Folder,
    int WebDavSslPort,
    int SftpPort,
    string SftpFolder);

public static class ScanDestinationDefaults
{
    public static ScanDestinationSettings Resolve(string? mfpIp = null)
    {
        AgentCredentials? credentials = null;
        try
        {
            credentials = AgentConfigStore.Load();
        }
        catch
        {
        }

        string user = Environment.GetEnvironmentVariable("SCAN_USER") ?? credentials?.Username ?? throw NoCredentials();
        string password = Environment.GetEnvironmentVariable("SCAN_PASSWORD") ?? credentials?.Password ?? throw NoCredentials();
        string folder = Environment.GetEnvironmentVariable("SCAN_FOLDER") ?? "/";
        int webDavSslPort = int.TryParse(Environment.GetEnvironmentVariable("SCAN_WEBDAV_SSL_PORT"), out int webDavSslPortOverride)
            ? webDavSslPortOverride
            : credentials?.WebDavSslPort ?? 50443;

        int sftpPort = int.TryParse(Environment.GetEnvironmentVariable("SCAN_SFTP_PORT"), out int sftpPortOverride)
            ? sftpPortOverride
            : credentials?.SftpPort ?? 52222;
        string sftpFolder = Environment.GetEnvironmentVariable("SCAN_SFTP_FOLDER") ?? ScanLocation.SftpRegisteredFolder();

        // 기본은 MFP에 도달하는 로컬 IP, 없으면 PC의 LAN IP. 유선이 없으면 무선 IP로 대체한다.
        // MFP는 이 주소로 접속하여 파일을 올린다 -> PC가 MFP와 같은 망이면 어느 쪽이든 도달 가능.
        string host = Environment.GetEnvironmentVariable("SCAN_HOST") ?? LocalNetwork.LocalIpToReach(mfpIp) ?? GetLocalLanIp();

        return new ScanDestinationSettings(host, user, password, folder, webDavSslPort, sftpPort, sftpFolder);
    }

    // 에이전트 스캔 계정(AgentConfigStore.LoadOrCreate 가 만든 것)을 읽지 못하면 등록하지 않는다.
    private static InvalidOperationException NoCredentials() =>
        new("에이전트 스캔 계정을 읽을 수 없습니다. 프로그램을 다시 실행해 주세요.");

    private static string? NormalizeFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }
        return folder.StartsWith('/') ? folder : "/" + folder;
    }

    /// <summary>
    /// MFP가 접속할 로컬 IP.
    /// 우선순위: 유선 이더넷 IPv4 → 무선 → 아무 IPv4.
    /// </summary>
    private static string GetLocalLanIp()
    {
        try
        {
            // 각 어댑터의 모든 IPv4 주소를 수집한다. PC 한 대가 여러 네트워크에 붙는 흔한 상황
            // (무선=인터넷, 유선=MFP 망)에서 MFP 망에 붙은 IP 를 고른다. 우선순위: 유선 이더넷 > 그 외.
            var allCandidates = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.SelectMany(
                    System.Linq.Enumerable.Where(
                        System.Linq.Enumerable.Where(
                            System.Linq.Enumerable.Where(NetworkInterface.GetAllNetworkInterfaces(),
                                ni => ni.OperationalStatus == OperationalStatus.Up),
                            ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback),
                        ni => ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel),
                    ni => System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(
                            System.Linq.Enumerable.Where(
                                System.Linq.Enumerable.Where(
                                    ni.GetIPProperties().UnicastAddresses,
                                    ua => ua.Address.AddressFamily == AddressFamily.InterNetwork),
                                ua => !System.Net.IPAddress.IsLoopback(ua.Address)),
                            ua => !IsApipa(ua.Address)),
                        ua => new { Ni = ni, Ip = ua.Address })));

            // 유선 이더넷 우선 (MFP 직결망)
            var ethToMfp = System.Linq.Enumerable.FirstOrDefault(allCandidates,
                c => IsWiredEthernet(c.Ni.NetworkInterfaceType))?.Ip;
            if (ethToMfp != null)
            {
                return ethToMfp.ToString();
            }

            // 무선은 fallback (인터넷 전용일 수 있으므로 유선이 없을 때만)
            var wirelessIp = System.Linq.Enumerable.FirstOrDefault(allCandidates,
                c => c.Ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)?.Ip;
            if (wirelessIp != null)
            {
                return wirelessIp.ToString();
            }

            // 그 외 최선 (터널 제외한 아무 IPv4)
            var any = System.Linq.Enumerable.FirstOrDefault(allCandidates);
            if (any?.Ip != null)
            {
                return any.Ip.ToString();
            }
        }
        catch
        {
        }

        // 모두 실패하면 localhost (MFP 측에서 도달하지 못하므로 스캔이 실패할 것 — 어쩔 수 없음).
        return "127.0.0.1";
    }

    private static bool IsApipa(IPAddress ip)
    {
        byte[] b = ip.GetAddressBytes();
        return b.Length == 4 && b[0] == 169 && b[1] == 254;
    }

    private static bool IsWiredEthernet(NetworkInterfaceType type) =>
        type == NetworkInterfaceType.Ethernet
        || type == NetworkInterfaceType.GigabitEthernet
        || type == NetworkInterfaceType.FastEthernetT
        || type == NetworkInterfaceType.FastEthernetFx;
}
