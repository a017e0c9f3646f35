using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using Avalonia.Styling;
using PriraRix.Client.DesktopApp.ViewModels;

namespace PriraRix.Client.DesktopApp.Views;

public partial class IdentifyDeviceDialogView : UserControl
{
    public IdentifyDeviceDialogView()
    {
        InitializeComponent();
    }
}
