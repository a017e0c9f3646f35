using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PriraRix.Client.DesktopApp.ViewModels;

namespace PriraRix.Client.DesktopApp.Views;

/// <summary>
/// 설치 마법사의 메인 창. 실제 단계별 UI는 ViewModel.CurrentStep 이 결정한다.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // Tab/방향키에 의한 포커스 이동을 터널 단계에서 가로챈다
        AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Tab 키: 포커스 이동 차단
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            return;
        }

        // 방향키: TextBox 에 포커스가 없을 때 포커스 이동 차단
        switch (e.Key)
        {
            case Key.Up:
            case Key.Down:
            case Key.Left:
            case Key.Right:
                if (FocusManager?.GetFocusedElement() is TextBox)
                {
                    // TextBox에 포커스되어 있으면 텍스트 커서 이동/편집 허용
                    return;
                }

                // 커서 포커스 이동 차단
                e.Handled = true;
                break;
        }
    }

    private void OnScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        if (vm.ModalContent is { AllowScrimDismiss: false })
        {
            return;
        }

        vm.CloseModal();
    }

    private void OnZoomOverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // 배경 클릭으로 확대 이미지 팝업 닫기
        vm.CloseImageZoomCommand.Execute(null);
    }
}
