/*
 * Builds in code the container panel and the per-item row for an editable list of extra printer
 * names. Each row binds to its item's Name, NameError, RemoveCommand and IsDefaultPrinter, and
 * reads ShowDefaultPrinterOption from the enclosing ConfigurePageView's DataContext. A non-empty
 * NameError drives two things: the "error" class on the name box and a wrapped message shown below
 * the row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using PriraRix.Common.Printing;

namespace PriraRix.Client.DesktopApp.Views.Pages;

public partial class ConfigurePageView : UserControl
{
    private partial class ItemTemplates
    {
        public static Panel BuildExtraNamesPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority lets a local value set on the panel override this spacing.
            panel.SetValue(StackPanel.SpacingProperty, 12d, BindingPriority.Template);
            return panel;
        }

        public static Control BuildExtraNameItem(IServiceProvider serviceProvider)
        {
            var root = new StackPanel { Spacing = 8 };

            // Column 0 stretches to hold the name box, while columns 1 and 2 size to the remove
            // button and the radio. Row 1 holds the separator.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            root.Children.Add(grid);

            var nameBox = new TextBox
            {
                PlaceholderText = "추가 프린터 이름 (예: 흑백용)",
                MaxLength = PrinterNameRules.MaxLength
            };
            grid.Children.Add(nameBox);
            Grid.SetRow(nameBox, 0);
            Grid.SetColumn(nameBox, 0);
            nameBox.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
            nameBox.Classes.Add("plainField");
            nameBox.Classes.Add("printerNameInput");
            // The "error" class is applied only while NameError is non-empty; null or "" removes
            // it.
            nameBox.BindClass("error",
                new Binding("NameError") { Converter = StringConverters.IsNotNullOrEmpty },
                null);

            var removeButton = new Button
            {
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(removeButton);
            Grid.SetRow(removeButton, 0);
            Grid.SetColumn(removeButton, 1);
            removeButton.Classes.Add("removeIcon");
            ToolTip.SetTip(removeButton, "목록에서 제거");
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));

            var icon = new Canvas { Width = 14, Height = 14 };
            removeButton.Content = icon;

            var minus = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M12.0003 6.50005V7.49995L1.99995 7.49995L1.99995 6.50005H12.0003Z")
            };
            // The fill comes from a resource observable, so the brush follows changes to the
            // BrushGray7 resource.
            minus.Bind(Shape.FillProperty, minus.GetResourceObservable("BrushGray7"));
            icon.Children.Add(minus);

            // Every row uses the same GroupName, so checking one row's radio unchecks the others.
            // Through the TwoWay binding, each of those rows then writes its new state back to
            // IsDefaultPrinter.
            var defaultOption = new RadioButton
            {
                GroupName = "defaultPrinter",
                Content = "기본 프린터",
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(defaultOption);
            Grid.SetRow(defaultOption, 0);
            Grid.SetColumn(defaultOption, 2);
            defaultOption.Classes.Add("pill");
            defaultOption.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDefaultPrinter") { Mode = BindingMode.TwoWay });
            // The item's own DataContext is the list entry, so FindAncestor climbs to the page
            // view and reads the page-level flag. All rows show or hide the option together.
            defaultOption.Bind(Visual.IsVisibleProperty,
                new Binding("DataContext.ShowDefaultPrinterOption") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ConfigurePageView) } });

            var separator = new Border
            {
                Height = 0.5,
                Margin = new Thickness(0, 8, 0, 0)
            };
            grid.Children.Add(separator);
            Grid.SetRow(separator, 1);
            Grid.SetColumn(separator, 0);
            // The separator spans only the name and remove columns, so it does not run under the
            // radio.
            Grid.SetColumnSpan(separator, 2);
            separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("BrushGray4"));

            var errorText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Light,
                TextWrapping = TextWrapping.Wrap
            };
            // The message is added to root rather than the grid, so it appears below the whole row
            // and wraps when long.
            root.Children.Add(errorText);
            errorText.Bind(TextBlock.TextProperty, new Binding("NameError"));
            errorText.Bind(TextBlock.ForegroundProperty, errorText.GetResourceObservable("BrushDangerDark"));
            // The message is hidden while NameError is empty, so it takes no space.
            errorText.Bind(Visual.IsVisibleProperty,
                new Binding("NameError") { Converter = StringConverters.IsNotNullOrEmpty });

            return root;
        }
    }
}
