/*
 * A hosted background service that checks whether the scan folder is writable, records permission
 * status to a JSON file, and runs a WebDAV (SSL) listener and an SFTP listener for the configured
 * scan folder. At startup it hands its start, stop, restart and recheck methods to
 * AgentRuntimeStatus as callbacks, so UI and session code can drive the listeners later. It then
 * starts both servers unless the session check says not to, and waits until the host stops. Start
 * and stop are serialized through a single-slot semaphore together with a running flag. Start
 * launches both servers concurrently, giving each up to three attempts.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PriraRix.Client.Agent.Internal;
using PriraRix.Client.Agent.Telemetry;
using PriraRix.Client.Agent.Ui;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PriraRix.Common.Agent;
using PriraRix.SftpServer.Auth;
using PriraRix.SftpServer.Models;
using PriraRix.SftpServer.Sftp;
using PriraRix.WebDavServer;

namespace PriraRix.Client.Agent
{
    /// <summary>
    /// The two host fields double as liveness markers: a non-null field means that listener is up,
    /// and start keeps it instead of creating a second one.
    /// </summary>
    public sealed class AgentWorker : BackgroundService
    {
        private readonly AgentCredentials _creds;
        private readonly ILogger<AgentWorker> _logger;
        private readonly ILoggerFactory _loggerFactory;

        private WebDavServerHost? _webdav;
        private SftpServerHost? _sftp;

        // 서버 기동 상태 + 동시 start/stop 직렬화(이중 호출/경합 방지)
        private bool _serversRunning;
        /// <summary>
        /// Both StartServersAsync and StopServersAsync hold this gate for their whole body, so a
        /// pause callback and a settings restart cannot bind or release ports at the same time.
        /// </summary>
        private readonly SemaphoreSlim _serverGate = new SemaphoreSlim(1, 1);

        public AgentWorker(AgentCredentials creds, ILogger<AgentWorker> logger, ILoggerFactory loggerFactory)
        {
            _creds = creds;
            _logger = logger;
            _loggerFactory = loggerFactory;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // 다운로드 폴더 probe + 권한 현황 기록을 백그라운드로 수행(서버 기동을 막지 않게 fire-and-forget).
            _ = Task.Run(() => ProbePermissions(triggerPrompts: false), stoppingToken);

            // UI → 리스너 재기동 훅(설정 저장 후 새 폴더 즉시 반영)
            AgentRuntimeStatus.RestartServers = RestartServersAsync;
            // 세션 비활성/활성 전환 때 리스너 일시중지/재개(MacSessionMonitor)
            AgentRuntimeStatus.PauseServers = StopServersAsync;
            AgentRuntimeStatus.ResumeServers = StartServersAsync;
            // 장애진단 창의 권한 상태 검사 → 권한 현황 재확인
            AgentRuntimeStatus.RecheckPermissions = () => ProbePermissions(triggerPrompts: false);

            // 비활성 세션이면 리스너를 시작하지 않는다(다른 사용자가 사용 중→서버 보류).
            if (AgentRuntimeStatus.ShouldServe?.Invoke() ?? true)
                await StartServersAsync().ConfigureAwait(false);
            else
                _logger.LogInformation("비활성 세션 — 다른 사용자가 사용 중이라 서버를 보류합니다(활성화되면 시작).");

            _logger.LogInformation("Agent 시작 완료 — 저장 폴더 {root}", ScanLocation.CurrentTarget());

            // Keeps ExecuteAsync pending for the host's lifetime; the cancellation that shutdown
            // raises is swallowed so the service ends without an error.
            try { await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken).ConfigureAwait(false); } catch (OperationCanceledException) { /* 정상 종료 */ }
        }

        /// <summary>권한 프로브 + 현황 기록.
        /// 저장 폴더 쓰기 가능 여부를 확인하고, triggerPrompts 이면 UDP broadcast 송신으로 로컬 네트워크 프롬프트를 유발한다.
        /// 결과는 permission-status.json에 best-effort 기록한다.</summary>
        private AgentPermissionStatus ProbePermissions(bool triggerPrompts)
        {
            // Each probe builds a fresh status object; only the local-network field can inherit
            // anything from the previous file.
            var status = new AgentPermissionStatus { CheckedUtc = DateTimeOffset.UtcNow };

            // 저장 폴더 쓰기 probe — 실제 스캔 저장 경로와 동일
            try
            {
                Directory.CreateDirectory(ScanLocation.Target());
                // The probe file is written and deleted at the real save location; if the write
                // succeeds but the delete throws an IOException, the folder is reported as denied
                // and the file stays behind.
                var probe = Path.Combine(ScanLocation.Target(), ".permcheck");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                status.DownloadsFolder = "granted";
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                status.DownloadsFolder = "denied";
            }
            catch
            {
                status.DownloadsFolder = "unknown";
            }

            if (triggerPrompts)
            {
                try
                {
                    // A single IPv4 broadcast datagram is sent to port 9999; any socket error is
                    // ignored and does not affect the status.
                    using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
                    var payload = Encoding.ASCII.GetBytes("prirarix-agent-probe");
                    udp.Send(payload, payload.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 9999));
                }
                catch { /* 트리거 실패는 무시 */ }
            }

            // Once verified, the value is sticky: if the previous file says verified and the
            // signal is now false, verified is kept, while a missing or unreadable prior file
            // yields requested.
            if (LocalNetworkSignal.Verified)
            {
                status.LocalNetwork = "verified";
            }
            else
            {
                // 이전에 verified 로 기록됐으면 유지, 아니면 requested.
                var prior = AgentPermissionStatus.TryRead(AgentPaths.PermissionStatusFile);
                status.LocalNetwork = prior?.LocalNetwork == "verified" ? "verified" : "requested";
            }

            // 현황 파일 — best-effort
            try
            {
                // A failure to write the file is ignored; the caller still receives the in-memory
                // status.
                Directory.CreateDirectory(AgentPaths.ConfigDirectory);
                File.WriteAllText(AgentPaths.PermissionStatusFile, status.ToJson());
            }
            catch { /* 무시 */ }

            // Only the denied case is logged; unknown is recorded silently.
            if (status.DownloadsFolder == "denied")
                _logger.LogWarning("다운로드 폴더 접근 거부됨 — 사용자가 허용해야 스캔 저장이 가능합니다");

            return status;
        }

        private async Task StartWebDavAsync(AgentCredentials creds, CancellationToken ct)
        {
            // StorageRoot is read when the server is built, which is why a restart is what makes a
            // changed scan folder take effect.
            var opts = new WebDavServerOptions
            {
                Port = creds.WebDavSslPort,
                UserName = creds.Username,
                Password = creds.Password,
                BindAddress = "0.0.0.0",
                MountPath = "",
                LegacyMountPath = "/CylarelScan", // 구버전 마운트 경로도 호환
                StorageRoot = ScanLocation.CurrentTarget(),
                EnableAuthentication = true,
                Certificate = new CertificateOptions
                {
                    Path = AgentPaths.CertificateFile,
                    Password = creds.CertPassword,
                    SubjectName = "PriraRix.Agent"
                }
            };

            // The field is set before StartAsync so that the retry cleanup can stop a host that
            // failed partway through binding.
            _webdav = new WebDavServerHost(opts);
            await _webdav.StartAsync(ct).ConfigureAwait(false);
        }

        private void StartSftp(AgentCredentials creds)
        {
            var opts = new SftpServerOptions
            {
                ListenAddress = "0.0.0.0",
                Port = creds.SftpPort,
                RootDirectory = ScanLocation.SftpChrootRoot(),
                LegacyRootFolder = "CylarelScan",
                HostKeyDirectory = null,
                MaxConcurrentConnections = 16,
                Users =
                {
                    new SftpUserOptions { Username = creds.Username, Password = creds.Password,
                                          HomeDirectory = ".", ReadOnly = false, Disabled = false }
                }
            };

            // The user store and the server host are given the same options instance, so both see
            // the single configured user.
            var store = new ConfigUserStore(new RuntimeOptionsMonitor<SftpServerOptions>(opts), _loggerFactory.CreateLogger<ConfigUserStore>());
            // Assigned before Start for the same reason as the WebDAV field: the failure cleanup
            // stops whatever _sftp holds.
            _sftp = new SftpServerHost(Options.Create(opts), store, _loggerFactory.CreateLogger<SftpServerHost>());
            _sftp.Start();
        }

        /// <summary>서버 기동(WebDAV·SFTP). 설정 저장 시 재시작에서도 재사용. 이중 호출 방지.</summary>
        public async Task StartServersAsync()
        {
            // The wait has no token, so a start requested during a long stop simply queues behind
            // it.
            await _serverGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_serversRunning) return; // 이미 기동 중 — 포트 이중 바인딩 방지

                // 두 서버 동시 기동 — WebDAV와 SFTP는 서로 독립.
                // 둘 다 실패→전체 실패, 한쪽만 실패→로그(반쪽 기동).
                var webdavTask = _webdav is not null
                    ? Task.FromResult(true) // 이미 떠 있으면 유지
                    : StartWithRetryAsync("WebDAV", () => StartWebDavAsync(_creds, CancellationToken.None), async () =>
                        {
                            if (_webdav is not null)
                            {
                                try { await _webdav.StopAsync(CancellationToken.None).ConfigureAwait(false); }
                                catch { /* 정리 실패는 무시 */ }
                                _webdav = null;
                            }
                        });
                var sftpTask = _sftp is not null
                    ? Task.FromResult(true) // 이미 떠 있으면 유지
                    : StartWithRetryAsync("SFTP",
                        () => { StartSftp(_creds); return Task.CompletedTask; },
                        () => { try { _sftp?.Stop(); } catch { /* 정리 실패는 무시 */ } _sftp = null; return Task.CompletedTask; });

                // Neither task throws, because StartWithRetryAsync converts failures into false,
                // so WhenAll only waits and the two awaits after it just read the results.
                await Task.WhenAll(webdavTask, sftpTask).ConfigureAwait(false);
                var davOk = await webdavTask;
                var sftpOk = await sftpTask;

                // Ports are published even when a server failed, so the status shows the
                // configured port together with the running flag.
                AgentRuntimeStatus.WebDavRunning = davOk;
                AgentRuntimeStatus.WebDavPort = _creds.WebDavSslPort;
                AgentRuntimeStatus.SftpRunning = sftpOk;
                AgentRuntimeStatus.SftpPort = _creds.SftpPort;
                AgentRuntimeStatus.ScanRoot = ScanLocation.CurrentTarget(); // 팝오버의 스캔 저장 위치 표시
                // 둘 다 떠야 "기동 중" — 한쪽이라도 실패하면 다음 트리거(UI 설정 저장 등)가
                // 실패한 쪽만 다시 기동을 시도한다.
                _serversRunning = davOk && sftpOk;
                // Example: WebDAV up and SFTP down gives an information log with SFTP marked as
                // failed, and the running flag stays false so the next trigger retries SFTP.
                if (!davOk && !sftpOk)
                    _logger.LogError("서비스 시작 실패 — SFTP·WebDAV 모두 못 띄움(포트 점유/설정 확인)");
                else
                    _logger.LogInformation("서비스 시작 — SFTP :{sftp}({sok}), WebDAV SSL :{dav}({dok})",
                        _creds.SftpPort, sftpOk ? "OK" : "실패", _creds.WebDavSslPort, davOk ? "OK" : "실패");
            }
            finally
            {
                _serverGate.Release();
            }
        }

        /// <summary>기동 시도 — 최대 3회, 실패 사이 1초 대기. 실패 시 stopOnFail로 반쪽 리스너 정리.</summary>
        private async Task<bool> StartWithRetryAsync(string name, Func<Task> start, Func<Task> stopOnFail)
        {
            // Trace: attempt 1 fails, cleanup runs, wait 1s; attempt 2 fails, cleanup, wait 1s;
            // attempt 3 fails, cleanup, no wait; the last exception is logged and false is
            // returned. That adds at most two seconds of delay.
            Exception? last = null;
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try { await start().ConfigureAwait(false); return true; }
                catch (Exception ex)
                {
                    last = ex;
                    try { await stopOnFail().ConfigureAwait(false); } catch { /* 정리 실패는 무시 */ }
                    if (attempt < 3) await Task.Delay(1000).ConfigureAwait(false);
                }
            }
            _logger.LogError(last, "{Name} 시작 실패", name);
            return false;
        }

        /// <summary>리스너 중지 — WebDAV/SFTP 포트 해제(세션 일시중지·재시작 공용).</summary>
        public async Task StopServersAsync()
        {
            await _serverGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // With nothing running, the flag is cleared so that a later start is not skipped.
                if (_sftp is null && _webdav is null) { _serversRunning = false; return; }

                // The public flags drop before the listeners are released, so observers never see
                // running after the stop has begun.
                AgentRuntimeStatus.SftpRunning = false;
                AgentRuntimeStatus.WebDavRunning = false;

                try { _sftp?.Stop(); }
                catch (Exception ex) { _logger.LogWarning(ex, "SFTP 중지 실패"); }
                // The field is cleared even if Stop threw, so the next start builds a new host
                // instead of reusing a broken one.
                _sftp = null;

                if (_webdav is not null)
                {
                    try { await _webdav.StopAsync(CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception ex) { _logger.LogWarning(ex, "WebDAV 중지 실패"); }
                    // Same rule as SFTP: after a stop attempt the reference is dropped whatever
                    // the outcome.
                    _webdav = null;
                }
                _serversRunning = false;
                _logger.LogInformation("서비스 중지 — 포트 해제(SFTP :{sftp}, WebDAV SSL :{dav})",
                    _creds.SftpPort, _creds.WebDavSslPort);
            }
            finally
            {
                _serverGate.Release();
            }
        }

        /// <summary>설정 저장 후 리스너 재가동(폴더 변경 반영).</summary>
        public async Task RestartServersAsync()
        {
            // The stop and the start each take the gate separately, so another pause or resume
            // call can run between them.
            _logger.LogInformation("서비스 재시작 — 스캔 저장 위치 반영 ({root})", ScanLocation.CurrentTarget());
            await StopServersAsync().ConfigureAwait(false);
            await StartServersAsync().ConfigureAwait(false);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // Releasing the ports comes first, then the base stop cancels ExecuteAsync and waits
            // for it.
            await StopServersAsync().ConfigureAwait(false);
            await base.StopAsync(cancellationToken).ConfigureAwait(false);
        }

        public override void Dispose()
        {
            // Disposes the SFTP host if the field still holds one, then runs the base disposal.
            _sftp?.Dispose();
            base.Dispose();
        }
    }
}
