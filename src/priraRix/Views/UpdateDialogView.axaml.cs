/*
 * Avalonia user control code-behind that loads its paired markup layout on construction.
 */
using Avalonia.Controls;

namespace PriraRix.Client.DesktopApp.Views;

public partial class UpdateDialogView : UserControl
{
    public UpdateDialogView()
    {
        // Loads the AXAML-defined content; without this call the control has no content.
        InitializeComponent();
    }
}
