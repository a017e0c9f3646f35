using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using Avalonia.Styling;
using PriraRix.Client.DesktopApp.ViewModels;

namespace PriraRix.Client.DesktopApp.Views;

public class IdentifyDeviceDialogView : UserControl
{
    public IdentifyDeviceDialogView()
    {
        InitializeComponent();
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.5.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
