/*
 * Shows a modal that asks the user to allow elevated system rights before a printer driver
 * install, and lets callers await the answer through Result. The text matches the platform: a UAC
 * prompt on Windows, an OS password prompt elsewhere. Confirm is the only thing here that
 * completes the task, and it completes it with true.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;

namespace PriraRix.Client.DesktopApp.ViewModels;

public partial class AdminPrivilegeDialogViewModel : ViewModelBase
{
    private readonly TaskCompletionSource<bool> _tcs = new();

    public MainWindowViewModel? Owner { get; set; }

    /// <summary>
    /// A scrim click cannot close this dialog, so the user has to answer it through Confirm.
    /// </summary>
    public override bool AllowScrimDismiss => false;

    public Task<bool> Result => _tcs.Task;

    /// <summary>
    /// 사용자 계정 컨트롤(UAC) 안내를 표시할지 여부.
    /// * Windows  : true  — UAC 창(“예”) 으로 권한 위임
    /// * macOS·Linux: false — OS·비밀번호 안내로 바꾼다.
    /// </summary>
    private static bool IsWindows => System.OperatingSystem.IsWindows();

    public string Title => IsWindows ? "관리자 권한이 필요해요." : "시스템 접근 권한이 필요해요.";
    public string Description => IsWindows
        ? "프린터 드라이버를 설치하려면 시스템 관리자 권한이 필요합니다."
        : "프린터 드라이버를 설치하려면 시스템 접근 권한이 필요합니다.";
    public string PromptDescription => IsWindows
        ? "사용자 계정 컨트롤(UAC) 창이 나타납니다.“예”를 눌러 허용해 주세요."
        : "OS 의 비밀번호 입력창이 나타납니다. 로그인 비밀번호를 입력해 주세요.";
    public string NoteText => IsWindows
        ? "사용자 계정 컨트롤(UAC)은 Windows 가 직접 처리하며,“예”를 눌러야 드라이버 설치가 진행됩니다."
        : "비밀번호는 OS 가 직접 처리하며 priraRix 가 저장하거나 전송하지 않습니다.";

    [RelayCommand]
    private void Confirm()
    {
        // TrySetResult makes a repeated Confirm do nothing instead of throwing.
        _tcs.TrySetResult(true);
        Owner?.CloseModal();
    }
}
