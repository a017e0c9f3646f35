using Avalonia.Controls;

namespace PriraRix.Client.DesktopApp.Views;

public partial class LegalDocDialogView : UserControl
{
    public LegalDocDialogView()
    {
        InitializeComponent();
    }
}
