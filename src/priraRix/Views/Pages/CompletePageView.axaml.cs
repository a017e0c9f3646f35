/*
 * Code-behind for an Avalonia user control whose constructor just loads its AXAML layout.
 */
using Avalonia.Controls;

namespace PriraRix.Client.DesktopApp.Views.Pages;

public partial class CompletePageView : UserControl
{
    public CompletePageView()
    {
        InitializeComponent();
    }
}
