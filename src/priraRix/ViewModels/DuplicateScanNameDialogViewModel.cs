/*
 * Shows a scan name, device label and duplicate count in a modal, and exposes the user's yes/no
 * choice as an awaitable task. The Yes and No commands first complete that task and then ask the
 * owner to close the modal. Because TrySetResult is used, only the first answer takes effect.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PriraRix.Client.DesktopApp.ViewModels;

public partial class DuplicateScanNameDialogViewModel : ViewModelBase
{
    [ObservableProperty] private string _scanName;
    [ObservableProperty] private string _deviceLabel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMultipleDuplicates))]
    private int _duplicateCount;
    private readonly TaskCompletionSource<bool> _tcs;

    public DuplicateScanNameDialogViewModel(string scanName, string deviceLabel, int duplicateCount = 1)
    {
        ScanName = scanName;
        DeviceLabel = deviceLabel;
        DuplicateCount = duplicateCount;
        _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); // 결과를 받은 쪽이 연 모달을 CloseModal 이 닫지 않도록
    }

    public MainWindowViewModel Owner { get; set; }

    /// <summary>
    /// Clicking the scrim does not dismiss this dialog, so the choice has to come from the Yes or
    /// No commands.
    /// </summary>
    public override bool AllowScrimDismiss => false;
    /// <summary>
    /// With the default count of 1 this is false; a count of 2 or more makes it true.
    /// </summary>
    public bool HasMultipleDuplicates => DuplicateCount > 1;

    public Task<bool> Result => _tcs.Task;

    [RelayCommand]
    private void Yes()
    {
        _tcs.TrySetResult(true);
        Owner?.CloseModal();
    }

    [RelayCommand]
    private void No()
    {
        _tcs.TrySetResult(false);
        Owner?.CloseModal();
    }
}
