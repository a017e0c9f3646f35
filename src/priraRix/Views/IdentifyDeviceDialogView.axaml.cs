/*
 * Code-behind for an Avalonia user control; the constructor loads its markup.
 */
using Avalonia.Controls;

namespace PriraRix.Client.DesktopApp.Views;

public partial class IdentifyDeviceDialogView : UserControl
{
    public IdentifyDeviceDialogView()
    {
        InitializeComponent();
    }
}
