/*
 * Welcome page for step one of the owner's paged flow. Start advances the flow; every other
 * command opens a modal dialog on the same owner, built with fixed, hard-coded arguments. Services
 * come from App.Services through GetRequiredService, which throws if the type is not registered.
 * Each dialog receives Owner before ShowModal is called.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PriraRix.Client.DesktopApp.Services;
using PriraRix.Common.Update;

namespace PriraRix.Client.DesktopApp.ViewModels.Pages
{
    public partial class WelcomePageViewModel : PageViewModelBase
    {
        /// <summary>
        /// Mirrors the constant below for binding; with the constant false, this is false and
        /// IsNormalWelcome is true.
        /// </summary>
        public static bool IsPopupTestLauncher => UsePopupTestLauncher;

        public const bool UsePopupTestLauncher = false;

        public static bool IsNormalWelcome => !UsePopupTestLauncher;

        public override int StepNumber => 1;

        [RelayCommand]
        private void Start()
        {
            // Navigation is delegated to the owner's NextCommand with a null parameter, so the
            // page holds no navigation logic itself.
            Owner.NextCommand.Execute(null);
        }

        [RelayCommand]
        private void OpenEula()
        {
            // Unlike the other dialogs, this one is resolved from the container rather than
            // constructed here.
            LegalDocDialogViewModel dlg = App.Services.GetRequiredService<LegalDocDialogViewModel>();
            dlg.Owner = Owner;
            Owner.ShowModal(dlg);
            // The task is discarded after the modal is shown, so the command returns without
            // waiting for OpenAsync or observing its failures.
            _ = dlg.OpenAsync("eula", "최종 사용자 사용권 계약");
        }

        [RelayCommand]
        private void OpenAdminPrivilege()
        {
            Owner.ShowModal(new AdminPrivilegeDialogViewModel { Owner = Owner });
        }

        [RelayCommand]
        private void OpenIpInput()
        {
            // The five-argument callback always returns true, so every input it is given is
            // accepted.
            var vm = new IpInputDialogViewModel(
                (_, _, _, _, _) => true,
                App.Services.GetRequiredService<GuideService>(),
                App.Services.GetRequiredService<ModelApiService>(),
                App.Services.GetRequiredService<PriraRix.Snmp.OidMapping.OidMapClient>(),
                App.Services.GetRequiredService<PriraRix.Common.Printing.IPrinterDiscovery>())
            {
                Owner = Owner,
            };
            Owner.ShowModal(vm);
        }

        [RelayCommand]
        private void OpenIdentifyDevice()
        {
            // Label, address, maker and model are fixed strings; only GuideService comes from the
            // container.
            var vm = new IdentifyDeviceDialogViewModel(
                "Cylarel D500",
                "172.31.1.35",
                "Cylarel",
                "D500",
                App.Services.GetRequiredService<GuideService>())
            {
                Owner = Owner,
            };
            Owner.ShowModal(vm);
        }

        [RelayCommand]
        private void OpenFailureList()
        {
            // Two entries, one failing in the driver phase and one in the queue phase.
            var items = new List<FailedInstallItem>
            {
                new("172.31.1.10", "Cylarel D410", InstallPageViewModel.PhaseDriver, "관리자 권한이 취소되었습니다."),
                new("172.31.1.20", "Cylarel N633", InstallPageViewModel.PhaseQueue, "큐 등록에 실패했습니다."),
            };
            // The callback returns an already completed task, so invoking it does nothing.
            Owner.ShowModal(new FailureListDialogViewModel(items, () => Task.CompletedTask) { Owner = Owner });
        }

        [RelayCommand]
        private void OpenConfirmProceed()
        {
            Owner.ShowModal(new ConfirmProceedWithFailuresDialogViewModel(2) { Owner = Owner });
        }

        [RelayCommand]
        private void OpenDuplicateScanName()
        {
            Owner.ShowModal(new DuplicateScanNameDialogViewModel("노트북-지우", "Cylarel D500 (172.31.1.35)", 1) { Owner = Owner });
        }

        [RelayCommand]
        private void OpenCylarelPassword()
        {
            Owner.ShowModal(new CylarelPasswordDialogViewModel
            {
                Owner = Owner,
                DeviceLabel = "Cylarel N633 · 10.18.1.28",
                IsRetry = true,
            });
        }

        [RelayCommand]
        private void OpenUpdateOptional()
        {
            // Optional update from 1.0.0 to 1.1.0 with no download object and an asset size of
            // 12,000,000.
            var update = new UpdateCheckResult(
                "1.0.0",
                "1.1.0",
                isMandatory: false,
                releasePageUrl: "https://example.invalid/update",
                download: null,
                assetSize: 12_000_000,
                releaseNotes: "- UI 리디자인\n- 설치 안정성 개선",
                assetName: "priraRix-1.1.0.pkg");
            // Owner goes in through the constructor here, not an initializer.
            Owner.ShowModal(new UpdateDialogViewModel(Owner, update));
        }

        [RelayCommand]
        private void OpenUpdateMandatory()
        {
            // Differs from the optional case only in target version, the mandatory flag, asset
            // size, notes and asset name.
            var update = new UpdateCheckResult(
                "1.0.0",
                "1.2.0",
                isMandatory: true,
                releasePageUrl: "https://example.invalid/update",
                download: null,
                assetSize: 15_000_000,
                releaseNotes: "필수 보안 업데이트입니다.",
                assetName: "priraRix-1.2.0.pkg");
            Owner.ShowModal(new UpdateDialogViewModel(Owner, update));
        }
    }
}
