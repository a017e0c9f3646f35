using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PriraRix.SftpServer.Auth;
using PriraRix.SftpServer.Models;
using PriraRix.SftpServer.Sftp;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace PriraRix.Tests.Agent;

/// <summary>The agent's SFTP server on 127.0.0.1 with a free port, driven by the SSH.NET client.</summary>
[Collection("agent")]
public sealed class SftpServerTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sftp-" + Guid.NewGuid().ToString("N"));
    private readonly SftpServerOptions _options;
    private SftpServerHost _host;

    public SftpServerTests()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        _options = new SftpServerOptions
        {
            ListenAddress = "127.0.0.1", Port = port, RootDirectory = _root, LegacyRootFolder = "CylarelScan",
            HostKeyDirectory = Path.Combine(_root, ".keys"), MaxConcurrentConnections = 4,
            Users =
            {
                new SftpUserOptions { Username = "scan", Password = "pw-1", HomeDirectory = "." },
                new SftpUserOptions { Username = "alice", Password = "pw-2", HomeDirectory = "alice" },
                new SftpUserOptions { Username = "viewer", Password = "pw-3", HomeDirectory = ".", ReadOnly = true },
                new SftpUserOptions { Username = "old", Password = "pw-4", HomeDirectory = ".", Disabled = true },
            },
        };
        _host = Start();
    }

    private SftpServerHost Start()
    {
        var store = new ConfigUserStore(new Monitor(_options), NullLogger<ConfigUserStore>.Instance);
        var host = new SftpServerHost(Options.Create(_options), store, NullLogger<SftpServerHost>.Instance);
        host.Start();
        return host;
    }

    public void Dispose()
    {
        _host.Dispose();
        Directory.Delete(_root, true);
    }

    private SftpClient Connect(string user, string password)
    {
        var client = new SftpClient("127.0.0.1", _options.Port, user, password);
        client.Connect();
        return client;
    }

    private static MemoryStream Text(string s) => new(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void Upload_list_rename_remove_in_the_scan_folder()
    {
        Directory.CreateDirectory(Path.Combine(_root, "cylarelScan"));
        using var sftp = Connect("scan", "pw-1");
        sftp.UploadFile(Text("%PDF-1"), "/cylarelScan/scan.pdf");
        Assert.Equal("%PDF-1", File.ReadAllText(Path.Combine(_root, "cylarelScan", "scan.pdf")));
        Assert.Contains(sftp.ListDirectory("/cylarelScan"), f => f.Name == "scan.pdf" && f.Length == 6);

        // 구버전 등록 폴더("/CylarelScan")는 같은 폴더로 간다
        sftp.RenameFile("/CylarelScan/scan.pdf", "/cylarelScan/renamed.pdf");
        Assert.Equal(new[] { "renamed.pdf" }, Directory.GetFiles(Path.Combine(_root, "cylarelScan")).Select(Path.GetFileName));

        sftp.DeleteFile("/cylarelScan/renamed.pdf");
        Assert.Empty(Directory.GetFiles(Path.Combine(_root, "cylarelScan")));
    }

    [Fact]
    public void Wrong_password_and_disabled_user_are_refused()
    {
        Assert.Throws<SshAuthenticationException>(() => Connect("scan", "wrong"));
        Assert.Throws<SshAuthenticationException>(() => Connect("old", "pw-4"));
    }

    [Fact]
    public void A_user_stays_inside_the_home_directory()
    {
        File.WriteAllText(Path.Combine(_root, "secret.txt"), "s");
        using var sftp = Connect("alice", "pw-2");
        Assert.Equal("/", sftp.WorkingDirectory);
        Assert.Throws<SftpPathNotFoundException>(() => sftp.ReadAllText("/../secret.txt"));

        sftp.UploadFile(Text("x"), "../../escape.txt");
        Assert.True(File.Exists(Path.Combine(_root, "alice", "escape.txt")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(_root)!, "escape.txt")));
    }

    [Fact]
    public void A_read_only_user_can_read_but_not_write()
    {
        File.WriteAllText(Path.Combine(_root, "in.pdf"), "r");
        using var sftp = Connect("viewer", "pw-3");
        Assert.Equal("r", sftp.ReadAllText("/in.pdf"));
        Assert.Throws<SftpPermissionDeniedException>(() => sftp.UploadFile(Text("w"), "/new.pdf"));
        Assert.Throws<SftpPermissionDeniedException>(() => sftp.DeleteFile("/in.pdf"));
        Assert.False(File.Exists(Path.Combine(_root, "new.pdf")));
    }

    [Fact]
    public void The_host_key_survives_a_restart()
    {
        string Fingerprint()
        {
            using var client = new SftpClient("127.0.0.1", _options.Port, "scan", "pw-1");
            string? seen = null;
            client.HostKeyReceived += (_, e) => seen = e.FingerPrintSHA256;
            client.Connect();
            return seen!;
        }

        var first = Fingerprint();
        _host.Stop();
        _host = Start();
        Assert.Equal(first, Fingerprint());
    }

    private sealed class Monitor(SftpServerOptions value) : IOptionsMonitor<SftpServerOptions>
    {
        public SftpServerOptions CurrentValue => value;
        public SftpServerOptions Get(string? name) => value;
        public IDisposable? OnChange(Action<SftpServerOptions, string?> listener) => null;
    }
}
