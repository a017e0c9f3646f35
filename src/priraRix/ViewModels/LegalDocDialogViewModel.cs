/*
 * Shows a legal document in a modal. OpenAsync sets the title, fetches markdown for the given
 * document type from LegalDocService and stores it in Content. The Close command asks Owner to
 * clear the modal.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriraRix.Client.DesktopApp.Services;

namespace PriraRix.Client.DesktopApp.ViewModels;

// 환영 페이지의 사용권 계약/개인정보처리방침 보기용 모달 VM.
// 문서 원문(마크다운)을 불러와 표시합니다.
public partial class LegalDocDialogViewModel : ViewModelBase
{
    private readonly LegalDocService _service;

    public LegalDocDialogViewModel(LegalDocService service)
    {
        _service = service;
    }

    // 모달을 여는 주체. Close는 이 메인 윈도우에 모달을 닫도록 지시합니다.
    public MainWindowViewModel? Owner { get; set; }

    [ObservableProperty] private string _title = "최종 사용자 사용권 계약";
    [ObservableProperty] private string _content = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// Does nothing when Owner was never set.
    /// </summary>
    [RelayCommand] private void Close() => Owner?.CloseModal();

    public async Task OpenAsync(string docType, string title)
    {
        Title = title;
        Content = string.Empty;
        ErrorMessage = null;
        IsLoading = true;
        try
        {
            Content = await _service.GetMarkdownAsync(docType);
        }
        catch (Exception ex)
        {
            // Any load failure is shown as text and leaves Content empty.
            ErrorMessage = $"문서를 불러오지 못했습니다. ({ex.Message})";
        }
        finally
        {
            // Runs on success and failure alike, so the loading flag is cleared either way.
            IsLoading = false;
        }
    }
}
