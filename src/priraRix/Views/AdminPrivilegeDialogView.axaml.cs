using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PriraRix.Client.DesktopApp.Views;

public partial class AdminPrivilegeDialogView : UserControl
{
    public AdminPrivilegeDialogView()
    {
        this.InitializeComponent();
    }
}
