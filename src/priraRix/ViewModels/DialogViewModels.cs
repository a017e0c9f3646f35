using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriraRix.Common.Update;
using PriraRix.Mfp.Core;

namespace PriraRix.Client.DesktopApp.ViewModels;

/// <summary>
/// MFP connection error normalization. MFP-originated exceptions (MfpException) are
/// already Korean and actionable — pass through. Raw socket/network exceptions leak
/// raw .NET text ("No existe ninguna conexión adicional...", "could not be resolved"),
/// which we map to short Korean explanations.
/// </summary>
public static class MfpErrorText
{
    // Prefixes mark the failure class at the start of a reason:
    // connection/env failure vs access denied.
    public const string Connection = "[연결 실패] ";
    public const string Permission = "[권한 없음] ";

    public static string ScanRegistrationReason(Exception ex)
    {
        var raw = ex.Message ?? ex.GetType().Name;
        var chain = ChainText(ex);

        // Timeouts: request timeout, cancellation, or a device message reporting a timeout.
        if (ex is TimeoutException || ex is OperationCanceledException ||
            raw.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("was canceled", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("was cancelled", StringComparison.OrdinalIgnoreCase))
        {
            return Connection + "복합기 응답 시간이 초과되었습니다. 네트워크와 전원을 확인해 주세요.";
        }

        // MfpException is the app's own typed error. Check it before the socket scan so its
        // auth/access classification wins over raw lower-layer names.
        if (ex is MfpException mfp)
        {
            if (mfp.IsAuthFailure)
            {
                return "관리자 비밀번호가 올바르지 않습니다. 장치의 관리자 비밀번호를 확인해 주세요.";
            }

            if (mfp.IsAppAccessDenied)
            {
                return Permission + mfp.Message;
            }
        }

        // Find a raw socket error if anything below us leaked one straight through.
        var socket = FindSocket(ex);
        if (socket is not null)
        {
            var message = socket.SocketErrorCode switch
            {
                SocketError.ConnectionRefused =>
                    "복합기가 연결을 거부했습니다. 복합기의 웹 접속(HTTP/HTTPS) 설정을 확인해 주세요.",
                SocketError.HostNotFound or SocketError.NoData =>
                    "복합기를 찾을 수 없습니다. IP 주소를 확인해 주세요.",
                SocketError.NetworkUnreachable or SocketError.HostUnreachable =>
                    "복합기에 도달할 수 없습니다. IP 주소와 네트워크를 확인해 주세요.",
                SocketError.HostDown =>
                    "복합기의 전원이 꺼져 있거나 응답하지 않습니다.",
                SocketError.ConnectionAborted or SocketError.ConnectionReset or SocketError.Shutdown =>
                    "복합기와의 연결이 끊겼습니다. 네트워크 상태를 확인한 뒤 다시 시도해 주세요.",
                SocketError.TimedOut =>
                    "복합기 응답 시간이 초과되었습니다. 네트워크와 전원을 확인해 주세요.",
                _ => $"복합기와 통신 중 네트워크 오류가 발생했습니다. (상세: {socket.SocketErrorCode})",
            };
            return Connection + message; // confirmed network failure
        }

        // No typed socket error available, so also match the raw exception chain text.
        if (chain.Contains("refused", StringComparison.OrdinalIgnoreCase))
        {
            return Connection + "복합기가 연결을 거부했습니다. 복합기의 웹 접속(HTTP/HTTPS) 설정을 확인해 주세요.";
        }

        if (chain.Contains("no route to host", StringComparison.OrdinalIgnoreCase)
            || chain.Contains("host is down", StringComparison.OrdinalIgnoreCase))
        {
            return Connection + "복합기의 전원이 꺼져 있거나 네트워크에 연결되어 있지 않습니다.";
        }

        if (chain.Contains("unreachable", StringComparison.OrdinalIgnoreCase))
        {
            return Connection + "복합기에 도달할 수 없습니다. IP 주소와 네트워크를 확인해 주세요.";
        }

        if (chain.Contains("name or service not known", StringComparison.OrdinalIgnoreCase)
            || chain.Contains("no such host", StringComparison.OrdinalIgnoreCase))
        {
            return Connection + "복합기를 찾을 수 없습니다. IP 주소를 확인해 주세요.";
        }

        if (chain.Contains("connection reset", StringComparison.OrdinalIgnoreCase)
            || chain.Contains("broken pipe", StringComparison.OrdinalIgnoreCase))
        {
            return Connection + "복합기와의 연결이 끊겼습니다. 네트워크 상태를 확인한 뒤 다시 시도해 주세요.";
        }

        if (chain.Contains("ssl", StringComparison.OrdinalIgnoreCase)
            || chain.Contains("tls", StringComparison.OrdinalIgnoreCase)
            || chain.Contains("certificate", StringComparison.OrdinalIgnoreCase))
        {
            return Connection + "복합기와의 보안 연결(SSL/TLS)에 실패했습니다. 복합기의 SSL 설정을 확인해 주세요.";
        }

        // Still a connection failure by shape, even without a recognizable message.
        if (IsConnectionFailure(ex))
        {
            return Connection + "복합기에 연결할 수 없습니다. IP 주소가 맞는지, 전원이 켜져 있는지, 이 PC와 같은 네트워크에 있는지 확인해 주세요.";
        }

        if (raw.Contains("401", StringComparison.Ordinal)
            || raw.Contains("unauthor", StringComparison.OrdinalIgnoreCase))
        {
            return Permission + "복합기 인증에 실패했습니다. 관리자 계정과 비밀번호를 확인해 주세요.";
        }

        if (raw.Contains("403", StringComparison.Ordinal)
            || raw.Contains("forbidden", StringComparison.OrdinalIgnoreCase))
        {
            return Permission + "복합기가 권한 없음으로 응답했습니다. 복합기 관리자 설정에서 접근 권한을 확인해 주세요.";
        }

        // Device temporary failure (transient 5xx while the machine is busy). Checked BEFORE
        // the vendor bucket so a busy 503 never masquerades as an unsupported model.
        if (Regex.IsMatch(raw, @"HTTP\s*50[0-4]\b"))
        {
            return "복합기에서 일시적인 오류가 발생했습니다. 잠시 후 다시 시도해 주세요.";
        }

        // The device rejected the request; show the detail after the first ": ".
        if (raw.StartsWith("MFP rejected", StringComparison.Ordinal))
        {
            var detail = raw.IndexOf(": ", StringComparison.Ordinal) is var sep and >= 0
                ? raw[(sep + 2)..]
                : raw;
            return "복합기가 지금 요청을 처리하지 못했습니다(사용 중일 수 있음). 잠시 후 다시 시도해 주세요. (상세: " + detail + ")";
        }

        // Protocol/format-level patterns are more specific than generic device-model
        // words, so they take priority over the vendor check.
        if (raw.Contains("non-JSON response", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("empty common.xml", StringComparison.OrdinalIgnoreCase))
        {
            return "복합기로부터 예상치 못한 응답을 받았습니다. 잠시 후 다시 시도해 주세요.";
        }

        // Unsupported maker or model; message stays actionable instead of dumping chained exceptions.
        if (raw.Contains("vendor", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("not supported", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("no WebDAV connection type", StringComparison.OrdinalIgnoreCase))
        {
            return "지원되지 않는 복합기입니다. 모델을 확인해 주세요. (상세: " + raw + ")";
        }

        if (raw.Contains(" is required", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("unknown connection_type", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("not found", StringComparison.OrdinalIgnoreCase))
        {
            return "복합기 설정 정보가 올바르지 않습니다. (상세: " + raw + ")";
        }

        return "주소록 등록 중 오류가 발생했습니다. (상세: " + raw + ")";
    }

    /// <summary>
    /// Duplicate-check failure: access denied vs unreachable vs unverifiable.
    /// When the address book could not be read we must NOT claim "no duplicates".
    /// </summary>
    public static string DuplicateCheckReason(Exception ex)
    {
        if (ex is MfpException mfp && mfp.IsAppAccessDenied)
        {
            // Device reachable, but the address book is not accessible — separate from unreachable.
            return Permission + "복합기에는 연결됐지만 주소록에 접근할 권한이 없습니다. 복합기 관리자 설정에서 웹 접속과 공유 사용자(Public)의 주소록 권한을 확인해 주세요. 이대로 설치하면 주소록 등록 단계에서 실패합니다.";
        }

        if (IsConnectionFailure(ex))
        {
            return Connection + "복합기에 연결하지 못해 중복 검사를 할 수 없습니다. IP 주소와 전원을 확인한 뒤 다시 시도해 주세요.";
        }

        return "복합기 확인 중 오류가 발생해 중복 검사를 할 수 없습니다. 다시 시도해 주세요.";
    }

    /// <summary>
    /// True when the failure says the MFP itself was unreachable (host/port/proxy/DNS/timeout),
    /// as opposed to an authentication or access-denied reply.
    /// </summary>
    public static bool IsConnectionFailure(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is MfpException mfp)
            {
                // A credential or access failure is not a network failure.
                if (mfp.IsAppAccessDenied || mfp.IsAuthFailure)
                {
                    return false;
                }

                if (mfp.IsConnectionFailure)
                {
                    return true;
                }

                // Fallback: match network-error wording in the MfpException message.
                if (mfp.Message.Contains("network error", StringComparison.OrdinalIgnoreCase)
                    || mfp.Message.Contains("timed out", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                continue;
            }

            if (current is HttpRequestException
                || current is SocketException
                || current is TimeoutException
                || current is OperationCanceledException
                || current is System.IO.IOException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Walks the Inner chain for a raw socket error; null when none present.</summary>
    public static SocketException? FindSocket(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is SocketException socket)
            {
                return socket;
            }
        }

        return null;
    }

    public static string ChainText(Exception ex)
    {
        var builder = new StringBuilder();
        for (var current = ex; current is not null; current = current.InnerException)
        {
            builder.Append(current.Message).Append(" | ");
        }

        return builder.ToString();
    }
}

/// <summary>
/// Wake-and-retry open of an MFP session. Transient TCP/timeout failures back off and retry
/// for a while, and a bad password re-prompts against the SAME host.
/// </summary>
public static class MfpSessionOpener
{
    private const int MaxWakeRetries = 4;

    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(30);

    public static async Task<MfpSession> OpenAsync(
        DeviceRow device, MainWindowViewModel owner, CancellationToken ct)
    {
        var password = device.CylarelAdminPassword;
        var wakeTries = 0;
        while (true)
        {
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(AttemptTimeout);
            try
            {
                var session = await MfpSession.OpenAsync(device.Ip, "", null, password, attemptCts.Token)
                    .ConfigureAwait(false);
                device.CylarelAdminPassword = password; // remember only a credential the MFP accepted
                return session;
            }
            catch (MfpException ex) when (ex.IsAuthFailure)
            {
                var entered = await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var dialog = new CylarelPasswordDialogViewModel
                    {
                        Owner = owner,
                        DeviceLabel = device.Model + " · " + device.Ip,
                        IsRetry = true,
                    };
                    owner.ShowModal(dialog);
                    return await dialog.Result;
                });
                if (string.IsNullOrEmpty(entered))
                {
                    throw; // user cancelled
                }

                password = entered;
                wakeTries = 0; // new password → fresh wake budget
            }
            catch (Exception ex) when (IsWakeRetryable(ex, ct) && wakeTries < MaxWakeRetries)
            {
                wakeTries++;
                await Task.Delay(WakeBackoff(wakeTries), ct).ConfigureAwait(false);
            }
        }
    }

    private static bool IsWakeRetryable(Exception ex, CancellationToken outerCt)
    {
        if (outerCt.IsCancellationRequested)
        {
            return false; // outer Cancel button wins — never swallow the user's cancel as "busy"
        }

        if (ex is OperationCanceledException)
        {
            return true; // this attempt's own timeout fired → still waking
        }

        // Unwrapped transport failures (dead port / reset).
        if (ex is HttpRequestException or SocketException or System.IO.IOException or TimeoutException)
        {
            return true;
        }

        return ex is MfpException mfp
            && !mfp.IsAppAccessDenied
            && !mfp.IsAuthFailure
            && (mfp.Message.Contains("network error", StringComparison.OrdinalIgnoreCase)
                || mfp.Message.Contains("HTTP 50", StringComparison.Ordinal)
                || mfp.Message.Contains("timed out", StringComparison.OrdinalIgnoreCase));
    }

    // 0.6s, 1.2s, 2.4s, 3s
    private static TimeSpan WakeBackoff(int attempt) =>
        TimeSpan.FromMilliseconds(Math.Min(3000, 600 * Math.Pow(2, attempt - 1)));
}

public partial class CylarelPasswordDialogViewModel : ViewModelBase
{
    private readonly TaskCompletionSource<string?> _tcs = new();

    public MainWindowViewModel? Owner { get; set; }

    public string DeviceLabel { get; init; } = "";

    public bool IsRetry { get; init; }

    // Blocking ask — no dismiss path
    public override bool AllowScrimDismiss => false;

    public Task<string?> Result => _tcs.Task;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    [ObservableProperty]
    private string _password = string.Empty;

    public bool HasError => !string.IsNullOrEmpty(Error);

    [RelayCommand]
    private void Confirm()
    {
        if (string.IsNullOrEmpty(Password))
        {
            Error = "비밀번호를 입력해 주세요.";
            return;
        }

        _tcs.TrySetResult(Password);
        Owner?.CloseModal();
    }

    [RelayCommand]
    private void Cancel()
    {
        _tcs.TrySetResult(null);
        Owner?.CloseModal();
    }
}

public partial class UpdateDialogViewModel : ViewModelBase
{
    private readonly UpdateCheckResult _update;

    public UpdateDialogViewModel(MainWindowViewModel owner, UpdateCheckResult update)
    {
        Owner = owner;
        _update = update;
    }

    public MainWindowViewModel Owner { get; }
    public override bool AllowScrimDismiss => false; // update prompt blocks until decision

    // ── Content (static per shown update) ──
    public bool Mandatory => _update.Mandatory;
    public bool CanPostpone => !_update.Mandatory && !IsBusy;
    public string CurrentVersion => _update.CurrentVersion;
    public string LatestVersion => _update.LatestVersion;
    public string? ReleaseNotes => _update.ReleaseNotes;
    public bool HasNotes => !string.IsNullOrWhiteSpace(_update.ReleaseNotes);
    public string HeaderText => _update.Mandatory ? "필수 업데이트가 있어요." : "새로운 버전이 있어요.";
    public string SubText => _update.Mandatory
        ? "계속 사용하려면 최신 버전으로 업데이트 해주세요."
        : "보다 원활한 서비스 이용을 위해 최신 버전으로 업데이트 해주세요.";
    public string VersionText => _update.CurrentVersion + "  →  " + _update.LatestVersion;

    // ── Download / install progress ──
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPostpone))]
    private bool _isBusy;

    [ObservableProperty]
    private double _progress; // 0..1

    [ObservableProperty]
    private string? _statusText;

    [ObservableProperty]
    private string? _errorText;

    [RelayCommand]
    private async Task UpdateNow()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorText = null;
        Progress = 0;
        StatusText = "다운로드 준비 중…";
        try
        {
            var installerPath = await UpdateInstaller.DownloadAsync(_update, p =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    Progress = p;
                    StatusText = $"다운로드 중… {p * 100:0}%";
                });
            });

            StatusText = "설치 관리자 실행 중…";
            var started = await UpdateInstaller.RunInstallerAsync(installerPath, default, true);
            if (!started)
            {
                ErrorText = "설치를 시작하지 못했습니다. 잠시 후 다시 시도해 주세요.";
                StatusText = null;
                IsBusy = false;
                return;
            }

            StatusText = "설치 완료 — 앱을 종료합니다.";
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime life)
            {
                life.Shutdown();
            }
        }
        catch (Exception ex)
        {
            ErrorText = $"업데이트 실패: {ex.Message}";
            StatusText = null;
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Postpone()
    {
        if (IsBusy)
        {
            return; // can't cancel an in-flight download/install from here
        }

        Owner.CloseModal();
    }
}
