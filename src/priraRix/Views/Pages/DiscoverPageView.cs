/*
 * Turns pointer presses on device rows and on a select-all control into toggle calls on the page's
 * view model. Nothing happens unless the page's DataContext is a DiscoverPageViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using PriraRix.Client.DesktopApp.ViewModels;
using PriraRix.Client.DesktopApp.ViewModels.Pages;

namespace PriraRix.Client.DesktopApp.Views.Pages;

public partial class DiscoverPageView : UserControl
{
    public DiscoverPageView()
    {
        InitializeComponent();
    }

    private void OnRowPressed(object? sender, PointerPressedEventArgs e)
    {
        // 버튼 클릭이 행 토글과 겹치지 않도록 — 버튼(혹은 그 안의
        // 클릭)이면 Button 자체 동작에 맡김.
        if (e.Source is Visual src &&
            (src is Button || src.FindAncestorOfType<Button>() is not null))
            return;
        // The row's own DataContext must be a DeviceRow, so presses on other controls do not
        // toggle anything.
        if (sender is Control { DataContext: DeviceRow row }
            && DataContext is DiscoverPageViewModel vm)
        {
            vm.Toggle(row);
        }
    }

    private void OnSelectAllPressed(object? sender, PointerPressedEventArgs e)
    {
        // This toggles every row at once.
        if (DataContext is DiscoverPageViewModel vm) vm.ToggleAll();
    }
}
