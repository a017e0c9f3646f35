/*
 * Runs the device-discovery step of a setup wizard. On first entry it loads the IPs of printers
 * already installed, then finds SNMP devices in two phases: subnet broadcasts for at least six
 * seconds, then a parallel unicast sweep of each local /24 prefix. Both phases share one
 * concurrent IP set, so each address yields one row. Rows are named, filtered and IP-sorted, then
 * added to Owner.DiscoveredDevices on the UI thread while model lookups finish in the background.
 * Afterwards installed flags and selection are reconciled, and Owner.SelectedDevices is rebuilt
 * from the selected, selectable rows after every toggle, removal or manual add.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PriraRix.Client.DesktopApp.Services;
using PriraRix.Common.Printing;
using PriraRix.Snmp.Models;
using PriraRix.Snmp.OidMapping;
using PriraRix.Snmp.Snmp;

namespace PriraRix.Client.DesktopApp.ViewModels.Pages;

/// <summary>
/// Step 3 — 출력 장비 자동 찾기
/// </summary>
public partial class DiscoverPageViewModel : PageViewModelBase
{
    public override int StepNumber => 3;

    /// <summary>
    /// Prepended to every friendly model name by BuildFriendlyName; an input that already starts
    /// with it, in any casing, has those characters replaced by this exact casing rather than
    /// getting a second copy.
    /// </summary>
    private const string BrandPrefix = "cylarel";

    /// <summary>
    /// Changing IsScanning also raises notifications for ShowEmptyState and ShowManualRow, which
    /// read it; the other computed properties are notified by hand wherever the list changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState), nameof(ShowManualRow))]
    private bool _isScanning;

    [ObservableProperty]
    private string _scanTitle = "설치 가능한 출력 장비를 찾고 있습니다.";

    [ObservableProperty]
    private string _scanSub = "잠시만 기다려 주세요.";

    /// <summary>
    /// True only when at least one row is selectable and every selectable row is selected;
    /// recomputed by RefreshSelectAllState.
    /// </summary>
    [ObservableProperty]
    private bool _isAllSelected;

    /// <summary>
    /// Installed-printer IPs compared case-insensitively, filled at scan start and read when rows
    /// are created to set their installed flag.
    /// </summary>
    private HashSet<string> _installedIps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Token source of the running scan; replaced each time a scan starts, and cancelled, disposed
    /// and cleared by OnLeaveAsync.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set only after a scan finishes without cancellation; while true, re-entering the page reuses
    /// the existing rows. RescanAsync clears it to force a new scan.
    /// </summary>
    private bool _hasScanned;

    public string ScanResultText => $"검색 완료 • {Owner?.DiscoveredDevices.Count ?? 0}대 발견";

    public bool HasDiscoveredDevices => (Owner?.DiscoveredDevices.Count ?? 0) > 0;

    public bool ShowEmptyState => !IsScanning && !HasDiscoveredDevices;

    public bool ShowManualRow => !IsScanning && HasDiscoveredDevices;

    /// <summary>
    /// Either refreshes derived state from an earlier scan or runs a full scan. If the scan is
    /// cancelled from OnLeaveAsync, _hasScanned stays false, so the next entry scans again.
    /// </summary>
    public override async Task OnEnterAsync()
    {
        // The rows and selections still live in Owner, so returning after a finished scan only
        // recomputes selection and re-raises the computed-property notifications.
        if (_hasScanned)
        {
            RefreshCanGoNext();
            RefreshSelectAllState();
            OnPropertyChanged(nameof(ScanResultText));
            OnPropertyChanged(nameof(HasDiscoveredDevices));
            OnPropertyChanged(nameof(ShowEmptyState));
            OnPropertyChanged(nameof(ShowManualRow));
            return;
        }

        // Old rows are cleared and the next button is disabled first, so results from an earlier
        // scan never mix with new ones.
        CanGoNext = false;
        Owner!.DiscoveredDevices.Clear();
        IsScanning = true;
        ScanTitle = "설치 가능한 출력 장비를 찾고 있어요.";
        ScanSub = "잠시만 기다려 주세요.";
        OnPropertyChanged(nameof(ScanResultText));
        OnPropertyChanged(nameof(HasDiscoveredDevices));

        // 이미 설치된 프린터 IP 셋 (device.isInstalled 표시에 사용)
        _installedIps = new(StringComparer.OrdinalIgnoreCase);
        // If listing installed printers fails, the set stays empty and every new row starts as not
        // installed until RefreshInstalledFlagsAsync runs.
        try
        {
            var printerDiscovery = App.Services.GetRequiredService<IPrinterDiscovery>();
            // ConfigureAwait(true) keeps the rest of OnEnterAsync on the captured context, which
            // the later property updates rely on.
            foreach (var p in await printerDiscovery.ListAsync().ConfigureAwait(true))
            {
                if (!string.IsNullOrWhiteSpace(p.Ip)) _installedIps.Add(p.Ip!);
            }
        }
        catch { /* 조회 실패는 무시 */ }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Returns after the broadcast phase, the sweep and up to three seconds of enrichment, or
        // sooner once the token is cancelled.
        await RunStreamingDiscoveryAsync(ct);
        if (!ct.IsCancellationRequested)
        {
            await FinalizeSelectionAsync();
            _hasScanned = true;
        }
    }

    /// <summary>
    /// Cancelling stops the broadcast listener, the sweep and pending enrichment; the scan method
    /// then returns without marking the page as scanned.
    /// </summary>
    public override Task OnLeaveAsync()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Installed flags are queried per row first. Rows that are no longer selectable are then
    /// deselected before CanGoNext and the select-all state are recomputed.
    /// </summary>
    private async Task FinalizeSelectionAsync()
    {
        await RefreshInstalledFlagsAsync();
        foreach (var d in Owner!.DiscoveredDevices)
        {
            if (!IsSelectable(d))
                d.IsSelected = false;
        }

        RefreshCanGoNext();
        RefreshSelectAllState();
    }

    /// <summary>
    /// Rows are queried one after another, each with its own two-second limit, so ten unresponsive
    /// lookups can take about twenty seconds. If the service can't be resolved, the flags set at
    /// row creation are kept.
    /// </summary>
    private async Task RefreshInstalledFlagsAsync()
    {
        IPrinterDiscovery printerDiscovery;
        try
        {
            printerDiscovery = App.Services.GetRequiredService<IPrinterDiscovery>();
        }
        catch
        {
            return;
        }

        foreach (var row in Owner!.DiscoveredDevices)
        {
            try
            {
                // The per-row timeout stops one slow lookup from holding up the remaining rows.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                var installed = await printerDiscovery.FindByIpAsync(row.Ip, cts.Token).ConfigureAwait(true);
                row.IsInstalled = installed is not null;
            }
            catch
            {
                // 조회 실패한 행은 IsInstalled=false 유지.
            }
        }
    }

    /// <summary>
    /// For any install type other than scan-only, every row is selectable. For scan-only, a row
    /// must be online and support scanning; for example, an offline scanner row can't be selected.
    /// </summary>
    public bool IsSelectable(DeviceRow d)
    {
        if (Owner!.InstallType != InstallType.Scan)
            return true;
        return !d.IsOffline && d.ScanSupported;
    }

    /// <summary>
    /// Null and unselectable rows are ignored. Each flip rebuilds SelectedDevices and the
    /// select-all flag.
    /// </summary>
    public void Toggle(DeviceRow? d)
    {
        if (d is null || !IsSelectable(d)) return;
        d.IsSelected = !d.IsSelected;
        RefreshCanGoNext();
        RefreshSelectAllState();
    }

    /// <summary>
    /// Selects all selectable rows unless all are already selected, in which case it clears them.
    /// With 2 of 3 selected, all 3 become selected; with 3 of 3, none are. Unselectable rows are
    /// never touched.
    /// </summary>
    public void ToggleAll()
    {
        var selectable = Owner!.DiscoveredDevices.Where(IsSelectable).ToList();
        if (selectable.Count == 0) return;

        var shouldSelect = !selectable.All(d => d.IsSelected);
        foreach (var d in selectable)
            d.IsSelected = shouldSelect;
        RefreshCanGoNext();
        RefreshSelectAllState();
    }

    private void RefreshSelectAllState()
    {
        var selectable = Owner!.DiscoveredDevices.Where(IsSelectable).ToList();
        IsAllSelected = selectable.Count > 0 && selectable.All(d => d.IsSelected);
    }

    /// <summary>
    /// Besides setting CanGoNext, this clears Owner.SelectedDevices and refills it in list order,
    /// so it always mirrors the rows that are both selected and selectable.
    /// </summary>
    private void RefreshCanGoNext()
    {
        var selected = Owner!.DiscoveredDevices
            .Where(x => x.IsSelected && IsSelectable(x))
            .ToList();
        CanGoNext = selected.Count > 0;

        Owner.SelectedDevices.Clear();
        foreach (var d in selected)
            Owner.SelectedDevices.Add(d);
    }

    /// <summary>
    /// SNMP 로 두 단계에 걸쳐 장비를 발견.
    ///
    /// Phase 1: UDP broadcast → 동일 LAN segment 의 장비
    /// Phase 2: 각 로컬 인터페이스의 /24 prefix 1~254 = 254 IP × GET (timeout 400ms, 병렬 25)
    ///   → ConcurrentDictionary 로 dedup 후 유니캐스트 hit 만 추가.
    ///
    /// 최종 finalRows 는 broadcast 결과 + unicast hit 의 합집합.
    /// </summary>
    private async Task RunStreamingDiscoveryAsync(CancellationToken ct)
    {
        // The phases share knownIps, collected and enrichTasks; the sweep only probes addresses
        // the broadcast phase didn't claim.
        var oidMapClient      = App.Services.GetRequiredService<OidMapClient>();
        // The listener waits three seconds for replies, sends to every directed broadcast address
        // of the local subnets, and writes its debug messages to the console.
        var discovery         = new SnmpDiscovery { ListenTimeout = TimeSpan.FromSeconds(3), OnDebug = msg => Console.WriteLine("[snmp] " + msg), BroadcastAddresses = GetAllSubnetBroadcasts() };

        var collected   = new ConcurrentBag<DeviceRow>();
        var enrichTasks = new ConcurrentBag<Task>();
        // knownIps serves as a concurrent set keyed by IP string (the value is always 0); the bags
        // are concurrent because the sweep writes to them from parallel callbacks.
        var knownIps    = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        // ───────── Phase 1: broadcast ─────────
        try
        {
            // Because of the delay, phase 1 lasts at least six seconds, or longer if the loop is
            // still running. Cancellation is swallowed; any other error is shown in ScanSub, and
            // the sweep still runs.
            await Task.WhenAll(
                RunBroadcastLoopAsync(discovery, oidMapClient, knownIps, collected, enrichTasks, ct),
                Task.Delay(6000, ct)
            );
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Post queues the message for the UI thread without waiting, because this catch block
            // may run off the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                ScanSub = $"네트워크 탐색 중 오류: {ex.Message}";
            });
        }

        // ───────── Phase 2: unicast sweep — 로컬 /24 subnet 의 host 에 직접 SNMP GET ─────────
        // broadcast 가 차단되는 환경에서도 유니캐스트 GET 으로 장비를 찾는다.
        await UnicastSweepAsync(oidMapClient, knownIps, collected, enrichTasks, ct);

        // 최종 정제된 DeviceRow 리스트 — 행 단위 enrichment 는 완료 후 Dispatcher.Invoke 로 반영.
        var finalRows = new List<DeviceRow>();
        foreach (var r in collected.Where(r => !r.IsNotConnectSupported).OrderBy(r => IpSortKey(r.Ip)))
        {
            // A row whose OidMap is set gets the friendly name; otherwise its current Model is
            // kept. Rows with no usable name are left out entirely.
            var displayName = ToFriendlyModelName(r.OidMap) ?? r.Model;
            if (string.IsNullOrWhiteSpace(displayName)) continue;
            r.Model = displayName;
            r.PrinterName = displayName;
            finalRows.Add(r);
        }

        // The bound collection is changed on the UI thread. If the page was left or the scan
        // cancelled in the meantime, nothing is added.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (ct.IsCancellationRequested || Owner is null)
                return;

            foreach (var r in finalRows)
                Owner.DiscoveredDevices.Add(r);
            OnPropertyChanged(nameof(ScanResultText));
            OnPropertyChanged(nameof(HasDiscoveredDevices));
            OnPropertyChanged(nameof(ShowEmptyState));
            OnPropertyChanged(nameof(ShowManualRow));
        });

        try
        {
            // Enrichment gets at most three more seconds. Tasks still running after that keep
            // going and update their rows later through the dispatcher.
            await Task.WhenAll(enrichTasks).WaitAsync(TimeSpan.FromSeconds(3), ct);
        }
        catch (TimeoutException) { }
        catch (OperationCanceledException) { }

        // Only a scan that wasn't cancelled updates the titles and leaves the scanning state;
        // after a cancellation IsScanning keeps its value.
        if (!ct.IsCancellationRequested)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsScanning = false;
                ScanTitle = Owner!.DiscoveredDevices.Count == 0
                    ? "출력 장비를 찾지 못했어요."
                    : "검색이 완료되었습니다.";
                ScanSub = "출력 장비의 IP확인이 필요한 경우 상세 보기 버튼을 클릭하세요.";
                OnPropertyChanged(nameof(ScanResultText));
                OnPropertyChanged(nameof(HasDiscoveredDevices));
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(ShowManualRow));
            });
        }
    }

    /// <summary>
    /// Does nothing while a scan is running; otherwise it clears _hasScanned so OnEnterAsync clears
    /// the list and scans again.
    /// </summary>
    [RelayCommand]
    private async Task RescanAsync()
    {
        if (IsScanning) return;
        _hasScanned = false;
        await OnEnterAsync();
    }

    /// <summary>새 행을 리스트에 끼워넣으면서 IP 옥텟 사전순으로 정렬을 유지.</summary>
    private void InsertSortedByIp(DeviceRow row)
    {
        // A linear search finds the first row whose key isn't smaller, so the new row goes before
        // equal keys. With keys 010000000001 and 010000000020, inserting 010000000005 lands at
        // index 1.
        var key = IpSortKey(row.Ip);
        var idx = 0;
        while (idx < Owner!.DiscoveredDevices.Count
               && string.CompareOrdinal(IpSortKey(Owner.DiscoveredDevices[idx].Ip), key) < 0)
            idx++;
        Owner.DiscoveredDevices.Insert(idx, row);
    }

    /// <summary>IPv4 옥텟을 zero-padded 문자열로 — octet 별 자리수 통일.</summary>
    private static string IpSortKey(string ip)
    {
        var parts = ip.Split('.');
        if (parts.Length != 4) return ip;
        var sb = new System.Text.StringBuilder(15);
        foreach (var p in parts)
        {
            // Any non-numeric part or octet outside 0–255 also falls back to the raw string.
            if (!int.TryParse(p, out var n) || n < 0 || n > 255) return ip;
            sb.Append(n.ToString("D3"));
        }
        return sb.ToString();
    }

    [RelayCommand]
    private void AddManualIp()
    {
        // The dialog calls the callback below with the checked IP data. The callback returns false
        // to reject an entry, or inserts a row and returns true.
        var guide      = App.Services.GetRequiredService<GuideService>();
        var modelApi   = App.Services.GetRequiredService<ModelApiService>();
        var oidMapClient = App.Services.GetRequiredService<OidMapClient>();
        var printerDiscovery = App.Services.GetRequiredService<IPrinterDiscovery>();

        // validator 가 GetRejectMessage 로 거부 사유 노출 (스캔 전용 × 오프라인·비스캔)
        string? scanOnlyError = null;

        // The callback writes the rejection reason into scanOnlyError, and the dialog reads it
        // through GetRejectMessage. The reason is reset to null once the scan-only checks pass, so
        // a duplicate-IP rejection carries no message.
        var dialog = new IpInputDialogViewModel(
            (ip, sysName, oidMap, isOnline, typeCode) =>
            {
                // 스캔 전용 설치는 스캔 지원 장치만 추가 허용 (오프라인 병합 설치는 허용)
                if (Owner!.InstallType == InstallType.Scan)
                {
                    if (!isOnline)
                    {
                        scanOnlyError = "스캔 전용 설치에서는 오프라인 장치를 추가할 수 없습니다.";
                        return false;
                    }
                    if (oidMap?.IsScanModel != true)
                    {
                        scanOnlyError = "이 기종은 스캔을 지원하지 않아 스캔 전용 설치에 추가할 수 없습니다.";
                        return false;
                    }
                }
                scanOnlyError = null;

                // An IP already in the list is rejected by exact ordinal comparison.
                if (Owner!.DiscoveredDevices.Any(d => string.Equals(d.Ip, ip, StringComparison.Ordinal)))
                    return false;

                // Names are tried in order: the OidMap friendly name; for offline devices, a name
                // built from sysName without colour info; the raw sysName; then a generic name,
                // made unique only for offline devices. An offline sysName X1 becomes the brand
                // prefix plus "X1 Printer".
                var name = ToFriendlyModelName(oidMap);
                if (string.IsNullOrEmpty(name))
                {
                    var friendly = !isOnline ? BuildFriendlyName(sysName, null) : null;
                    if (!string.IsNullOrEmpty(friendly))
                        name = friendly;
                    else if (!string.IsNullOrWhiteSpace(sysName))
                        name = sysName!;
                    else if (isOnline)
                        name = "cylarel Printer";
                    else
                        name = NextUniqueModelName("cylarel Printer");
                }
                // A type code supplied by the dialog wins; otherwise it is derived from the
                // OidMap, defaulting to "A".
                var type = !string.IsNullOrWhiteSpace(typeCode) ? typeCode : TypeCodeFromOidMap(oidMap);
                // Manual rows get latency 0, the given status, and their installed flag from the
                // set loaded at scan start.
                var row = new DeviceRow(
                    ip, name!, ip, type, _installedIps.Contains(ip),
                    isOnline ? DeviceStatus.Online : DeviceStatus.Offline,
                    0, oidMap, sysName)
                {
                    IsManualEntry = true,
                };

                // Keeps the list in IP order and preselects the row only when it is selectable
                // under the current install type.
                InsertSortedByIp(row);
                if (IsSelectable(row))
                    row.IsSelected = true;

                RefreshCanGoNext();
                RefreshSelectAllState();
                OnPropertyChanged(nameof(ScanResultText));
                OnPropertyChanged(nameof(HasDiscoveredDevices));
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(ShowManualRow));
                return true;
            },
            guide,
            modelApi,
            oidMapClient,
            printerDiscovery)
        {
            // IsScanOnly lets the dialog apply the same scan-only rules the callback enforces.
            Owner = Owner,
            IsScanOnly = Owner!.InstallType == InstallType.Scan,
            GetRejectMessage = () => scanOnlyError,
        };

        Owner!.ShowModal(dialog);
    }

    /// <summary>Phase 1 — broadcast loop with knownIps dedup.</summary>
    private async Task RunBroadcastLoopAsync(
        SnmpDiscovery discovery,
        OidMapClient oidMapClient,
        ConcurrentDictionary<string, byte> knownIps,
        ConcurrentBag<DeviceRow> collected,
        ConcurrentBag<Task> enrichTasks,
        CancellationToken ct)
    {
        await foreach (var host in discovery.DiscoverAsync(null, ct))
        {
            if (ct.IsCancellationRequested) break;
            var ip   = host.IpAddress.ToString();
            // A host with no sysName gets a generic placeholder name.
            var name = host.SysName ?? "출력 장비";
            // TryAdd both checks and claims the IP, so a device that answers several broadcasts
            // produces one row.
            if (!knownIps.TryAdd(ip, 0)) continue;
            // Broadcast rows start as type "A", online, with the measured response time and no
            // OidMap; EnrichRowAsync fills in model details later.
            var row = new DeviceRow(
                ip,
                name,
                ip,
                "A",
                _installedIps.Contains(ip),
                DeviceStatus.Online,
                (int)host.ResponseTime.TotalMilliseconds,
                null,
                rawSysName: host.SysName);
            collected.Add(row);
            // Enrichment starts without being awaited, so listening continues. The tasks are
            // awaited later with a time limit.
            enrichTasks.Add(EnrichRowAsync(row, host, oidMapClient, ct));
        }
    }

    /// <summary>Phase 2 — 로컬 부착 IPv4 인터페이스들의 /24 subnet 1~254 스위프.
    /// 다중 NIC 환경의 모든 /24 prefix 를 합집합 스캔.</summary>
    private async Task UnicastSweepAsync(
        OidMapClient oidMapClient,
        ConcurrentDictionary<string, byte> knownIps,
        ConcurrentBag<DeviceRow> collected,
        ConcurrentBag<Task> enrichTasks,
        CancellationToken ct)
    {
        // Collects the distinct /24 prefixes of up, non-loopback, non-tunnel interfaces with
        // usable IPv4 addresses; two addresses in 192.168.1.x yield one prefix.
        var prefixSet = new HashSet<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(unicast.Address)) continue;
                    if (IsApipa(unicast.Address)) continue;

                    var prefix = GetSlash24Prefix(unicast.Address.ToString());
                    if (prefix != null) prefixSet.Add(prefix);
                }
            }
        }
        catch { /* NIC enumeration 실패는 무시 */ }

        if (prefixSet.Count == 0) return; // 스캔 가능한 로컬 NIC 없음

        // Each prefix yields hosts .1 through .254, minus IPs the broadcast phase already found,
        // so two prefixes mean up to 508 probes.
        var candidates = new List<IPAddress>();
        foreach (var prefix in prefixSet)
        {
            for (var i = 1; i <= 254; i++)
            {
                var candidateIp = $"{prefix}.{i}";
                if (IPAddress.TryParse(candidateIp, out var ipObj) && !knownIps.ContainsKey(ipObj.ToString()))
                {
                    candidates.Add(ipObj);
                }
            }
        }

        if (candidates.Count == 0) return;

        System.Console.WriteLine($"[snmp] unicast sweep: prefixes = [{string.Join(", ", prefixSet)}], {candidates.Count} IPs to probe (25 parallel)");

        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = 25,
            CancellationToken = ct,
        };

        try
        {
            // At most 25 probes run at once, and the sweep token cancels the remaining ones.
            await Parallel.ForEachAsync(candidates, options, async (ip, cancel) =>
            {
                var ipStr = ip.ToString();

                // dedup — broadcast 가 이미 잡은 IP 는 sweep 생략.
                if (knownIps.ContainsKey(ipStr)) return;

                string? sysName = null;
                try
                {
                    // hrDeviceDescr 로 장비 설명 조회.
                    using var snmp = new SnmpClient(ipStr, 161, SnmpVersion.V2c, "public",
                        timeout: TimeSpan.FromMilliseconds(300), retries: 0);
                    using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    probeCts.CancelAfter(TimeSpan.FromMilliseconds(400));

                    var value = await snmp.GetAsync(SnmpDiscovery.HrDeviceDescrOid, probeCts.Token).ConfigureAwait(false);
                    // The reply is trimmed and trailing NUL characters removed; a missing or blank
                    // value counts as no device.
                    sysName = value?.Value?.AsString()?.Trim().TrimEnd('\0');
                }
                catch
                {
                    // timeout / parse 실패 — 응답 없는 IP 로 간주.
                }

                if (string.IsNullOrWhiteSpace(sysName)) return;

                // If the same IP were claimed concurrently, TryAdd picks a single winner, and only
                // the winner creates a row.
                if (!knownIps.TryAdd(ipStr, 0)) return; // atomic dedup — lost-race
                System.Console.WriteLine($"[snmp] unicast hit: {ip} → '{sysName}'");

                var row = new DeviceRow(
                    ipStr,
                    sysName,
                    ipStr,
                    "A",
                    _installedIps.Contains(ipStr),
                    DeviceStatus.Online,
                    0,
                    null,
                    rawSysName: sysName);
                collected.Add(row);

                // enrichment — 백그라운드 모델명 조회.
                var host = new DiscoveredHost(ip, sysName, TimeSpan.Zero);
                enrichTasks.Add(EnrichRowAsync(row, host, oidMapClient, ct));
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* 취소 — 정상 */ }
        catch (Exception ex)
        {
            System.Console.WriteLine("[snmp] unicast sweep error: " + ex.Message);
        }
    }

    /// <summary>APIPA 대역(169.254.0.0/16) 체크.</summary>
    private static bool IsApipa(IPAddress ip)
    {
        // Matches 169.254.x.x. IPv6 addresses have 16 bytes and never match.
        var bytes = ip.GetAddressBytes();
        return bytes.Length == 4 && bytes[0] == 169 && bytes[1] == 254;
    }

    /// <summary>10.0.4.5 → "10.0.4", 192.168.1.23 → "192.168.1". IPv4 가 아니면 null.</summary>
    private static string? GetSlash24Prefix(string ipStr)
    {
        if (string.IsNullOrWhiteSpace(ipStr)) return null;
        var parts = ipStr.Split('.');
        if (parts.Length != 4) return null;
        if (!byte.TryParse(parts[0], out _) || !byte.TryParse(parts[1], out _)
            || !byte.TryParse(parts[2], out _) || !byte.TryParse(parts[3], out _)) return null;
        return $"{parts[0]}.{parts[1]}.{parts[2]}";
    }

    /// <summary>행 단위 모델 정보 보강. UI 스레드 dispatcher.</summary>
    private static async Task EnrichRowAsync(DeviceRow row, DiscoveredHost host, OidMapClient oidMapClient, CancellationToken ct)
    {
        // Resolves an OidMap from the sysName. A null result leaves the row unchanged. The update
        // goes through the UI dispatcher because the continuation may run on a pool thread. Any
        // exception is swallowed so one row's failure leaves the others alone.
        try
        {
            var oidMap = await Services.ModelNameResolver.ResolveAsync(oidMapClient, host.SysName, ct).ConfigureAwait(false);
            if (oidMap is null) return;

            // Falls back to the row's current Model when the map yields no friendly name.
            var friendly = ToFriendlyModelName(oidMap) ?? row.Model;
            var typeCode = TypeCodeFromOidMap(oidMap);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                row.EnrichFromOidMap(oidMap, friendly, typeCode);
            });
        }
        catch (OperationCanceledException) { /* 기본 폴백 — 이름·타입 유지 */ }
        catch { /* 보조 — 실패해도 행 유지 */ }
    }

    /// <summary>모든 로컬 subnet 의 directed-broadcast 주소.</summary>
    private static List<IPAddress> GetAllSubnetBroadcasts()
    {
        var list = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(unicast.Address)) continue;
                    if (IsApipa(unicast.Address)) continue; // APIPA 는 직결 LAN 만 통신 → 실 장비 없음
                    if (unicast.IPv4Mask is null) continue;

                    // 정확한 subnet broadcast 계산: broadcast = ip_address | (0xFFFFFFFF - subnet_mask)
                    var addrBytes = unicast.Address.GetAddressBytes();
                    var maskBytes = unicast.IPv4Mask.GetAddressBytes();
                    if (maskBytes.Length != 4) continue;

                    var broadcastBytes = new byte[4];
                    for (var i = 0; i < 4; i++)
                        broadcastBytes[i] = (byte)(addrBytes[i] | ~maskBytes[i]);

                    var broadcastIp = new IPAddress(broadcastBytes);
                    if (!list.Contains(broadcastIp))
                        list.Add(broadcastIp);
                }
            }
        }
        catch { /* NIC 조회 실패는 무시 */ }

        if (list.Count == 0)
            list.Add(IPAddress.Broadcast); // 폴백 — 어떤 NIC 도 Up 인 상태가 아니면 전역 broadcast

        return list;
    }

    /// <summary>OidMap 의 표시명(없으면 모델명)으로 친숙한 모델명 생성.
    /// 예: 컬러 기종 "cylarel C2571 컬러 복합기".</summary>
    private static string? ToFriendlyModelName(OidMap? oidMap)
    {
        // DisplayName is preferred over ModelName, both trimmed; the colour flag picks the suffix,
        // and a null map yields null.
        if (oidMap is null) return null;

        var core = oidMap.DisplayName?.Trim();
        if (string.IsNullOrEmpty(core))
            core = oidMap.ModelName?.Trim();
        return BuildFriendlyName(core, oidMap.IsColorModel);
    }

    /// <summary>Core model → "cylarel " prefix + 모델명 + (컬러 복합기/흑백 복합기/Printer).
    /// 예: "C2571" + isColor=true → "cylarel C2571 컬러 복합기".
    /// 이미 브랜드 prefix 나 타입 suffix 를 포함한 문자열이 들어오면 중복 방지.</summary>
    private static string? BuildFriendlyName(string? core, bool? isColor)
    {
        // Normalises the brand prefix, strips one known type suffix, then appends a fresh one. For
        // example, C2571 with isColor true becomes the brand prefix, C2571 and the colour suffix;
        // an input ending in Printer with isColor null ends with a single Printer.
        core = core?.Trim();
        if (string.IsNullOrEmpty(core)) return null;

        core = core.StartsWith(BrandPrefix, StringComparison.OrdinalIgnoreCase)
            ? BrandPrefix + core.Substring(BrandPrefix.Length)
            : BrandPrefix + " " + core;

        // The two-word suffixes are checked before the bare one; otherwise stripping only the last
        // word would leave the colour word behind. Only the first match is removed.
        foreach (var suffix in new[] { "컬러 복합기", "흑백 복합기", "복합기", "Printer" })
        {
            if (core.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                core = core.Substring(0, core.Length - suffix.Length).TrimEnd();
                break;
            }
        }

        if (isColor is null) return core + " Printer";

        return core + " " + (isColor.Value ? "컬러 복합기" : "흑백 복합기");
    }

    /// <summary>
    /// Returns "B" when the model type prefix or a manufacturer substring matches the B patterns; a
    /// null map, empty fields or anything unrecognised gives "A". The model type is checked before
    /// the manufacturer.
    /// </summary>
    private static string TypeCodeFromOidMap(OidMap? oidMap)
    {
        if (oidMap is null) return "A";

        var modelType = oidMap.ModelType?.Trim();
        if (!string.IsNullOrEmpty(modelType))
        {
            if (modelType.StartsWith("LXK", StringComparison.OrdinalIgnoreCase)) return "B";
            if (modelType.StartsWith("KM", StringComparison.OrdinalIgnoreCase)) return "A";
        }

        var manufacturer = oidMap.Manufacturer?.Trim();
        if (!string.IsNullOrEmpty(manufacturer))
        {
            if (manufacturer.Contains("Lex", StringComparison.OrdinalIgnoreCase)
                || manufacturer.Contains("LXK", StringComparison.OrdinalIgnoreCase))
                return "B";
            if (manufacturer.Contains("Konica", StringComparison.OrdinalIgnoreCase)
                || manufacturer.Contains("KM", StringComparison.OrdinalIgnoreCase))
                return "A";
            return "A";
        }

        return "A";
    }

    /// <summary>목록에 같은 모델명이 있으면 "_1", "_2" … 를 붙여 고유한 이름 생성.</summary>
    private string NextUniqueModelName(string baseName)
    {
        // Compares against current Model values ordinally: the base name, then _1 through _999,
        // then a GUID suffix. If the base and base_1 exist, the result is base_2.
        var existing = Owner!.DiscoveredDevices
            .Select(d => d.Model)
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .ToHashSet(StringComparer.Ordinal);
        if (!existing.Contains(baseName)) return baseName;

        for (var i = 1; i < 1000; i++)
        {
            var candidate = $"{baseName}_{i}";
            if (!existing.Contains(candidate)) return candidate;
        }

        return $"{baseName}_{Guid.NewGuid():N}";
    }

    /// <summary>목록에서 단일 행 제거.</summary>
    [RelayCommand]
    private void RemoveDevice(DeviceRow? row)
    {
        // Removing a row also rebuilds SelectedDevices and the select-all state, and re-raises the
        // count notifications.
        if (row is null) return;
        Owner!.DiscoveredDevices.Remove(row);
        RefreshCanGoNext();
        RefreshSelectAllState();
        OnPropertyChanged(nameof(ScanResultText));
        OnPropertyChanged(nameof(HasDiscoveredDevices));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowManualRow));
    }

    [RelayCommand]
    private void IdentifyDevice(DeviceRow? row)
    {
        if (row is null) return;

        // Without a manufacturer in the OidMap, one is inferred from TypeCode: "B" maps to one
        // code and every other type to the other.
        var guide = App.Services.GetRequiredService<GuideService>();
        var manufacturer = row.OidMap?.Manufacturer;
        if (string.IsNullOrWhiteSpace(manufacturer))
            manufacturer = row.TypeCode == "B" ? "LXK" : "KM";
        var modelName = row.OidMap?.ModelName;
        var dialog = new IdentifyDeviceDialogViewModel(
            row.Model,
            row.Ip,
            manufacturer,
            modelName,
            guide)
        {
            Owner = Owner,
        };
        Owner!.ShowModal(dialog);
    }
}
