/*
 * Avalonia user control that builds its content once, during construction.
 */
using Avalonia.Controls;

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
