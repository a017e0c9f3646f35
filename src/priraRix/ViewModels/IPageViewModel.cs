/*
 * Page contract: step number, next-step gate, and enter and leave hooks.
 */
using System.Threading.Tasks;

namespace PriraRix.Client.DesktopApp.ViewModels;

public interface IPageViewModel
{
    int StepNumber { get; }
    bool CanGoNext { get; }
    Task OnEnterAsync();
    Task OnLeaveAsync();
    /// <summary>
    /// Leaving is allowed by default unless a page overrides this.
    /// </summary>
    Task<bool> ConfirmLeaveAsync() => Task.FromResult(true);
}
