/*
 * Avalonia user control code-behind whose constructor just loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace PriraRix.Client.DesktopApp.Views;

public partial class ConfirmProceedWithFailuresDialogView : UserControl
{
    public ConfirmProceedWithFailuresDialogView()
    {
        InitializeComponent();
    }
}
