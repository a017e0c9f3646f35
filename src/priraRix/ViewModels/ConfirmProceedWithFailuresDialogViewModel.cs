/*
 * Shows a modal with the failure count and lets the user either continue or stop. Callers await
 * Result, which is true for Proceed and false for Cancel. Each command settles the task first and
 * then closes the modal through Owner.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PriraRix.Client.DesktopApp.ViewModels;

public partial class ConfirmProceedWithFailuresDialogViewModel : ViewModelBase
{
    [ObservableProperty] private int _failureCount;

    private readonly TaskCompletionSource<bool> _tcs;

    public ConfirmProceedWithFailuresDialogViewModel(int failureCount)
    {
        FailureCount = failureCount;
        _tcs = new TaskCompletionSource<bool>();
    }

    public MainWindowViewModel? Owner { get; set; }

    public override bool AllowScrimDismiss => false;

    public Task<bool> Result => _tcs.Task;

    [RelayCommand]
    private void Proceed()
    {
        // Only the first answer counts, because TrySetResult ignores any later completion.
        _tcs.TrySetResult(true);
        Owner?.CloseModal();
    }

    [RelayCommand]
    private void Cancel()
    {
        _tcs.TrySetResult(false);
        Owner?.CloseModal();
    }
}
