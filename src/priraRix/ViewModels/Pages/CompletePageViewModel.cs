using CommunityToolkit.Mvvm.Input;
using PriraRix.Common.Agent;

namespace PriraRix.Client.DesktopApp.ViewModels.Pages;

/// <summary>6단계: 설치 완료. 설치 유형·결과에 따른 문구, 스캔 저장 폴더와 폴더 열기. 처음으로/닫기는 마법사 명령.</summary>
public partial class CompletePageViewModel : PageViewModelBase
{
    public override int StepNumber => 6;

    private InstallType Type => Owner?.InstallType ?? InstallType.Both;
    private int FailureCount => Owner?.InstallFailureCount ?? 0;

    public string TitlePrefix => Type switch
    {
        InstallType.Driver => "프린터 드라이버 설치",
        InstallType.Scan => "스캔 설정",
        _ => "프린터·스캔 설치",
    };

    public string TitleSuffix => FailureCount > 0 ? " (일부 실패)" : "";

    public string Description => FailureCount > 0
        ? $"{FailureCount}건은 설치하지 못했어요. '처음으로 돌아가기'에서 다시 설치할 수 있어요."
        : Type switch
        {
            InstallType.Driver => "이제 이 PC에서 설치한 프린터로 인쇄할 수 있어요.",
            InstallType.Scan => "이제 복합기에서 스캔한 문서를 이 PC로 받을 수 있어요.",
            _ => "이제 이 PC에서 인쇄하고, 복합기에서 스캔한 문서를 받을 수 있어요.",
        };

    public bool HasSaveFolder => Type != InstallType.Driver;

    public string SaveFolderPath => ScanLocation.Target();

    public string OpenFolderHint => "폴더 아이콘을 누르면 저장 폴더가 열려요.";

    public override Task OnEnterAsync()
    {
        OnPropertyChanged(string.Empty); // 설치 유형·결과가 정해진 뒤 모든 문구를 다시 읽는다
        return base.OnEnterAsync();
    }

    [RelayCommand]
    private void OpenFolder() => ShellFolder.Open(SaveFolderPath);
}
