/*
 * Password text box that, once shown, takes keyboard focus, confirms through the view model's
 * command on Enter, and drops typed text containing any non-ASCII character before the box
 * receives it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PriraRix.Client.DesktopApp.ViewModels;
using System.Linq;

namespace PriraRix.Client.DesktopApp.Views;

public partial class CylarelPasswordDialogView : UserControl
{
    public CylarelPasswordDialogView()
    {
        InitializeComponent();

        // Posting at Loaded priority defers focusing until the attached control has been laid out.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(
            () => PwBox?.Focus(), DispatcherPriority.Loaded);

        var pw = this.FindControl<TextBox>("PwBox");
        if (pw is not null)
        {
            pw.KeyDown += (_, e) =>
            {
                // Enter is consumed only when the view model's confirm command can run; otherwise
                // it passes through.
                if (e.Key == Key.Enter &&
                    DataContext is CylarelPasswordDialogViewModel vm &&
                    vm.ConfirmCommand.CanExecute(null))
                {
                    vm.ConfirmCommand.Execute(null);
                    e.Handled = true;
                }
            };

            // Tunnel routing runs this before the TextBox inserts text; one char above 127, like
            // 'é' (233), discards the whole input.
            pw.AddHandler(InputElement.TextInputEvent, (_, e) =>
            {
                if (!string.IsNullOrEmpty(e.Text) && e.Text.Any(ch => ch > 127))
                    e.Handled = true;
            }, RoutingStrategies.Tunnel, handledEventsToo: false);
        }
    }
}
