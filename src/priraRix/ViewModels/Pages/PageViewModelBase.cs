/*
 * Base for numbered step pages: enter, leave and leave-confirmation hooks default to completing
 * immediately, with leaving always allowed unless overridden.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PriraRix.Client.DesktopApp.ViewModels.Pages;

public abstract partial class PageViewModelBase : ViewModelBase, IPageViewModel
{
    public abstract int StepNumber { get; }

    public MainWindowViewModel? Owner { get; set; }

    public virtual Task OnEnterAsync() => Task.CompletedTask;
    public virtual Task OnLeaveAsync() => Task.CompletedTask;

    [ObservableProperty] private bool _canGoNext = true;

    public virtual Task<bool> ConfirmLeaveAsync() => Task.FromResult(true);
}
