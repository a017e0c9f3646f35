/*
 * Backs a modal dialog that lists failed install items under a count-based summary, closes through
 * the owner window, and can run an optional retry callback supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using PriraRix.Client.DesktopApp.ViewModels.Pages;

namespace PriraRix.Client.DesktopApp.ViewModels;

public partial class FailureListDialogViewModel : ViewModelBase
{
    private readonly Func<Task> _retry;

    public MainWindowViewModel Owner { get; set; }
    public ObservableCollection<FailedInstallItem> Items { get; }
    public string Summary { get; }
    /// <summary>
    /// Retry is offered only when a callback was passed to the constructor; null means nothing to
    /// run.
    /// </summary>
    public bool CanRetry => _retry != null;

    public FailureListDialogViewModel(IReadOnlyList<FailedInstallItem> items, Func<Task> retry = null)
    {
        Items = new ObservableCollection<FailedInstallItem>(items);
        Summary = items.Count == 0
            ? "실패한 항목이 없습니다."
            : $"총 {items.Count}건의 설치를 실패했습니다. 아래 항목을 확인한 뒤 다시 시도해 주세요.";
        _retry = retry;
    }

    [RelayCommand]
    private void Close()
    {
        Owner?.CloseModal();
    }

    [RelayCommand]
    private async Task Retry()
    {
        if (_retry == null) return;
        // The dialog is closed before the retry is awaited, so the retry runs after this modal is
        // dismissed.
        Owner?.CloseModal();
        await _retry();
    }
}
