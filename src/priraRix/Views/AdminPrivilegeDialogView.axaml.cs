/*
 * Avalonia code-behind whose constructor just builds the control from its XAML markup.
 */
using Avalonia.Controls;

namespace PriraRix.Client.DesktopApp.Views;

public partial class AdminPrivilegeDialogView : UserControl
{
    public AdminPrivilegeDialogView()
    {
        this.InitializeComponent();
    }
}
