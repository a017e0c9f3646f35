using Avalonia.Controls;

namespace PriraRix.Client.DesktopApp.Views.Pages;

public partial class InstallPageView : UserControl
{
    public InstallPageView()
    {
        InitializeComponent();
    }
}
