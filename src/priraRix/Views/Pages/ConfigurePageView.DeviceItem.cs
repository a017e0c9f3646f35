/*
 * Builds, in code, the visual tree for one device entry on the configure page: a header with a
 * printer-and-scanner icon, model, IP and colour badges, then a printer-name section and a scan
 * address-book section. BuildDeviceItem stacks the three parts, and each part is assembled from
 * small shared helpers that make field grids, labels, underlines, messages and canvas shapes.
 * Plain bindings resolve against the device item's data context, while RootBinding reaches the
 * enclosing ConfigurePageView's data context for page-wide visibility flags. Brushes come from
 * named resources through BindResource, apart from the badge text and the toner gradients.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PriraRix.Client.DesktopApp.ViewModels;
using PriraRix.Common.Devices;
using PriraRix.Common.Printing;

namespace PriraRix.Client.DesktopApp.Views.Pages;

public partial class ConfigurePageView : UserControl
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// The returned tree sets no data context of its own, so every plain binding inside uses
        /// whatever data context the hosting template gives it. The service provider is used only
        /// by the printer-name section, which passes it to the extra-name panel and item builders.
        /// </summary>
        public static Control BuildDeviceItem(IServiceProvider serviceProvider)
        {
            var root = new StackPanel { Spacing = 0 };
            // Makes this item a shared-size scope, so the "DefaultPillSlot" column of the
            // printer-name grid and of the scan grid get one common width. Without it, the two
            // text boxes could end at different right edges when the default-printer pill is
            // shown.
            Grid.SetIsSharedSizeScope(root, true);

            root.Children.Add(BuildDeviceHeader());
            root.Children.Add(BuildPrinterNameSection(serviceProvider));
            root.Children.Add(BuildScanSection());

            return root;
        }

        private static Control BuildDeviceHeader()
        {
            // Padding of 13 at the top and bottom inside the fixed 66 height leaves 40 for
            // content, which matches the 40-by-40 icon box.
            var header = new Border
            {
                Padding = new Thickness(4, 13, 4, 13),
                Height = 66
            };
            BindResource(header, Border.BackgroundProperty, "BrushGray2");

            var headerGrid = new Grid();
            // Column 0 sizes to the icon and column 1 takes all remaining width for the text.
            headerGrid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            };
            header.Child = headerGrid;

            // The viewbox scales the 32-by-32 icon canvas up to 40 by 40, a factor of 1.25, so the
            // icon's coordinates can stay in their own 32-unit space.
            var iconBox = new Viewbox
            {
                Width = 40,
                Height = 40,
                VerticalAlignment = VerticalAlignment.Center,
                Child = BuildDeviceIcon()
            };
            Grid.SetColumn(iconBox, 0);
            headerGrid.Children.Add(iconBox);

            var info = new StackPanel
            {
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(13, 0, 0, 0)
            };
            Grid.SetColumn(info, 1);
            headerGrid.Children.Add(info);

            var titleRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            info.Children.Add(titleRow);

            // Trimming with an ellipsis keeps a long model name from pushing the badges out of the
            // row.
            var title = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Model"));
            BindResource(title, TextBlock.ForegroundProperty, "BrushGray10");
            titleRow.Children.Add(title);

            // Both badges are always added. Each one's visibility follows its own boolean on the
            // item, so the item data decides which label appears.
            titleRow.Children.Add(BuildColorBadge("컬러", "IsColorYes", "BrushBrand2"));
            titleRow.Children.Add(BuildColorBadge("흑백", "IsColorNo", "BrushGray10"));

            var subtitle = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Light
            };
            subtitle.Bind(TextBlock.TextProperty, new Binding("Ip"));
            BindResource(subtitle, TextBlock.ForegroundProperty, "BrushGray8");
            info.Children.Add(subtitle);

            return header;
        }

        /// <summary>
        /// visibilityPath names a boolean property on the device item and backgroundKey names a
        /// brush resource. The fixed 30-unit width minus 6 padding on each side leaves 18 units for
        /// the text.
        /// </summary>
        private static Control BuildColorBadge(string text, string visibilityPath, string backgroundKey)
        {
            var badge = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 1, 6, 1),
                CornerRadius = new CornerRadius(1),
                Width = 30,
                Height = 16,
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 12,
                    FontWeight = FontWeight.Medium,
                    Foreground = new ImmutableSolidColorBrush(Colors.White)
                }
            };
            badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            BindResource(badge, Border.BackgroundProperty, backgroundKey);
            return badge;
        }

        /// <summary>
        /// Draws the icon on a 32-unit canvas from rectangles, lines and path geometry. Outlines
        /// use the "BrushBlack2" resource, so they follow resource changes like the rest of the
        /// item.
        /// </summary>
        private static Control BuildDeviceIcon()
        {
            var canvas = new Canvas { Width = 32, Height = 32 };

            var tray = AddRectangle(canvas, 6.7, 24.8, 17.7, 2.5);
            BindResource(tray, Shape.FillProperty, "BrushGray9");

            var lowerDrawer = AddRectangle(canvas, 8.4, 17.6, 16.1, 7.1);
            BindResource(lowerDrawer, Shape.StrokeProperty, "BrushBlack2");
            lowerDrawer.StrokeThickness = 1;

            var upperDrawer = AddRectangle(canvas, 8.4, 10.5, 16.1, 7.1);
            BindResource(upperDrawer, Shape.StrokeProperty, "BrushBlack2");
            upperDrawer.StrokeThickness = 1;

            // Each drawer gets two short strokes at the same height, at y 12.6 for the upper
            // drawer and y 20 for the lower one, with a gap between x 20.1 and x 20.8.
            AddLine(canvas, 20.8, 12.6, 22.8, 12.6);
            AddLine(canvas, 19.3, 12.6, 20.1, 12.6);
            AddLine(canvas, 20.8, 20, 22.8, 20);
            AddLine(canvas, 19.3, 20, 20.1, 20);

            var scannerBody = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M15.5 7.7H25V10.9H7.9V4.7H15.5V7.7Z"),
                StrokeThickness = 1
            };
            BindResource(scannerBody, Shape.StrokeProperty, "BrushBlack2");
            canvas.Children.Add(scannerBody);

            var scannerLid = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M24.5 6.6L21.3 7.7H18.3L23.2 6L23 5.4L16.4 7.7H15V7.2L23.7 4.1L24.5 6.6Z")
            };
            BindResource(scannerLid, Shape.FillProperty, "BrushBlack2");
            canvas.Children.Add(scannerLid);

            // Both toners are placed at the same spot, so the item's flags decide which one is
            // seen. If both flags were true, the second toner, added later, would be drawn over
            // the first.
            AddToner(canvas, "IsColorYes", 0xFF00DC84, 0xFF6F36FF);
            AddToner(canvas, "IsColorNo", 0xFFBCBCBC, 0xFF343434);

            return canvas;
        }

        /// <summary>
        /// Positions the shape through the attached Canvas.Left and Canvas.Top properties and adds
        /// it to the canvas. It returns the shape so callers can still bind its fill or stroke.
        /// </summary>
        private static Rectangle AddRectangle(Canvas canvas, double left, double top, double width, double height)
        {
            var rectangle = new Rectangle { Width = width, Height = height };
            Canvas.SetLeft(rectangle, left);
            Canvas.SetTop(rectangle, top);
            canvas.Children.Add(rectangle);
            return rectangle;
        }

        private static void AddLine(Canvas canvas, double startX, double startY, double endX, double endY)
        {
            var line = new Line
            {
                StartPoint = new Point(startX, startY),
                EndPoint = new Point(endX, endY),
                StrokeThickness = 0.9
            };
            BindResource(line, Shape.StrokeProperty, "BrushBlack2");
            canvas.Children.Add(line);
        }

        /// <summary>
        /// Each colour is a packed ARGB value in one uint, which is turned into a colour by
        /// Color.FromUInt32.
        /// </summary>
        private static void AddToner(Canvas canvas, string visibilityPath, uint topColor, uint bottomColor)
        {
            var toner = AddRectangle(canvas, 6.5, 14, 4.5, 12.8);
            toner.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            BindResource(toner, Shape.StrokeProperty, "BrushBlack2");
            toner.StrokeThickness = 1;
            // Relative points (0,0) and (0,1) run the gradient from the toner's top edge to its
            // bottom edge, whatever the toner's size.
            toner.Fill = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(topColor), 0),
                    new GradientStop(Color.FromUInt32(bottomColor), 1)
                }
            };
        }

        private static Control BuildPrinterNameSection(IServiceProvider serviceProvider)
        {
            // The left margin of 57 equals the header padding of 4 plus the icon width of 40 plus
            // the info margin of 13. This lines the section up with the model name above it.
            var section = new StackPanel
            {
                Margin = new Thickness(57, 25, 0, 0),
                Spacing = 12
            };
            // The flag lives on the page's view model, not on the device item, so it is read
            // through RootBinding.
            section.Bind(Visual.IsVisibleProperty, RootBinding("ShowPrinterSettings"));

            var nameBlock = new StackPanel { Spacing = 8 };
            section.Children.Add(nameBlock);

            var nameGrid = BuildFieldGrid();
            nameBlock.Children.Add(nameGrid);

            nameGrid.Children.Add(BuildRequiredLabel("프린터 이름"));

            // MaxLength stops input at the rules' limit inside the box itself. Messages from other
            // checks arrive through PrinterNameError.
            var nameBox = new TextBox { MaxLength = PrinterNameRules.MaxLength };
            Grid.SetRow(nameBox, 0);
            Grid.SetColumn(nameBox, 1);
            nameBox.Bind(TextBox.TextProperty, new Binding("PrinterName") { Mode = BindingMode.TwoWay });
            nameBox.Classes.Add("plainField");
            nameBox.Classes.Add("printerNameInput");
            // The "error" style class is applied exactly while PrinterNameError is a non-empty
            // string. A null or empty value removes it.
            nameBox.BindClass("error", new Binding("PrinterNameError") { Converter = StringConverters.IsNotNullOrEmpty }, null);
            nameGrid.Children.Add(nameBox);

            // The fixed group name puts this button in one group with the same button of every
            // other device item under the same visual root. Checking one device's pill therefore
            // unchecks the others, and the two-way binding writes the change back to each
            // IsDefaultPrinter.
            var defaultPrinter = new RadioButton
            {
                GroupName = "defaultPrinter",
                Content = "기본 프린터",
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(defaultPrinter, 0);
            Grid.SetColumn(defaultPrinter, 2);
            defaultPrinter.Classes.Add("pill");
            defaultPrinter.Bind(RadioButton.IsCheckedProperty, new Binding("IsDefaultPrinter") { Mode = BindingMode.TwoWay });
            // Whether the pill appears at all is a page-level setting. Its column is the shared
            // "DefaultPillSlot", so the scan grid reserves the same width.
            defaultPrinter.Bind(Visual.IsVisibleProperty, RootBinding("ShowDefaultPrinterOption"));
            nameGrid.Children.Add(defaultPrinter);

            // Placed in row 1, column 1, the underline sits only under the text box, not under the
            // label or the pill.
            nameGrid.Children.Add(BuildUnderline(4));

            // BuildMessage indents the text by 120, so the error starts under the text box column
            // rather than under the label.
            var nameError = BuildMessage(TextBlock.TextProperty, "BrushDangerDark");
            nameError.Bind(TextBlock.TextProperty, new Binding("PrinterNameError"));
            nameError.Bind(Visual.IsVisibleProperty, new Binding("PrinterNameError") { Converter = StringConverters.IsNotNullOrEmpty });
            nameError.TextWrapping = TextWrapping.Wrap;
            nameBlock.Children.Add(nameError);

            // The 120 margin matches the fixed label column of the field grid, so extra names and
            // the add button line up with the text box.
            var extraNames = new ItemsControl { Margin = new Thickness(120, 0, 0, 0) };
            extraNames.Bind(ItemsControl.ItemsSourceProperty, new Binding("ExtraPrinterNames"));
            extraNames.Bind(Visual.IsVisibleProperty, new Binding("HasExtraPrinterNames"));
            // The FuncTemplate builds a new panel each time the items control asks for one,
            // instead of sharing a single panel instance.
            extraNames.ItemsPanel = new FuncTemplate<Panel>(() => BuildExtraNamesPanel(serviceProvider));
            // The item argument is not used. The items control hands each ExtraQueueName to the
            // built control as its data context, so that control's bindings target that entry.
            extraNames.ItemTemplate = new FuncDataTemplate<ExtraQueueName>((item, scope) => BuildExtraNameItem(serviceProvider));
            section.Children.Add(extraNames);

            var addButton = new Button { Margin = new Thickness(120, 0, 0, 0) };
            addButton.Classes.Add("addPrinterName");
            // The command is resolved against the device item's data context, not the page's.
            addButton.Bind(Button.CommandProperty, new Binding("AddPrinterNameCommand"));

            var addContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12
            };
            addButton.Content = addContent;

            var addIcon = new Border();
            addIcon.Classes.Add("addPrinterName-icon");
            // With Stretch.None and a 20-by-20 size, the plus geometry keeps its drawn coordinates
            // and sits centred in the icon border.
            var plus = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M10.4514 4.08558L10.4507 9.5401L15.908 9.54079V10.4606L10.4507 10.4599L10.4514 15.9144H9.53161L9.53092 10.4599H4.07985V9.5401H9.53092L9.53161 4.08558H10.4514Z"),
                Stretch = Stretch.None,
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(plus, Shape.FillProperty, "BrushGray5");
            addIcon.Child = plus;
            addContent.Children.Add(addIcon);

            addContent.Children.Add(new TextBlock { Text = "프린터 이름 추가하기" });

            section.Children.Add(addButton);

            return section;
        }

        private static Control BuildScanSection()
        {
            // The same left margin of 57 as the printer-name section keeps both sections aligned
            // under the header text.
            var section = new StackPanel
            {
                Margin = new Thickness(57, 35, 0, 0),
                Spacing = 0
            };
            // Two conditions must hold for the fields to show. The outer section needs the page
            // flag ShowScanSettings, and the inner block needs the item's ScanSupported.
            section.Bind(Visual.IsVisibleProperty, RootBinding("ShowScanSettings"));

            var scanBlock = new StackPanel { Spacing = 8 };
            scanBlock.Bind(Visual.IsVisibleProperty, new Binding("ScanSupported"));
            section.Children.Add(scanBlock);

            var scanGrid = BuildFieldGrid();
            scanBlock.Children.Add(scanGrid);

            scanGrid.Children.Add(BuildRequiredLabel("스캔 주소록 이름"));

            var scanBox = new TextBox
            {
                PlaceholderText = "복합기에 표시될 주소록 이름을 입력해 주세요. (예:홍길동)",
                MaxLength = ScanEntryNameRules.MaxLength
            };
            Grid.SetRow(scanBox, 0);
            Grid.SetColumn(scanBox, 1);
            scanBox.Bind(TextBox.TextProperty, new Binding("ScanName") { Mode = BindingMode.TwoWay });
            // The box accepts input only while IsOnline is true. The offline notice below explains
            // the disabled state.
            scanBox.Bind(InputElement.IsEnabledProperty, new Binding("IsOnline"));
            scanBox.Classes.Add("plainField");
            // Unlike the printer-name box, the error class here comes straight from the boolean
            // ScanNameMissing, with no converter.
            scanBox.BindClass("error", new Binding("ScanNameMissing"), null);
            scanGrid.Children.Add(scanBox);

            scanGrid.Children.Add(BuildUnderline(3));

            // This hint has fixed text and is shown by ScanNameMissing, while scanError shows
            // whatever ScanNameError holds. Because they bind separate properties, both can be
            // visible at once.
            var missingHint = BuildMessage(TextBlock.TextProperty, "BrushDangerDark");
            missingHint.Text = "복합기에 표시될 주소록 이름을 입력해 주세요. (예:홍길동)";
            missingHint.TextWrapping = TextWrapping.Wrap;
            missingHint.Bind(Visual.IsVisibleProperty, new Binding("ScanNameMissing"));
            scanBlock.Children.Add(missingHint);

            var scanError = BuildMessage(TextBlock.TextProperty, "BrushDangerDark");
            scanError.Bind(TextBlock.TextProperty, new Binding("ScanNameError"));
            scanError.TextWrapping = TextWrapping.Wrap;
            scanError.Bind(Visual.IsVisibleProperty, new Binding("ScanNameError") { Converter = StringConverters.IsNotNullOrEmpty });
            scanBlock.Children.Add(scanError);

            var offlineNotice = BuildMessage(TextBlock.TextProperty, "BrushBlack2");
            offlineNotice.Text = "장치가 오프라인이라 스캔 주소록은 연결 후 설정합니다.";
            // Visibility follows IsOffline, a property separate from the IsOnline that disables
            // the text box.
            offlineNotice.Bind(Visual.IsVisibleProperty, new Binding("IsOffline"));
            scanBlock.Children.Add(offlineNotice);

            return section;
        }

        /// <summary>
        /// Row 0 holds the label, the input and an optional pill, and row 1 holds the underline.
        /// The columns are a fixed 120-pixel label column, a star column for the input, and an
        /// auto-sized column in the shared "DefaultPillSlot" group.
        /// </summary>
        private static Grid BuildFieldGrid()
        {
            var grid = new Grid();
            grid.RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120, GridUnitType.Pixel) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "DefaultPillSlot" });
            return grid;
        }

        /// <summary>
        /// The label is built from inlines so the trailing asterisk can take its own brush,
        /// separate from the label text's brush.
        /// </summary>
        private static TextBlock BuildRequiredLabel(string text)
        {
            var label = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(label, 0);
            Grid.SetColumn(label, 0);
            BindResource(label, TextBlock.ForegroundProperty, "BrushBlack2");

            label.Inlines!.Add(new Run { Text = text });
            label.Inlines.Add(" ");
            var asterisk = new Run { Text = " *" };
            BindResource(asterisk, TextElement.ForegroundProperty, "BrushDangerDark");
            label.Inlines.Add(asterisk);

            return label;
        }

        /// <summary>
        /// A border 0.5 units high serves as a thin line. The caller's top margin sets the gap
        /// between the text box and the line.
        /// </summary>
        private static Border BuildUnderline(double topMargin)
        {
            var underline = new Border
            {
                Height = 0.5,
                Margin = new Thickness(0, topMargin, 0, 0)
            };
            Grid.SetRow(underline, 1);
            Grid.SetColumn(underline, 1);
            BindResource(underline, Border.BackgroundProperty, "BrushGray4");
            return underline;
        }

        /// <summary>
        /// The 120 left margin places every message under the input column. Callers set or bind the
        /// text, and sometimes the wrapping, after this returns.
        /// </summary>
        private static TextBlock BuildMessage(AvaloniaProperty textProperty, string foregroundKey)
        {
            var message = new TextBlock
            {
                Margin = new Thickness(120, 0, 0, 0),
                FontSize = 12,
                FontWeight = FontWeight.Light
            };
            BindResource(message, TextBlock.ForegroundProperty, foregroundKey);
            return message;
        }

        /// <summary>
        /// The binding walks up to the nearest ConfigurePageView and reads the named property
        /// through that view's DataContext. For example, RootBinding("ShowScanSettings") becomes
        /// the path "DataContext.ShowScanSettings" on that view. This is needed because inside an
        /// item, plain bindings resolve against the device entry.
        /// </summary>
        private static Binding RootBinding(string propertyName)
        {
            return new Binding("DataContext." + propertyName) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ConfigurePageView) } };
        }

        private static void BindResource(StyledElement element, AvaloniaProperty property, string key)
        {
            // GetResourceObservable gives the current value for the key and a new value whenever
            // the resource changes. Brushes therefore update when resources or themes change,
            // instead of being read once at build time.
            element.Bind(property, element.GetResourceObservable(key));
        }
    }
}
