/*
 * Repoints or removes a named scan destination on a multifunction printer at the device's last
 * known IP. Both public operations open an MfpSession with the decrypted admin password, find the
 * entry by name and delete every match. UpdateAsync then recreates the entry as a WebDAV or
 * Lexmark SFTP shortcut aimed at the new host, using the username, password and port from the
 * agent config.
 */
using PriraRix.Common.Agent;
using PriraRix.Common.Devices;
using PriraRix.Common.Security;
using PriraRix.Mfp.Core.Models;
using PriraRix.Mfp.Core.Vendors.Lexmark;

namespace PriraRix.Client.Agent.Devices;

/// <summary>
/// MFP Abbreviate(스캔 목적지) 중계/SFTP 전환용 갱신.
/// MfpSession 위에 위임한다.
/// </summary>
public static class MfpScanUpdater
{
    /// <summary>암호화 저장된 관리자 비밀번호를 사용 시점에 Unprotect() 해제.
    /// 값이 없거나 Unprotect 실패 시 null 반환.</summary>
    public static string? DecryptCylarelPassword(ManagedDevice dev)
    {
        var protectedPassword = dev.Scan.CylarelAdminPasswordProtected;
        // A missing value and a failed decryption both give null, so the session opens without an
        // admin password instead of this call failing.
        if (string.IsNullOrEmpty(protectedPassword)) return null;
        try
        {
            return SecretProtector.CreateDefault().Unprotect(protectedPassword);
        }
        catch { return null; }
    }

    public static async Task<bool> UpdateAsync(ManagedDevice dev, string newHostIp, CancellationToken ct,
        string? overridePassword = null)
    {
        var target = dev.Scan.Target;
        var ip = dev.Mfp.LastIp;
        if (string.IsNullOrWhiteSpace(ip) || target is null || string.IsNullOrWhiteSpace(target.EntryName)) return false;

        var creds = AgentConfigStore.Load();
        if (creds is null) return false;

        // An explicit override password wins over the stored one; when both are absent, null is
        // passed on.
        var effectivePassword = overridePassword ?? DecryptCylarelPassword(dev);

        using var sessCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 30-second limit covers opening the session and every lookup, delete and create
        // below, and cancelling ct also cancels this token.
        sessCts.CancelAfter(TimeSpan.FromSeconds(30));

        using var session = await Mfp.Core.MfpSession
            .OpenAsync(ip, cylarelPassword: effectivePassword, ct: sessCts.Token).ConfigureAwait(false);

        // SFTP 바로가기는 Lexmark만 만들 수 있다 — 다른 기종은 지우기 전에 거절해 기존 항목을 남긴다
        if (!string.Equals(target.Proto, "webdav", StringComparison.OrdinalIgnoreCase) && session.Abbr is not LexmarkAbbrService) return false;

        // 멱등 재생성
        var hits = await session.Abbr.FindByNameAsync(target.EntryName, sessCts.Token).ConfigureAwait(false);
        // Every entry with this name is deleted, so duplicates collapse into the one recreated
        // entry and repeated runs leave a single entry.
        foreach (var hit in hits)
            await session.Abbr.DeleteAsync(hit, sessCts.Token).ConfigureAwait(false);

        // The protocol test ignores case, so "WebDAV" takes this branch, while any other value,
        // null included, goes to SFTP.
        if (string.Equals(target.Proto, "webdav", StringComparison.OrdinalIgnoreCase))
        {
            var input = new WebDavInput(target.EntryName, newHostIp, creds.WebDavSslPort, "/",
                creds.Username, creds.Password, Ssl: true); // 에이전트 WebDAV는 TLS 전용 포트
            await session.Abbr.CreateWebDavAsync(input, sessCts.Token).ConfigureAwait(false);
        }
        else
        {
            // The earlier check already guarantees this; here it only binds the typed variable for
            // the Lexmark-only call.
            if (session.Abbr is not LexmarkAbbrService lexAbbr) return false;
            await lexAbbr.CreateNetworkShortcutAsync(
                target.EntryName, newHostIp, ScanLocation.SftpRegisteredFolder(),
                connectionType: LexmarkAbbrService.ConnectionTypeSftp, port: creds.SftpPort, user: creds.Username, password: creds.Password,
                ct: sessCts.Token).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>Abbreviate 항목 삭제 — 에이전트 주도 등록 해제.
    /// 암호화된 관리자 비밀번호 해제 후 전달.</summary>
    public static async Task<bool> DeleteEntryAsync(ManagedDevice dev, CancellationToken ct)
    {
        var target = dev.Scan.Target;
        var ip = dev.Mfp.LastIp;
        if (string.IsNullOrWhiteSpace(ip) || target is null || string.IsNullOrWhiteSpace(target.EntryName))
            return true; // 키가 없으면 남길 대상도 없다 = 이미 비었다(멱등)

        using var sessCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        sessCts.CancelAfter(TimeSpan.FromSeconds(30));

        using var session = await Mfp.Core.MfpSession
            .OpenAsync(ip, cylarelPassword: DecryptCylarelPassword(dev), ct: sessCts.Token).ConfigureAwait(false);
        var hits = await session.Abbr.FindByNameAsync(target.EntryName, sessCts.Token).ConfigureAwait(false);
        foreach (var h in hits)
            await session.Abbr.DeleteAsync(h, sessCts.Token).ConfigureAwait(false);
        // Returns true whether or not a match existed; an exception from a session call propagates
        // instead of becoming false.
        return true;
    }
}
