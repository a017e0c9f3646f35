/*
 * Code-behind that turns a pointer press on a tagged control into a Choose call on the page's view
 * model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PriraRix.Client.DesktopApp.ViewModels;
using PriraRix.Client.DesktopApp.ViewModels.Pages;

namespace PriraRix.Client.DesktopApp.Views.Pages;

public partial class InstallTypePageView : UserControl
{
    public InstallTypePageView()
    {
        InitializeComponent();
    }

    private void OnTypePressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c) return;
        if (DataContext is not InstallTypePageViewModel vm) return;

        // A missing Tag, or any text besides the three exact names below, makes no choice; the
        // comparison is case-sensitive.
        var tag = c.Tag?.ToString();
        if (tag == "Both") vm.Choose(InstallType.Both);
        if (tag == "Driver") vm.Choose(InstallType.Driver);
        if (tag == "Scan") vm.Choose(InstallType.Scan);
    }
}
