using Avalonia.Controls;

namespace PriraRix.Client.DesktopApp.Views.Controls;

/// <summary>
/// 왼쪽 사이드바. MainWindowViewModel.Steps 의 단계 표시 항목을 세로로 그린다.
/// </summary>
public partial class StepSidebar : UserControl
{
    public StepSidebar()
    {
        InitializeComponent();
    }
}
