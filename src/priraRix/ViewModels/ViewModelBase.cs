/*
 * Base for view models, adding a default-true scrim-dismiss flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PriraRix.Client.DesktopApp.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    /// <summary>
    /// Blocking dialogs, like the password and update prompts, override this to false.
    /// </summary>
    public virtual bool AllowScrimDismiss => true;
}
