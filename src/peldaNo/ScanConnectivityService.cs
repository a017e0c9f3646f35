/*
 * Runs a hosted background loop that wakes every 90 seconds, or sooner when nudged. On each pass
 * it pulls in the device inbox and reconciles the installed print queues. It then compares, for
 * each scan-managed multifunction device, the address registered on the device with the local
 * address this PC would use to reach it. A settle-time evaluator judges any mismatch, and once it
 * is ready a dialog on the UI thread asks whether to update, postpone or stop managing. The loop,
 * the network-change event and the runtime-status hooks share three per-device maps: watched
 * drift, retry times, and operations in flight.
 */
using System.Collections.Concurrent;
using Avalonia.Threading;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PriraRix.Client.Agent.Devices;
using PriraRix.Client.Agent.Ui;
using PriraRix.Common.Agent;
using PriraRix.Common.Devices;
using PriraRix.Common.Printing;
using PriraRix.Common.Security;

namespace PriraRix.Client.Agent;

/// <summary>
/// 스캔 연결의 능동 관리. 관리대상(스캔 IP 관리 ON)의 복합기에서 이 PC의 IP가 바뀌면
/// 사용자 승인 후 스캔 목적지 IP를 갱신. 즉시 변경은 AgentRuntimeStatus.RequestScanChangeNow,
/// 연결 해제는 RequestScanDisableNow.
/// </summary>
public sealed class ScanConnectivityService : BackgroundService
{
    /// <summary>
    /// Optional logger; every call goes through ?. so the service runs without one.
    /// </summary>
    private readonly ILogger<ScanConnectivityService>? _log;
    /// <summary>
    /// Idle poll interval; while any drift is pending, the preferences choose a shorter wait
    /// instead.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Snooze applied after a failed device write.
    /// </summary>
    private static readonly TimeSpan FailBackoff = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Snooze applied after the user picks Later, or when the dialog itself fails.
    /// </summary>
    private static readonly TimeSpan DeclineSnooze = TimeSpan.FromHours(2);
    private static readonly int[] MfpProbePorts = [443, 80];

    public ScanConnectivityService(ILogger<ScanConnectivityService>? log = null) => _log = log;

    /// <summary>
    /// Captured from ExecuteAsync so the manual triggers, invoked from outside the loop, use the
    /// host's token.
    /// </summary>
    private CancellationToken _ct;
    /// <summary>
    /// Max count 1, so several nudges before the loop waits collapse into a single early wake-up.
    /// </summary>
    private readonly SemaphoreSlim _nudge = new(0, 1);
    /// <summary>
    /// Only touched by EvaluateScanDriftAsync on the loop, so a plain dictionary suffices; it holds
    /// the IP being watched and since when, fed back to the evaluator to measure settle time.
    /// </summary>
    private readonly Dictionary<string, (string Ip, DateTimeOffset? Since)> _pending = new();
    /// <summary>
    /// Earliest time the loop may prompt again for a device; written from dialog and trigger tasks
    /// on other threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _nextRetry = new();
    /// <summary>
    /// Used as a set: TryAdd acts as a per-device lock so the automatic prompt, manual change and
    /// disable never overlap for one device; each path removes its entry in finally.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _prompting = new();

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _ct = ct;
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        // Hooks are published before the initial delay, so the UI can use them during the first 20
        // seconds.
        AgentRuntimeStatus.RequestScanReeval = Nudge;
        AgentRuntimeStatus.RequestScanChangeNow = TriggerChangeAsync;
        AgentRuntimeStatus.RequestScanDisableNow = TriggerDisableAsync;
        try
        {
            try { await Task.Delay(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            while (!ct.IsCancellationRequested)
            {
                // Preferences are reloaded each pass, so changes apply from the next iteration.
                var prefs = AgentPreferences.Load();
                var pending = false;
                try
                {
                    ManagedDeviceStore.IngestInbox();
                    await ReconcilePrintAsync(ct).ConfigureAwait(false);
                    pending = await EvaluateScanDriftAsync(prefs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex) { _log?.LogWarning(ex, "스캔 연결 점검 중 오류"); }

                var delay = pending ? prefs.PollWhilePending() : Tick;
                // Linked source lets the losing task be cancelled after WhenAny; a leftover nudge
                // wait would otherwise swallow a later Release.
                using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var delayTask = Task.Delay(delay, delayCts.Token);
                var nudgeTask = _nudge.WaitAsync(delayCts.Token);
                try { await Task.WhenAny(delayTask, nudgeTask).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                delayCts.Cancel();
                // Only host cancellation ends the loop; a nudge or elapsed delay starts the next
                // pass at once.
                if (ct.IsCancellationRequested) return;
            }
        }
        finally
        {
            // Runs on every exit path, including the early returns, so no stale hook outlives the
            // loop.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            AgentRuntimeStatus.RequestScanReeval = null;
            AgentRuntimeStatus.RequestScanChangeNow = null;
            AgentRuntimeStatus.RequestScanDisableNow = null;
        }
    }

    /// <summary>
    /// Manual change skips settle time, Never mode and any snooze, but returns at once if the
    /// device is already held by another operation.
    /// </summary>
    private Task TriggerChangeAsync(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || !_prompting.TryAdd(deviceId, 0)) return Task.CompletedTask;
        return Task.Run(async () =>
        {
            try
            {
                var dev = ManagedDeviceStore.Get(deviceId);
                if (dev is null) return;
                // Same registered-address rule as the evaluation: stored laptop IP first, then the
                // target value.
                var registeredIp = dev.Scan.RegisteredLaptopIp ?? dev.Scan.Target?.Value;
                var candidate = LocalNetwork.LocalIpToReach(dev.Mfp.LastIp);
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    SetSummary(Label(dev) + " 복합기에 연결되어 있지 않습니다");
                    return;
                }
                if (string.Equals(candidate, registeredIp, StringComparison.OrdinalIgnoreCase))
                {
                    SetSummary(Label(dev) + " 이미 최신 주소입니다");
                    return;
                }
                // Backoff is cleared before the attempt and a failure here sets none, so the loop
                // may prompt again on its next pass.
                _nextRetry.TryRemove(deviceId, out _);
                SetSummary(Label(dev) + " 스캔 주소 변경 중…");
                var ok = await TryUpdateAsync(dev, candidate, _ct).ConfigureAwait(false);
                SetSummary(ok ? Label(dev) + " 스캔 주소를 새 IP(" + candidate + ")로 변경했습니다" : Label(dev) + " 스캔 주소 변경 실패 — 잠시 후 다시 시도");
            }
            catch (Exception ex) { _log?.LogWarning(ex, "수동 스캔 변경 오류: {Device}", deviceId); }
            finally { _prompting.TryRemove(deviceId, out _); Nudge(); }
        });
    }

    private Task TriggerDisableAsync(string deviceId)
    {
        // Same per-device guard as the change trigger; the actual disable keeps going locally even
        // if the device-side delete fails.
        if (string.IsNullOrWhiteSpace(deviceId) || !_prompting.TryAdd(deviceId, 0)) return Task.CompletedTask;
        return Task.Run(async () =>
        {
            try
            {
                var dev = ManagedDeviceStore.Get(deviceId);
                if (dev is null) return;
                SetSummary(Label(dev) + " 스캔 연결 해제 중…");
                await DisableScanManagingAsync(dev, _ct).ConfigureAwait(false);
                SetSummary(Label(dev) + " 스캔 연결을 사용 안 함으로 해제했습니다");
            }
            catch (Exception ex) { _log?.LogWarning(ex, "스캔 사용 안함 오류: {Device}", deviceId); }
            finally { _prompting.TryRemove(deviceId, out _); Nudge(); }
        });
    }

    private void OnNetworkChanged(object? sender, EventArgs e) => Nudge();

    private void Nudge()
    {
        // Check and Release are not atomic, so racing nudges can overfill the semaphore; the empty
        // catch absorbs the resulting exception.
        try { if (_nudge.CurrentCount == 0) _nudge.Release(); } catch { }
    }

    /// <summary>
    /// Best effort: any discovery failure is logged at debug level and the scan check still runs.
    /// </summary>
    private async Task ReconcilePrintAsync(CancellationToken ct)
    {
        try
        {
            var discovery = PrinterDiscoveryFactory.Create();
            var installed = await discovery.ListAsync(ct).ConfigureAwait(false);
            ManagedDeviceStore.ReconcilePrintQueues(installed.Select(p => new ObservedQueue(p.Name, p.Ip)).ToList());
        }
        catch (Exception ex) { _log?.LogDebug(ex, "프린터 reconcile 생략"); }
    }

    /// <summary>관리대상 스캔 복합기를 점검하고, 대기 중인 변경이 있으면 true.</summary>
    private async Task<bool> EvaluateScanDriftAsync(AgentPreferences prefs, CancellationToken ct)
    {
        var devices = ManagedDeviceStore.ScanIpManaged();
        int attention = 0;
        var pending = false;
        string? headline = null;

        var settle = prefs.SettleFor();
        foreach (var dev in devices)
        {
            var registeredIp = dev.Scan.RegisteredLaptopIp ?? dev.Scan.Target?.Value;
            // Devices with no registered address are skipped entirely: no pending entry, no
            // attention count.
            if (string.IsNullOrWhiteSpace(registeredIp)) continue;
            var candidateIp = LocalNetwork.LocalIpToReach(dev.Mfp.LastIp);
            // Probes run one device at a time, so a pass lasts longer as devices grow.
            var reachable = await LocalNetwork.ReachableAsync(dev.Mfp.LastIp, MfpProbePorts, 1200).ConfigureAwait(false);
            // With no entry, pend is the default tuple with null Ip and Since.
            _pending.TryGetValue(dev.DeviceId, out var pend);
            var drift = ScanDriftEvaluator.Evaluate(new DriftInput(registeredIp, candidateIp, reachable,
                pend.Ip, pend.Since, DateTimeOffset.UtcNow, settle));
            // The evaluator's output replaces the stored state for every device it sees.
            _pending[dev.DeviceId] = (drift.PendingForIp, drift.PendingSince);

            // headline ??= keeps the first device's message; for example, A Pending and B
            // ReadyToUpdate give attention 2 and A's headline.
            switch (drift.Decision)
            {
                case DriftDecision.InSync:
                    _nextRetry.TryRemove(dev.DeviceId, out _);
                    break;
                case DriftDecision.NoNetwork:
                    headline ??= Label(dev) + " 복합기에 연결되어 있지 않습니다 — 대기 중";
                    break;
                case DriftDecision.Pending:
                    attention++; pending = true;
                    headline ??= Label(dev) + " 스캔 주소 변경 감지 — 안정화 대기 중";
                    break;
                case DriftDecision.ReadyToUpdate:
                    attention++; pending = true;
                    // Never mode still counts the device and keeps the faster poll, but shows no
                    // dialog.
                    if (prefs.ScanNotify == ScanNotifyMode.Never)
                    {
                        headline ??= Label(dev) + " 스캔 주소 변경 감지 — 묻지 않음(알리지 않음)";
                        break;
                    }
                    if (_nextRetry.TryGetValue(dev.DeviceId, out var retryAt) && DateTimeOffset.UtcNow < retryAt)
                    {
                        headline ??= Label(dev) + " 스캔 주소 변경 — 잠시 후 다시 확인";
                        break;
                    }
                    // Fire-and-forget is contained: PromptAndApplyAsync catches its own exceptions
                    // and releases the device in finally.
                    if (_prompting.TryAdd(dev.DeviceId, 0)) _ = PromptAndApplyAsync(dev, candidateIp!, ct);
                    headline ??= Label(dev) + " 스캔 주소 변경 확인 중…";
                    break;
            }
        }

        AgentRuntimeStatus.ScanNeedsAttention = attention;
        // Empty summary when nothing is managed; InSync devices set no headline, so an all-synced
        // set shows the all-fine text.
        AgentRuntimeStatus.ScanConnSummary = headline ?? (devices.Count == 0 ? "" : "모두 정상");
        // Listener exceptions are swallowed so a UI handler cannot break the pass.
        try { AgentRuntimeStatus.ScanStateChanged?.Invoke(); } catch { }
        return pending;
    }

    /// <summary>
    /// Later snoozes for two hours, StopManaging disables, and any other choice updates; a failed
    /// update sets the 30-minute backoff.
    /// </summary>
    private async Task PromptAndApplyAsync(ManagedDevice dev, string newIp, CancellationToken ct)
    {
        try
        {
            var choice = await ShowChangeDialogAsync(dev, newIp).ConfigureAwait(false);
            if (choice == ScanChangeChoice.Later)
            {
                _nextRetry[dev.DeviceId] = DateTimeOffset.UtcNow + DeclineSnooze;
                SetSummary(Label(dev) + " 스캔 주소 변경 보류(나중에)");
                return;
            }
            if (choice == ScanChangeChoice.StopManaging)
            {
                SetSummary(Label(dev) + " 스캔 연결 해제 중…");
                await DisableScanManagingAsync(dev, ct).ConfigureAwait(false);
                SetSummary(Label(dev) + " 스캔 자동 변경 사용 안 함 — 관리 목록에서 제외");
                return;
            }
            SetSummary(Label(dev) + " 스캔 주소 변경 중…");
            var ok = await TryUpdateAsync(dev, newIp, ct).ConfigureAwait(false);
            if (ok)
            {
                _nextRetry.TryRemove(dev.DeviceId, out _);
                SetSummary(Label(dev) + " 스캔 주소를 새 IP(" + newIp + ")로 변경했습니다");
                return;
            }
            _nextRetry[dev.DeviceId] = DateTimeOffset.UtcNow + FailBackoff;
            SetSummary(Label(dev) + " 스캔 주소 변경 실패 — 잠시 후 다시 확인");
        }
        catch (Exception ex) { _log?.LogWarning(ex, "스캔 변경 확인 처리 오류: {Device}", dev.DeviceId); }
        finally { _prompting.TryRemove(dev.DeviceId, out _); Nudge(); }
    }

    /// <summary>
    /// Built and shown on the UI thread; any failure there maps to Later, which means a two-hour
    /// snooze.
    /// </summary>
    private static async Task<ScanChangeChoice> ShowChangeDialogAsync(ManagedDevice dev, string? newIp)
    {
        try
        {
            return await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var dlg = new ScanChangeDialog(Label(dev), newIp);
                dlg.Show();
                dlg.Activate();
                return await dlg.Result;
            });
        }
        catch { return ScanChangeChoice.Later; }
    }

    private static void SetSummary(string? s)
    {
        AgentRuntimeStatus.ScanConnSummary = s;
        try { AgentRuntimeStatus.ScanStateChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// On success the store records the new IP, so the next pass sees InSync. An auth failure moves
    /// to a password prompt; other errors return false.
    /// </summary>
    private async Task<bool> TryUpdateAsync(ManagedDevice dev, string newIp, CancellationToken ct)
    {
        try
        {
            if (await MfpScanUpdater.UpdateAsync(dev, newIp, ct).ConfigureAwait(false))
            {
                ManagedDeviceStore.UpdateScanTargetIp(dev.DeviceId, newIp);
                _log?.LogInformation("스캔 목적지 IP 변경 성공: {Device} → {Ip}", dev.DeviceId, newIp);
                return true;
            }
            return false;
        }
        catch (PriraRix.Mfp.Core.MfpException ex) when (ex.IsAuthFailure)
        {
            _log?.LogInformation("자사기 관리자 로그인 실패(비밀번호 변경 추정) — 재입력 요청: {Device}", dev.DeviceId);
            return await TryUpdateWithPasswordPromptAsync(dev, newIp, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "스캔 목적지 IP 변경 실패: {Device}", dev.DeviceId);
            return false;
        }
    }

    /// <summary>
    /// A cancelled or empty prompt returns false without trying the device.
    /// </summary>
    private async Task<bool> TryUpdateWithPasswordPromptAsync(ManagedDevice dev, string newIp, CancellationToken ct)
    {
        SetSummary(Label(dev) + " 관리자 비밀번호 확인 필요");
        var prompted = await ShowPasswordPromptAsync(dev).ConfigureAwait(false);
        if (string.IsNullOrEmpty(prompted)) { SetSummary(Label(dev) + " 스캔 주소 변경 보류 — 관리자 비밀번호 필요"); return false; }
        try
        {
            if (!await MfpScanUpdater.UpdateAsync(dev, newIp, ct, prompted).ConfigureAwait(false))
            {
                SetSummary(Label(dev) + " 비밀번호가 올바르지 않습니다");
                return false;
            }
            ManagedDeviceStore.UpdateScanTargetIp(dev.DeviceId, newIp);
            // The password is stored, protected, only after the device accepted it, so a rejected
            // entry is never saved.
            ManagedDeviceStore.UpdateCylarelAdminPassword(dev.DeviceId, SecretProtector.CreateDefault().Protect(prompted));
            _log?.LogInformation("자사기 새 비밀번호로 스캔 IP 변경 성공 + 저장: {Device} → {Ip}", dev.DeviceId, newIp);
            return true;
        }
        catch (PriraRix.Mfp.Core.MfpException ex) when (ex.IsAuthFailure)
        {
            SetSummary(Label(dev) + " 비밀번호가 올바르지 않습니다");
            return false;
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "재입력한 비밀번호로도 스캔 IP 변경 실패: {Device}", dev.DeviceId);
            return false;
        }
    }

    /// <summary>
    /// Returns null on any UI failure, the same as a cancelled prompt.
    /// </summary>
    private static async Task<string?> ShowPasswordPromptAsync(ManagedDevice dev)
    {
        try
        {
            return await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var dlg = new CylarelPasswordPromptDialog(Label(dev));
                dlg.Show();
                dlg.Activate();
                return await dlg.Result;
            });
        }
        catch { return null; }
    }

    /// <summary>
    /// Device-side deletion is attempted first, but the local stop and retry clearing always
    /// follow, even if it returns false or throws.
    /// </summary>
    private async Task DisableScanManagingAsync(ManagedDevice dev, CancellationToken ct)
    {
        try
        {
            var deleted = await MfpScanUpdater.DeleteEntryAsync(dev, ct).ConfigureAwait(false);
            _log?.LogInformation("스캔 주소록 MFP 삭제 {Result}: {Device} entry={Entry}", deleted ? "ok" : "실패", dev.DeviceId, dev.Scan.Target?.EntryName);
        }
        catch (Exception ex) { _log?.LogWarning(ex, "스캔 주소록 MFP 삭제 실패(로컬은 계속 해제): {Device}", dev.DeviceId); }
        ManagedDeviceStore.StopScanManaging(dev.DeviceId);
        _nextRetry.TryRemove(dev.DeviceId, out _);
        _log?.LogInformation("스캔 자동관리 해제(사용 안 함): {Device}", dev.DeviceId);
    }

    /// <summary>
    /// Label falls back from model name to the last known device IP, then to a generic word.
    /// </summary>
    private static string Label(ManagedDevice d) => string.IsNullOrWhiteSpace(d.Identity.Model) ? (d.Mfp.LastIp ?? "복합기") : d.Identity.Model!;
}
