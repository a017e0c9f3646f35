using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PriraRix.SftpServer.Models;

namespace PriraRix.SftpServer.Auth;

/// <summary>설정(SftpServerOptions.Users)에 든 사용자로 비밀번호 인증을 한다.</summary>
public sealed class ConfigUserStore
{
    private readonly IOptionsMonitor<SftpServerOptions> _options;
    private readonly ILogger<ConfigUserStore> _logger;

    public ConfigUserStore(IOptionsMonitor<SftpServerOptions> options, ILogger<ConfigUserStore> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>사용자 이름·비밀번호 확인. 성공하면 그 사용자, 틀리거나 비활성이면 null.</summary>
    public SftpUserOptions? Authenticate(string? username, string? password)
    {
        var user = _options.CurrentValue.Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.Ordinal));
        if (user is null || user.Disabled || password is null
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(user.Password)))
        {
            _logger.LogWarning("SFTP 인증 거부 — 사용자 {User}{Disabled}", username, user?.Disabled == true ? " (비활성)" : "");
            return null;
        }
        return user;
    }
}
