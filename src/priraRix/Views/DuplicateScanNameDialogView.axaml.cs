/*
 * Avalonia user control whose constructor builds its content from markup.
 */
using Avalonia.Controls;

namespace PriraRix.Client.DesktopApp.Views;

public partial class DuplicateScanNameDialogView : UserControl
{
    public DuplicateScanNameDialogView()
    {
        // Without this call the control's markup-defined content never appears.
        InitializeComponent();
    }
}
