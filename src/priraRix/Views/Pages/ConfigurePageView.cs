using Avalonia.Controls;
using PriraRix.Client.DesktopApp.ViewModels.Pages;
using Avalonia.Interactivity;

namespace PriraRix.Client.DesktopApp.Views.Pages
{
    public partial class ConfigurePageView : UserControl
    {
        public ConfigurePageView()
        {
            BuildContent();
        }
    }
}
