using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.Messages;
using Microsoft.DevTunnels.Ssh.Tcp;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PriraRix.Common.Agent;
using PriraRix.Common.Files;
using PriraRix.SftpServer.Auth;
using PriraRix.SftpServer.Models;
using SshECDsa = Microsoft.DevTunnels.Ssh.Algorithms.ECDsa;

namespace PriraRix.SftpServer.Sftp;

/// <summary>
/// 스캔 수신용 SFTP 서버. SSH 전송·인증은 Microsoft.DevTunnels.Ssh 가, "sftp" 서브시스템은 <see cref="SftpSession"/> 이 맡는다.
/// 비밀번호 인증만 허용하며 각 사용자는 RootDirectory 아래 자기 홈 안에서만 파일을 다룬다.
/// </summary>
public sealed class SftpServerHost : IDisposable
{
    private readonly SftpServerOptions _options;
    private readonly ConfigUserStore _users;
    private readonly ILogger<SftpServerHost> _logger;
    private SshServer? _server;

    public SftpServerHost(IOptions<SftpServerOptions> options, ConfigUserStore users, ILogger<SftpServerHost> logger)
    {
        _options = options.Value;
        _users = users;
        _logger = logger;
    }

    public void Start()
    {
        if (_server is not null) return;
        var hostKey = LoadOrCreateHostKey();
        var address = IPAddress.Parse(_options.ListenAddress);
        // 여기서 바로 바인딩 — 포트 점유면 Start() 가 예외를 던져 호출 측이 재시도한다.
        var listener = new TcpListener(address, _options.Port);
        listener.Start();

        var config = new SshSessionConfiguration();
        config.AuthenticationMethods.Clear();
        config.AuthenticationMethods.Add(AuthenticationMethods.Password);
        var server = new SshServer(config, new TraceSource(nameof(SftpServerHost)))
        {
            Credentials = new SshServerCredentials(hostKey),
            TcpListenerFactory = new BoundListenerFactory(listener),
        };
        server.SessionAuthenticating += OnAuthenticating;
        server.ChannelRequest += OnChannelRequest;
        server.ExceptionRaised += (_, ex) => _logger.LogDebug(ex, "SFTP 세션 오류");
        _server = server;
        _ = server.AcceptSessionsAsync(_options.Port, address);
        _logger.LogInformation("SFTP 서버 시작 — {Address}:{Port}, 루트 {Root}", address, _options.Port, _options.RootDirectory);
    }

    public void Stop()
    {
        _server?.Dispose(); // 리스너·세션 모두 닫힌다
        _server = null;
    }

    public void Dispose() => Stop();

    private void OnAuthenticating(object? sender, SshAuthenticatingEventArgs e)
    {
        if (e.AuthenticationType != SshAuthenticationType.ClientPassword) return; // 비밀번호 외에는 실패
        if (_server?.Sessions.Count > _options.MaxConcurrentConnections)
        {
            _logger.LogWarning("SFTP 동시 접속 한도({Max}) 초과 — 인증 거부", _options.MaxConcurrentConnections);
            return;
        }
        var user = _users.Authenticate(e.Username, e.Password);
        if (user is not null) e.AuthenticationTask = Task.FromResult<ClaimsPrincipal?>(new UserPrincipal(user));
    }

    /// <summary>세션 채널의 "subsystem sftp" 요청만 받아 SFTP 세션을 시작한다(shell/exec 등은 거절).</summary>
    private void OnChannelRequest(object? sender, SshRequestEventArgs<ChannelRequestMessage> e)
    {
        if (sender is not SshChannel channel || e.Principal is not UserPrincipal principal || e.RequestType != "subsystem") return;
        // subsystem 요청 본문은 exec 와 같은 모양(string 하나) — 이름만 읽는다.
        if (e.Request.ConvertTo<CommandRequestMessage>().Command != "sftp") return;
        try
        {
            var user = principal.User;
            var home = HomeDirectoryResolver.Resolve(_options.RootDirectory, user.HomeDirectory, user.Username);
            var session = new SftpSession(new SshStream(channel), home, user.ReadOnly, _options.LegacyRootFolder, _logger);
            e.IsAuthorized = true;
            e.ResponseContinuation = response => { _ = Task.Run(session.RunAsync); return Task.CompletedTask; };
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            _logger.LogWarning(ex, "SFTP 홈 폴더를 열 수 없음 — {User}", principal.User.Username);
        }
    }

    /// <summary>호스트 키(ECDSA P-256)를 읽는다. 없으면 만들어 저장 — 재시작해도 지문이 같다.</summary>
    private SshECDsa.KeyPair LoadOrCreateHostKey()
    {
        var dir = _options.HostKeyDirectory ?? Path.Combine(AgentPaths.ConfigDirectory, "sftp");
        var file = Path.Combine(dir, "ssh_host_ecdsa_key.pem");
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(file)) ec.ImportFromPem(File.ReadAllText(file));
        else
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(file, ec.ExportPkcs8PrivateKeyPem());
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        var key = new SshECDsa.KeyPair(SshECDsa.ECDsaSha2Nistp256);
        key.ImportParameters(ec.ExportParameters(includePrivateParameters: true));
        return key;
    }

    private sealed class UserPrincipal(SftpUserOptions user)
        : ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, user.Username) }, "password"))
    {
        public SftpUserOptions User { get; } = user;
    }

    /// <summary>Start() 에서 미리 바인딩한 리스너를 SshServer 에 넘긴다.</summary>
    private sealed class BoundListenerFactory(TcpListener listener) : ITcpListenerFactory
    {
        public Task<TcpListener> CreateTcpListenerAsync(IPAddress localIPAddress, int localPort, bool canChangePort,
            TraceSource trace, CancellationToken cancellation) => Task.FromResult(listener);
    }
}
