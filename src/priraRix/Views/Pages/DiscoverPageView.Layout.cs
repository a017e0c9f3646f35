/*
 * Builds the discover page's whole visual tree in code and binds it to the view model by property
 * name. AddStyles runs first and registers every style rule; the rules match the class names set
 * on controls here and in the rows from BuildDeviceRow. A header shows ScanTitle and ScanSub. A
 * toolbar row holds select-all and either the scanning indicator or the result text with a rescan
 * button, switched by IsScanning. One grid cell stacks three panels: searching, the empty
 * manual-add button and the device list. Each is shown by its own view-model flag. A wizard footer
 * sits below and binds to Owner commands.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using LoadingIndicators.Avalonia;
using PriraRix.Client.DesktopApp.ViewModels;
using PriraRix.Client.DesktopApp.Views.Controls;
using Path = Avalonia.Controls.Shapes.Path;

namespace PriraRix.Client.DesktopApp.Views.Pages;

public partial class DiscoverPageView : UserControl
{
    /// <summary>
    /// Fixed brushes, not theme resources, for the empty-state icon, so these colours do not change
    /// when resources are swapped.
    /// </summary>
    private static readonly IBrush IconGray = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF9E9E9E));
    private static readonly IBrush IconShade = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFBDBDBD));

    /// <summary>
    /// Panels that share a grid cell or column rely on opposite bindings (IsScanning versus
    /// !IsScanning, IsAllSelected versus !IsAllSelected) so that only one of each pair is visible.
    /// The name scope registered at the end lets "Root" be found by name.
    /// </summary>
    private void InitializeComponent()
    {
        Name = "Root";
        AddStyles();

        var selectAll = new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Children =
            {
                new Grid
                {
                    Width = 14,
                    Height = 14,
                    Children =
                    {
                        new Border
                        {
                            Classes = { "chk-box" },
                            [!Visual.IsVisibleProperty] = new Binding("!IsAllSelected")
                        },
                        new Border
                        {
                            Classes = { "chk-box", "checked" },
                            [!Visual.IsVisibleProperty] = new Binding("IsAllSelected")
                        },
                        new Path
                        {
                            [!Visual.IsVisibleProperty] = new Binding("IsAllSelected"),
                            [!Shape.FillProperty] = new DynamicResourceExtension("BrushWhite"),
                            Data = Geometry.Parse("M11.9 2.8L6.5 12.1L2.1 6.8L3.6 5.5L6.2 8.7L10.2 1.9L11.9 2.8Z")
                        }
                    }
                },
                new TextBlock
                {
                    Text = "전체 선택",
                    FontSize = 14,
                    FontWeight = FontWeight.Light,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("BrushBlack2"),
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
        selectAll.PointerPressed += OnSelectAllPressed;

        var scanning = new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsScanning"),
            Children =
            {
                new TextBlock
                {
                    Text = "검색 중 ...",
                    FontSize = 14,
                    FontWeight = FontWeight.Light,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("BrushBlack2"),
                    VerticalAlignment = VerticalAlignment.Center
                },
                new Viewbox
                {
                    Width = 26,
                    Height = 26,
                    Child = new LoadingIndicator
                    {
                        Mode = LoadingIndicatorMode.Wave,
                        SpeedRatio = 1.3,
                        [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("BrushBlack2"),
                        [!TemplatedControl.BorderBrushProperty] = new DynamicResourceExtension("BrushGray4")
                    }
                }
            }
        };

        var idle = new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("!IsScanning"),
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("ScanResultText"),
                    FontSize = 14,
                    FontWeight = FontWeight.Light,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("BrushBlack2"),
                    VerticalAlignment = VerticalAlignment.Center
                },
                new Button
                {
                    Classes = { "rescan-icon" },
                    [!Button.CommandProperty] = new Binding("RescanCommand"),
                    Content = new Canvas
                    {
                        Width = 20,
                        Height = 20,
                        RenderTransform = new TranslateTransform { Y = -1.5 },
                        Children =
                        {
                            new Path
                            {
                                Data = Geometry.Parse("M5.2 5.2C7.1 3.3 10.1 3.3 12 5.2C13.9 7.1 13.9 10.1 12 12C10.1 13.9 7.1 13.9 5.2 12C3.3 10.1 3.3 7.1 5.2 5.2ZM11 6.2C9.7 4.9 7.5 4.9 6.2 6.2C4.9 7.5 4.9 9.7 6.2 11C7.5 12.3 9.7 12.3 11 11C12.3 9.7 12.3 7.5 11 6.2Z")
                            },
                            new Rectangle
                            {
                                [Canvas.LeftProperty] = 12d,
                                [Canvas.TopProperty] = 13.2,
                                Width = 1.7,
                                Height = 4,
                                RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative),
                                RenderTransform = new RotateTransform { Angle = -45 }
                            }
                        }
                    }
                }
            }
        };

        var searching = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsScanning"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 32,
            Children =
            {
                new DotsLoadingIndicator
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0)
                },
                new StackPanel
                {
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "출력 장비를 검색하고 있어요.",
                            FontSize = 16,
                            FontWeight = FontWeight.Medium,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("BrushBlack2")
                        },
                        new TextBlock
                        {
                            Text = "응답하는 기기가 자동으로 추가됩니다",
                            FontSize = 14,
                            FontWeight = FontWeight.Light,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("BrushGray7")
                        }
                    }
                }
            }
        };

        var emptyManual = new Button
        {
            Classes = { "empty-manual" },
            [!Button.CommandProperty] = new Binding("AddManualIpCommand"),
            [!Visual.IsVisibleProperty] = new Binding("ShowEmptyState"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new StackPanel
            {
                Spacing = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new Viewbox
                    {
                        Width = 40,
                        Height = 40,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new Canvas
                        {
                            Width = 40,
                            Height = 40,
                            Children =
                            {
                                new Path
                                {
                                    Classes = { "icon-stroke-main" },
                                    StrokeThickness = 1.2,
                                    Data = Geometry.Parse("M13.4 8.6H25.3V12.5H4V4.8H13.4V8.6Z")
                                },
                                new Path
                                {
                                    Classes = { "icon-fill-main" },
                                    Data = Geometry.Parse("M24.7 7.1L20.7 8.6H16.9L23.2 6.4L22.9 5.6L14.6 8.6H12.8V7.8L23.7 4L24.7 7.1Z")
                                },
                                new Path
                                {
                                    Classes = { "icon-fill-shade" },
                                    Data = Geometry.Parse("M16 29.9C16.6 31 17.2 32.1 18.1 33H4V29.9H16Z")
                                },
                                new Path
                                {
                                    Classes = { "icon-fill-main" },
                                    Data = Geometry.Parse("M25.3 13.1C24.9 13.2 24.5 13.3 24.1 13.4V12.6H5.2V20.3H16C15.8 20.7 15.6 21.1 15.5 21.5H4V11.3H25.3V13.1Z")
                                },
                                new Path
                                {
                                    Classes = { "icon-stroke-circle" },
                                    StrokeThickness = 1.5,
                                    Data = Geometry.Parse("M26.6 16.3C31.5 16.3 35.5 20.3 35.5 25.2C35.5 30.2 31.5 34.1 26.6 34.1C21.7 34.1 17.8 30.2 17.8 25.2C17.8 20.3 21.7 16.3 26.6 16.3Z")
                                },
                                new Rectangle
                                {
                                    Classes = { "icon-fill-main" },
                                    Width = 1.6,
                                    Height = 3,
                                    RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative),
                                    RenderTransform = new MatrixTransform(new Matrix(0.703801, -0.710397, 0.703801, 0.710397, 33.7129, 33.9919))
                                },
                                new Path
                                {
                                    Classes = { "icon-fill-main" },
                                    Data = Geometry.Parse("M23.2 22H24.8V28.6H23.2V22Z")
                                },
                                new Path
                                {
                                    Classes = { "icon-fill-main" },
                                    Data = Geometry.Parse("M27.3 28.6H25.8V22H28.4C29 22 29.4 22.1 29.8 22.3C30.2 22.4 30.5 22.7 30.7 23C30.9 23.4 31 23.8 31 24.2C31 24.6 30.9 25 30.7 25.3C30.5 25.7 30.2 25.9 29.8 26.1C29.4 26.2 29 26.3 28.4 26.3H27.3V28.6ZM27.3 25.1H28.4C28.8 25.1 29 25 29.2 24.9C29.3 24.7 29.4 24.5 29.4 24.2C29.4 23.9 29.3 23.7 29.2 23.5C29 23.3 28.8 23.2 28.4 23.2H27.3V25.1Z")
                                },
                                new Path
                                {
                                    Classes = { "icon-fill-main" },
                                    Data = Geometry.Parse("M16 20.3C15.8 20.7 15.6 21.1 15.5 21.5H5.2V29.2H15.8C15.9 29.7 16.1 30.1 16.3 30.5H4V20.3H16Z")
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                Classes = { "empty-title" },
                                Text = "IP 주소로 직접 추가하기",
                                FontSize = 16,
                                FontWeight = FontWeight.Medium,
                                HorizontalAlignment = HorizontalAlignment.Center
                            },
                            new TextBlock
                            {
                                Text = "찾지 못한 출력 장비가 있으면 IP로 직접 추가해주세요.",
                                FontSize = 14,
                                FontWeight = FontWeight.Light,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("BrushGray7")
                            }
                        }
                    }
                }
            }
        };

        var deviceList = new ScrollViewer
        {
            [!Visual.IsVisibleProperty] = new Binding("HasDiscoveredDevices"),
            Content = new StackPanel
            {
                Children =
                {
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Owner.DiscoveredDevices"),
                        ItemTemplate = new FuncDataTemplate<DeviceRow>((item, scope) => BuildDeviceRow(item, scope))
                    },
                    new Button
                    {
                        Classes = { "manual-row" },
                        [!Button.CommandProperty] = new Binding("AddManualIpCommand"),
                        [!Visual.IsVisibleProperty] = new Binding("ShowManualRow"),
                        Content = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                            Children =
                            {
                                new Border
                                {
                                    [Grid.ColumnProperty] = 0,
                                    Classes = { "add-icon" },
                                    Width = 32,
                                    Height = 32,
                                    CornerRadius = new CornerRadius(0),
                                    [!Border.BorderBrushProperty] = new DynamicResourceExtension("BrushGray5"),
                                    BorderThickness = new Thickness(1),
                                    Margin = new Thickness(0, 0, 16, 0),
                                    Child = new Path
                                    {
                                        Classes = { "add-icon-glyph" },
                                        Data = Geometry.Parse("M7.3 0V6.2H13.5L13.5 7.3H7.3L7.3 13.5H6.2L6.2 7.3H0L0 6.2H6.2V0H7.3Z"),
                                        Width = 14,
                                        Height = 14,
                                        Stretch = Stretch.Uniform,
                                        HorizontalAlignment = HorizontalAlignment.Center,
                                        VerticalAlignment = VerticalAlignment.Center
                                    }
                                },
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 1,
                                    FontSize = 14,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("BrushGray7"),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Inlines =
                                    {
                                        new Run { Text = "찾지 못한 출력 장비가 있나요? " },
                                        " ",
                                        new Run
                                        {
                                            Classes = { "manual-add-link" },
                                            Text = "IP 주소로 직접 추가",
                                            [!TextElement.ForegroundProperty] = new DynamicResourceExtension("BrushBrand2"),
                                            FontWeight = FontWeight.SemiBold
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                new Grid
                {
                    [Grid.RowProperty] = 0,
                    RowDefinitions = new RowDefinitions("Auto,Auto,26,Auto,*"),
                    Margin = new Thickness(32, 88, 40, 0),
                    Children =
                    {
                        new TextBlock
                        {
                            [Grid.RowProperty] = 0,
                            [!TextBlock.TextProperty] = new Binding("ScanTitle"),
                            FontSize = 34,
                            FontWeight = FontWeight.Medium,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("BrushBlack2")
                        },
                        new TextBlock
                        {
                            [Grid.RowProperty] = 1,
                            [!TextBlock.TextProperty] = new Binding("ScanSub"),
                            FontSize = 16,
                            FontWeight = FontWeight.Light,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("BrushGray9"),
                            Margin = new Thickness(0, 8, 0, 32)
                        },
                        new Grid
                        {
                            [Grid.RowProperty] = 2,
                            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                            Margin = new Thickness(8, 0, 0, 0),
                            Children = { selectAll, scanning, idle }
                        },
                        new Border
                        {
                            [Grid.RowProperty] = 3,
                            Height = 0.5,
                            [!Border.BackgroundProperty] = new DynamicResourceExtension("BrushGray4"),
                            Margin = new Thickness(0, 4.5, 0, 8)
                        },
                        new Border
                        {
                            [Grid.RowProperty] = 4,
                            [!Border.BackgroundProperty] = new DynamicResourceExtension("BrushWhite"),
                            Child = new Grid
                            {
                                Children = { searching, emptyManual, deviceList }
                            }
                        }
                    }
                },
                new WizardFooter
                {
                    [Grid.RowProperty] = 1,
                    ShowPrev = true,
                    ShowReset = true,
                    NextLabel = "다음",
                    [!WizardFooter.PrevCommandProperty] = new Binding("Owner.PrevCommand"),
                    [!WizardFooter.ResetCommandProperty] = new Binding("Owner.ResetCommand"),
                    [!WizardFooter.NextCommandProperty] = new Binding("Owner.NextCommand"),
                    [!WizardFooter.NextEnabledProperty] = new Binding("Owner.CanGoNext")
                }
            }
        };

        var nameScope = new NameScope();
        nameScope.Register("Root", this);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Rules are added in order, and for equal selectors a later rule overrides an earlier one, so
    /// every hover or selected rule is placed after the base rule it changes.
    /// </summary>
    private void AddStyles()
    {
        // Strips the button chrome from the manual-add row and lets its content stretch across the
        // list width; a NaN height lets the row size to its content.
        Styles.Add(Rule(x => x.OfType<Button>().Class("manual-row"),
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Set(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(TemplatedControl.PaddingProperty, new Thickness(8, 16)),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            Set(Layoutable.MinHeightProperty, 0d),
            Set(Layoutable.HeightProperty, double.NaN)));

        // Paints the hover tint on the ContentPresenter inside the button template, because the
        // button's own Background stays transparent from the base rule.
        Styles.Add(Rule(x => ManualRowHover(x).Template().OfType<ContentPresenter>(),
            SetResource(ContentPresenter.BackgroundProperty, "BrushGray2")));

        // Base glyph fill, which the hover rule further down replaces while the row is under the
        // pointer.
        Styles.Add(Rule(x => x.OfType<Path>().Class("add-icon-glyph"),
            SetResource(Shape.FillProperty, "BrushGray6")));

        Styles.Add(Rule(x => ManualRowHover(x).Descendant().OfType<Border>().Class("add-icon"),
            SetResource(Border.BorderBrushProperty, "BrushBlack2")));

        // Bolds only the link run when the row is hovered; the leading question text keeps its
        // weight.
        Styles.Add(Rule(x => ManualRowHover(x).Descendant().OfType<Run>().Class("manual-add-link"),
            Set(TextElement.FontWeightProperty, FontWeight.Bold)));

        Styles.Add(Rule(x => ManualRowHover(x).Descendant().OfType<Path>().Class("add-icon-glyph"),
            SetResource(Shape.FillProperty, "BrushBlack2")));

        // Gives the empty-state button no chrome or minimum size, so it takes only the size of its
        // icon and text and stays centred.
        Styles.Add(Rule(x => x.OfType<Button>().Class("empty-manual"),
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(TemplatedControl.PaddingProperty, new Thickness(0)),
            Set(Layoutable.MinHeightProperty, 0d),
            Set(Layoutable.MinWidthProperty, 0d),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));

        // Keeps the template presenter transparent both at rest and under the pointer, so on hover
        // only the icon and title react.
        Styles.Add(Rule(x => x.OfType<Button>().Class("empty-manual").Template().OfType<ContentPresenter>(),
            Set(ContentPresenter.BackgroundProperty, Brushes.Transparent)));

        Styles.Add(Rule(x => EmptyManualHover(x).Template().OfType<ContentPresenter>(),
            Set(ContentPresenter.BackgroundProperty, Brushes.Transparent)));

        // Paths and rectangles with the same class are listed separately because each selector
        // matches one control type.
        Styles.Add(Rule(_ => Selectors.Or(
                EmptyManual().Descendant().OfType<Path>().Class("icon-fill-main"),
                EmptyManual().Descendant().OfType<Rectangle>().Class("icon-fill-main")),
            Set(Shape.FillProperty, IconGray)));

        Styles.Add(Rule(_ => EmptyManual().Descendant().OfType<Path>().Class("icon-fill-shade"),
            Set(Shape.FillProperty, IconShade)));

        Styles.Add(Rule(_ => Selectors.Or(
                EmptyManual().Descendant().OfType<Path>().Class("icon-stroke-main"),
                EmptyManual().Descendant().OfType<Path>().Class("icon-stroke-circle")),
            Set(Shape.StrokeProperty, IconGray)));

        // The title uses the brand colour at rest; the hover rule only bolds it and keeps this
        // colour.
        Styles.Add(Rule(_ => EmptyManual().Descendant().OfType<TextBlock>().Class("empty-title"),
            SetResource(TextBlock.ForegroundProperty, "BrushBrand2")));

        // Comes after the fixed-gray rules, so on hover it replaces both fill shades with the same
        // theme resource.
        Styles.Add(Rule(_ => Selectors.Or(
                EmptyManualHover(null).Descendant().OfType<Path>().Class("icon-fill-main"),
                EmptyManualHover(null).Descendant().OfType<Rectangle>().Class("icon-fill-main"),
                EmptyManualHover(null).Descendant().OfType<Path>().Class("icon-fill-shade")),
            SetResource(Shape.FillProperty, "BrushBlack2")));

        Styles.Add(Rule(_ => Selectors.Or(
                EmptyManualHover(null).Descendant().OfType<Path>().Class("icon-stroke-main"),
                EmptyManualHover(null).Descendant().OfType<Path>().Class("icon-stroke-circle")),
            SetResource(Shape.StrokeProperty, "BrushBlack2")));

        Styles.Add(Rule(x => EmptyManualHover(x).Descendant().OfType<TextBlock>().Class("empty-title"),
            Set(TextBlock.FontWeightProperty, FontWeight.Bold)));

        // Base look for device rows, which carry the "sel-row" class; the rows come from
        // BuildDeviceRow.
        Styles.Add(Rule(x => x.OfType<Border>().Class("sel-row"),
            Set(Border.BackgroundProperty, Brushes.Transparent),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

        Styles.Add(Rule(x => x.OfType<Border>().Class("sel-row").Class(":pointerover"),
            SetResource(Border.BackgroundProperty, "BrushGray2")));

        Styles.Add(Rule(x => x.OfType<Border>().Class("sel-row").Class(":pressed"),
            SetResource(Border.BackgroundProperty, "BrushGray2")));

        // A row with the "on" class keeps the hover background while the pointer is elsewhere.
        Styles.Add(Rule(x => x.OfType<Border>().Class("sel-row").Class("on"),
            SetResource(Border.BackgroundProperty, "BrushGray2")));

        // The large corner radius makes the 26-by-26 button round.
        Styles.Add(Rule(x => x.OfType<Button>().Class("rescan-icon"),
            Set(Layoutable.WidthProperty, 26d),
            Set(Layoutable.HeightProperty, 26d),
            Set(Layoutable.MinHeightProperty, 0d),
            Set(TemplatedControl.PaddingProperty, new Thickness(0)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

        // Covers both the lens path and the rotated handle rectangle drawn inside the rescan
        // button.
        Styles.Add(Rule(_ => Selectors.Or(
                Selectors.OfType<Button>(null).Class("rescan-icon").Descendant().OfType<Path>(),
                Selectors.OfType<Button>(null).Class("rescan-icon").Descendant().OfType<Rectangle>()),
            SetResource(Shape.FillProperty, "BrushGray10")));

        // The circular hover background goes on the template presenter, which takes the button's
        // corner radius.
        Styles.Add(Rule(x => x.OfType<Button>().Class("rescan-icon").Class(":pointerover").Template().OfType<ContentPresenter>(),
            SetResource(ContentPresenter.BackgroundProperty, "BrushPanel")));

        Styles.Add(Rule(_ => Selectors.Or(
                Selectors.OfType<Button>(null).Class("rescan-icon").Class(":pointerover").Descendant().OfType<Path>(),
                Selectors.OfType<Button>(null).Class("rescan-icon").Class(":pointerover").Descendant().OfType<Rectangle>()),
            SetResource(Shape.FillProperty, "BrushBlack2")));

        // Square outline for the select-all box; the "checked" rule below fills it and is shown
        // only while IsAllSelected is true.
        Styles.Add(Rule(x => x.OfType<Border>().Class("chk-box"),
            Set(Layoutable.WidthProperty, 14d),
            Set(Layoutable.HeightProperty, 14d),
            Set(Border.CornerRadiusProperty, new CornerRadius(0)),
            Set(Border.BackgroundProperty, Brushes.Transparent),
            SetResource(Border.BorderBrushProperty, "BrushGray7"),
            Set(Border.BorderThicknessProperty, new Thickness(1))));

        Styles.Add(Rule(x => x.OfType<Border>().Class("chk-box").Class("checked"),
            SetResource(Border.BackgroundProperty, "BrushGray9")));

        // Fixed-height pill buttons with content aligned to the top; the 18-unit height and
        // 14-point text come from the rules here.
        Styles.Add(Rule(x => x.OfType<Button>().Class("device-pill"),
            Set(Layoutable.HeightProperty, 18d),
            Set(Layoutable.MinHeightProperty, 0d),
            Set(TemplatedControl.PaddingProperty, new Thickness(10, 0)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(2)),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Top),
            Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))));

        Styles.Add(Rule(x => x.OfType<Button>().Class("device-pill").Descendant().OfType<TextBlock>(),
            Set(TextBlock.FontSizeProperty, 14d),
            Set(TextBlock.FontWeightProperty, FontWeight.Light)));

        Styles.Add(Rule(x => x.OfType<Button>().Class("device-pill").Class("outline"),
            SetResource(TemplatedControl.BackgroundProperty, "BrushWhite"),
            SetResource(TemplatedControl.BorderBrushProperty, "BrushGray5"),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(1))));

        Styles.Add(Rule(x => x.OfType<Button>().Class("device-pill").Class("outline").Descendant().OfType<TextBlock>(),
            SetResource(TextBlock.ForegroundProperty, "BrushGray8")));

        // On hover the outline pill fills with BrushGray10, its border matches, and the text turns
        // BrushWhite, per the two rules that follow.
        Styles.Add(Rule(x => x.OfType<Button>().Class("device-pill").Class("outline").Class(":pointerover").Template().OfType<ContentPresenter>(),
            SetResource(ContentPresenter.BackgroundProperty, "BrushGray10")));

        Styles.Add(Rule(x => x.OfType<Button>().Class("device-pill").Class("outline").Class(":pointerover"),
            SetResource(TemplatedControl.BorderBrushProperty, "BrushGray10")));

        Styles.Add(Rule(x => x.OfType<Button>().Class("device-pill").Class("outline").Class(":pointerover").Descendant().OfType<TextBlock>(),
            SetResource(TextBlock.ForegroundProperty, "BrushWhite")));

        // Inside a selected row, outline pills drop their white background so the row's BrushGray2
        // shows through.
        Styles.Add(Rule(x => x.OfType<Border>().Class("sel-row").Class("on").Descendant().OfType<Button>().Class("device-pill").Class("outline"),
            Set(TemplatedControl.BackgroundProperty, Brushes.Transparent)));

        // A non-button Border styled to the same 18-unit pill shape, with a solid fill and no
        // border.
        Styles.Add(Rule(x => x.OfType<Border>().Class("device-pill-chrome"),
            Set(Layoutable.HeightProperty, 18d),
            Set(Decorator.PaddingProperty, new Thickness(10, 0)),
            Set(Border.CornerRadiusProperty, new CornerRadius(2)),
            SetResource(Border.BackgroundProperty, "BrushGray5"),
            Set(Border.BorderThicknessProperty, new Thickness(0))));
    }

    /// <summary>
    /// Extends the given selector; a null start begins a new selector chain.
    /// </summary>
    private static Selector ManualRowHover(Selector? previous) =>
        previous.OfType<Button>().Class("manual-row").Class(":pointerover");

    /// <summary>
    /// Always starts a fresh chain, for use inside Selectors.Or where no outer selector is passed.
    /// </summary>
    private static Selector EmptyManual() =>
        Selectors.OfType<Button>(null).Class("empty-manual");

    private static Selector EmptyManualHover(Selector? previous) =>
        previous.OfType<Button>().Class("empty-manual").Class(":pointerover");

    /// <summary>
    /// Wraps a selector function and any number of setters into one Style. The function receives
    /// the parent selector, which is null for these top-level styles.
    /// </summary>
    private static Style Rule(Func<Selector?, Selector> selector, params Setter[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters)
        {
            // Setters are added in the order given, so if a property is set twice the later setter
            // is the one applied.
            style.Setters.Add(setter);
        }
        return style;
    }

    /// <summary>
    /// Sets a fixed value that does not follow resource changes.
    /// </summary>
    private static Setter Set(AvaloniaProperty property, object? value) => new(property, value);

    /// <summary>
    /// Looks up the key as a dynamic resource, so the value updates when the resource behind that
    /// key changes.
    /// </summary>
    private static Setter SetResource(AvaloniaProperty property, string key) =>
        new(property, new DynamicResourceExtension(key));
}
