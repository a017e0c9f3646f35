/*
 * Avalonia user control code-behind that only loads its XAML layout.
 */
using Avalonia.Controls;

namespace PriraRix.Client.DesktopApp.Views;

public partial class FailureListDialogView : UserControl
{
    public FailureListDialogView()
    {
        // Builds the XAML-defined children; they don't exist before this call.
        InitializeComponent();
    }
}
