/*
 * Builds, in code, the list row for one discovered device, and wires each part to the row's data
 * context with bindings instead of reading the item directly. BuildDeviceRow lays out a
 * four-column grid: a selection indicator, a device image, the name with badges and address, and a
 * right-hand column where several status elements share one cell and are shown or hidden by
 * boolean bindings. Theme brushes are attached through BindResource so they follow resource
 * changes, and images come from CreateIcon. Row presses go to OnRowPressed, while the detail and
 * delete buttons forward the item to commands on ancestor data contexts.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Path = Avalonia.Controls.Shapes.Path;

namespace PriraRix.Client.DesktopApp.Views.Pages;

public partial class DiscoverPageView : UserControl
{
    /// <summary>
    /// Bindings without Source or RelativeSource resolve against the row's inherited DataContext,
    /// so that context must expose IsSelected, Model, Ip, the color flags and the status flags used
    /// below.
    /// </summary>
    private Control BuildDeviceRow(object? item, INameScope scope)
    {
        var row = new Border
        {
            Padding = new Thickness(8, 13, 8, 13),
            Height = 66,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        row.Classes.Add("sel-row");
        // The "on" class is added while IsSelected is true and removed when it becomes false, so
        // styles targeting "sel-row.on" can mark the selected row.
        row.BindClass("on", new Binding("IsSelected"), null);
        BindResource(row, Border.BorderBrushProperty, "BrushBorder");
        // Handling both Direct and Bubble lets presses on the text and image children reach
        // OnRowPressed; because handledEventsToo is left false, presses already marked handled by
        // a child are not delivered here.
        row.AddHandler(InputElement.PointerPressedEvent, OnRowPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The check and icon columns size to their fixed-width content, the info column takes the
        // remaining width, and the last column sizes to whichever status element is visible.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        row.Child = grid;

        // Selection check box
        var check = new Grid
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(check, 0);
        grid.Children.Add(check);

        // Both boxes sit in the same cell, and exactly one is visible at a time because they bind
        // to IsSelected and its negation.
        var uncheckedBox = new Border();
        uncheckedBox.Classes.Add("chk-box");
        uncheckedBox.Bind(Visual.IsVisibleProperty, new Binding("!IsSelected"));
        check.Children.Add(uncheckedBox);

        var checkedBox = new Border();
        checkedBox.Classes.Add("chk-box");
        checkedBox.Classes.Add("checked");
        checkedBox.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        check.Children.Add(checkedBox);

        var checkMark = new Path
        {
            Data = Geometry.Parse("M11.9 2.8L6.5 12.1L2.1 6.8L3.6 5.5L6.2 8.7L10.2 1.9L11.9 2.8Z")
        };
        // The mark is drawn over the checked box and follows the same IsSelected flag, so it only
        // appears on the filled box.
        checkMark.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        BindResource(checkMark, Shape.FillProperty, "BrushWhite");
        check.Children.Add(checkMark);

        // Device icon
        var icon = new Panel
        {
            Width = 40,
            Height = 40,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(icon, 1);
        grid.Children.Add(icon);

        // The three images overlap in the same 40x40 panel; if no flag is true, no image shows,
        // and if several are true, the later child is drawn on top.
        icon.Children.Add(CreateIcon("avares://priraRix/Assets/Images/Page3/MFP_Color.png", "IsColorYes"));
        icon.Children.Add(CreateIcon("avares://priraRix/Assets/Images/Page3/MFP_Black.png", "IsColorNo"));
        icon.Children.Add(CreateIcon("avares://priraRix/Assets/Images/Page3/MFP_Unknwon.png", "!HasColorInfo"));

        // Name, badges and address
        var info = new StackPanel
        {
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(info, 2);
        grid.Children.Add(info);

        var titleLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Height = 19
        };
        info.Children.Add(titleLine);

        var name = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Model"));
        BindResource(name, TextBlock.ForegroundProperty, "BrushGray10");
        titleLine.Children.Add(name);

        var colorBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(1),
            Padding = new Thickness(6, 1, 6, 1),
            Width = 30,
            Height = 16,
            Child = new TextBlock
            {
                Text = "컬러",
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                Foreground = Brushes.White
            }
        };
        // The color and mono badges follow IsColorYes and IsColorNo separately, so when both are
        // false, as with missing color info, neither badge appears.
        colorBadge.Bind(Visual.IsVisibleProperty, new Binding("IsColorYes"));
        BindResource(colorBadge, Border.BackgroundProperty, "BrushBrand2");
        titleLine.Children.Add(colorBadge);

        var monoText = new TextBlock
        {
            Text = "흑백",
            FontSize = 12,
            FontWeight = FontWeight.Medium
        };
        BindResource(monoText, TextBlock.ForegroundProperty, "BrushWhite");

        var monoBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(6, 1, 6, 1),
            Width = 30,
            Height = 16,
            Child = monoText
        };
        monoBadge.Bind(Visual.IsVisibleProperty, new Binding("IsColorNo"));
        BindResource(monoBadge, Border.BackgroundProperty, "BrushGray10");
        titleLine.Children.Add(monoBadge);

        // Already installed on this PC (IsInstalled from the installed-printer list)
        var installedText = new TextBlock { Text = "설치됨", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        installedText.Bind(Visual.IsVisibleProperty, new Binding("IsInstalled"));
        BindResource(installedText, TextBlock.ForegroundProperty, "BrushGray7");
        titleLine.Children.Add(installedText);

        var address = new TextBlock { FontSize = 14 };
        address.Bind(TextBlock.TextProperty, new Binding("Ip"));
        address.Classes.Add("mono");
        BindResource(address, TextBlock.ForegroundProperty, "BrushGray7");
        info.Children.Add(address);

        // Detail button
        var detailButton = new Button { Content = new TextBlock { Text = "상세 보기" } };
        Grid.SetColumn(detailButton, 3);
        detailButton.Classes.Add("device-pill");
        detailButton.Classes.Add("outline");
        detailButton.Bind(Visual.IsVisibleProperty, new Binding("ShowIdentifyButton"));
        // Source = this makes the path resolve from the page view's own DataContext rather than
        // from the device item, so the command lives on the page's model.
        detailButton.Bind(Button.CommandProperty, new Binding("DataContext.IdentifyDeviceCommand")
        {
            Source = this
        });
        // An empty binding path yields the row's DataContext itself, so the command receives the
        // whole device item.
        detailButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(detailButton);

        // Scan not supported
        var unsupportedText = new TextBlock
        {
            Text = "스캔 미지원",
            FontSize = 14,
            FontWeight = FontWeight.Light,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(unsupportedText, TextBlock.ForegroundProperty, "BrushWhite");

        var unsupported = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = unsupportedText
        };
        // The detail button, this pill and the offline panel all occupy column 3 and overlap;
        // which one shows depends only on their separate flags, so more than one true flag stacks
        // them.
        Grid.SetColumn(unsupported, 3);
        BindResource(unsupported, Border.BackgroundProperty, "BrushOfflineBg");
        unsupported.Bind(Visual.IsVisibleProperty, new Binding("IsNotScanSupported"));
        unsupported.Classes.Add("device-pill-chrome");
        grid.Children.Add(unsupported);

        // Offline state with delete button
        var offline = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        Grid.SetColumn(offline, 3);
        offline.Bind(Visual.IsVisibleProperty, new Binding("IsOffline"));
        grid.Children.Add(offline);

        var offlineText = new TextBlock
        {
            Text = "오프라인",
            FontSize = 14,
            FontWeight = FontWeight.Light,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(offlineText, TextBlock.ForegroundProperty, "BrushWhite");

        var offlinePill = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = offlineText
        };
        offlinePill.Classes.Add("device-pill-chrome");
        offline.Children.Add(offlinePill);

        var deleteButton = new Button { Content = new TextBlock { Text = "삭제" } };
        deleteButton.Classes.Add("device-pill");
        deleteButton.Classes.Add("outline");
        // The delete button sits inside the offline panel, so it appears only when both IsOffline
        // and IsManualEntry are true.
        deleteButton.Bind(Visual.IsVisibleProperty, new Binding("IsManualEntry"));
        // Unlike the detail button, this command is found on the DataContext of the nearest
        // ItemsControl ancestor, so it only resolves once the row is attached inside one.
        deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveDeviceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        offline.Children.Add(deleteButton);

        return row;
    }

    /// <summary>
    /// A new Bitmap is decoded from the embedded asset on every call, so each row loads three
    /// images; AssetLoader.Open throws if the URI does not name an existing asset.
    /// </summary>
    private static Image CreateIcon(string uri, string visibilityPath)
    {
        var image = new Image
        {
            Width = 40,
            Height = 40,
            Stretch = Stretch.Uniform,
            Source = new Bitmap(AssetLoader.Open(new Uri(uri)))
        };
        image.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return image;
    }

    private static void BindResource(StyledElement element, AvaloniaProperty property, string key)
    {
        // GetResourceObservable looks the key up from the element's position in the tree and
        // pushes a new value whenever that resource changes, so brushes follow theme switches
        // without rebuilding the row.
        element.Bind(property, element.GetResourceObservable(key));
    }
}
