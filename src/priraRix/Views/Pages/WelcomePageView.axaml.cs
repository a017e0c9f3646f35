/*
 * Avalonia user control whose content is defined by its paired markup file.
 */
using Avalonia.Controls;

namespace PriraRix.Client.DesktopApp.Views.Pages;

public partial class WelcomePageView : UserControl
{
    public WelcomePageView()
    {
        // Loads the markup-defined content, so it must run before the control is used.
        InitializeComponent();
    }
}
