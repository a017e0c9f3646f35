using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PriraRix.Client.DesktopApp.Views;

public partial class IpInputDialogView : UserControl
{
    public IpInputDialogView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Logs the arranged size beside the minimum sizes once the control is loaded, so layout
        // problems show up in trace output.
        System.Diagnostics.Trace.WriteLine($"[IpInputDialogView] OnLoaded: width={Bounds.Width}, height={Bounds.Height}, MinWidth={MinWidth}, MinHeight={MinHeight}");
        // A zero width or height only adds a warning line; loading continues unchanged.
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
            System.Diagnostics.Trace.WriteLine("[IpInputDialogView] WARNING: DataTemplate may not be instantiated. Width/Height are 0!");
    }
}
