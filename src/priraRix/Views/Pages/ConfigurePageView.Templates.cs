/*
 * Builds two shared templates in code: a bordered box that centers a templated control's content,
 * and a vertical stack panel for item lists. Both are static, created once, while their builder
 * methods run each time a control applies them. Values use template priority, so local values set
 * on a control still win.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace PriraRix.Client.DesktopApp.Views.Pages
{
    public partial class ConfigurePageView : UserControl
    {
        private static readonly IControlTemplate ContentBorderTemplate = new FuncControlTemplate(BuildContentBorder);

        private static readonly ITemplate<Panel> ItemsStackPanelTemplate = new FuncTemplate<Panel>(BuildItemsStackPanel);

        private static Control BuildContentBorder(TemplatedControl owner, INameScope scope)
        {
            var border = new Border();
            // Brushes come from resource observables by key, so they update if the resources
            // change later.
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("BrushWhite"), BindingPriority.Template);
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BrushGray5"), BindingPriority.Template);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1), BindingPriority.Template);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2, 2, 2, 2), BindingPriority.Template);
            // TemplateBinding takes Padding from the owning control, so its Padding spaces content
            // inside the border.
            border[!Decorator.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty);

            var presenter = new ContentPresenter();
            border.Child = presenter;
            presenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
            presenter.Bind(ContentPresenter.ForegroundProperty, presenter.GetResourceObservable("BrushGray7"), BindingPriority.Template);
            presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

            return border;
        }

        private static Panel BuildItemsStackPanel()
        {
            var panel = new StackPanel();
            // Adds 48 units between adjacent children only, none before the first or after the
            // last.
            panel.SetValue(StackPanel.SpacingProperty, 48d, BindingPriority.Template);
            return panel;
        }
    }
}
