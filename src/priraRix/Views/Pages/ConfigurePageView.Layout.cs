/*
 * Builds the configure page's whole visual tree in code instead of markup: a two-row grid holding
 * a form step, a wizard footer and a full-page loading overlay, plus page-local styles for text
 * boxes, pill radio buttons and remove buttons. BuildContent drives everything. It creates a name
 * scope, registers the control as "Root", adds the styles and then the three children, and only
 * then attaches and completes the scope. Every data binding is a path resolved against this
 * control's data context (InstallSummary, Owner.SelectedDevices, StartInstallCommand,
 * CanStartInstall, IsCheckingAddressBook), and every colour comes from a dynamic resource key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PriraRix.Client.DesktopApp.ViewModels;
using PriraRix.Client.DesktopApp.Views.Controls;

namespace PriraRix.Client.DesktopApp.Views.Pages;

public partial class ConfigurePageView : UserControl
{
    /// <summary>
    /// Assembles the page; it replaces Content, so calling it again would discard the previous tree
    /// and its registered name scope.
    /// </summary>
    private void BuildContent()
    {
        var nameScope = new NameScope();

        // Only the page itself is named and registered; none of the child controls built below get
        // names, so "Root" is the only name this scope can resolve.
        Name = "Root";
        nameScope.Register("Root", this);

        // The styles live in this control's Styles collection, so they reach only this page and
        // its descendants.
        AddStyles();

        // Row 0 ("*") takes all remaining height for the form, and row 1 ("Auto") is sized to the
        // footer.
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
        };
        Content = layout;

        // Order matters: later grid children draw on top, so adding the overlay last lets it cover
        // both the form and the footer.
        layout.Children.Add(BuildFormStep());
        layout.Children.Add(BuildFooter());
        layout.Children.Add(BuildOverlay());

        // The scope is attached and completed after the tree exists, so the registration is final
        // once the children are in place.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private void AddStyles()
    {
        // Targets the named border inside the TextBox template, not the TextBox itself, so an
        // "error" field gets a 1.5-wide danger-coloured outline on its template border.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("error").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrushDangerDark")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.5, 1.5, 1.5, 1.5)),
            }
        });

        // "plainField" strips the box look: transparent background (alpha 0 in the ARGB value), no
        // border or padding, and MinHeight 0 so the field can shrink to a single text line.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("plainField"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.FontSizeProperty, 16d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Light),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("BrushBlack2")),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // Also hides the template's own border, because the setters above only reach the TextBox's
        // properties.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("plainField").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
            }
        });

        // Repeats the zero border for hover and focus states so the border stays hidden when the
        // pointer or focus enters a plain field.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<TextBox>().Class("plainField").Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"),
            x.OfType<TextBox>().Class("plainField").Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"),
            x.OfType<TextBox>().Class("plainField").Class(":focus-within").Template().OfType<Border>().Name("PART_BorderElement")))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
            }
        });

        // Pills have a fixed height of 20 and swap in ContentBorderTemplate; the styles that
        // follow select a Border and a ContentPresenter inside the template, so they take effect
        // only if that template contains them.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("pill"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 0)),
                new Setter(Layoutable.MinHeightProperty, 20d),
                new Setter(Layoutable.HeightProperty, 20d),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Light),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(2)),
                new Setter(TemplatedControl.TemplateProperty, ContentBorderTemplate),
            }
        });

        // A checked pill gets brand fill and border, and the next style turns its text opaque
        // white.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("pill").Class(":checked").Template().OfType<Border>())
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrushBrand2")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrushBrand2")),
            }
        });

        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("pill").Class(":checked").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)),
            }
        });

        // A hovered pill gets gray fill with white text.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("pill").Class(":pointerover").Template().OfType<Border>())
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrushGray9")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrushGray9")),
            }
        });

        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("pill").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)),
            }
        });

        // A checked pill under the pointer matches both the checked and the hover styles. This
        // more specific rule is added last and restores the brand colour, so hovering a selected
        // pill does not turn it gray.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("pill").Class(":checked").Class(":pointerover").Template().OfType<Border>())
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrushBrand2")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrushBrand2")),
            }
        });

        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("pill").Class(":checked").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)),
            }
        });

        // A fixed 14×14 transparent button with centred content and a hand cursor, used as a small
        // remove icon.
        Styles.Add(new Style(x => x.OfType<Button>().Class("removeIcon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 14d),
                new Setter(Layoutable.HeightProperty, 14d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });

        // On hover only the content fades to 70% opacity; the button itself keeps its size and
        // background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("removeIcon").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.7),
            }
        });
    }

    /// <summary>
    /// Three rows: title, summary header, and a scrolling device list that takes the rest of the
    /// height.
    /// </summary>
    private Control BuildFormStep()
    {
        var formStep = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Margin = new Thickness(32, 88, 32, 16),
        };
        Grid.SetRow(formStep, 0);

        var title = new TextBlock
        {
            Text = "설치 정보를 입력해 주세요.",
            FontSize = 34,
            FontWeight = FontWeight.Medium,
        };
        Grid.SetRow(title, 0);
        // Bound through a dynamic resource so the colour follows theme resource changes instead of
        // being fixed when the page is built.
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushBlack2"));
        formStep.Children.Add(title);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 10, 0, 0),
        };
        Grid.SetRow(header, 1);

        var summary = new TextBlock
        {
            Margin = new Thickness(0, 0, 20, 0),
            FontSize = 16,
            FontWeight = FontWeight.Light,
        };
        Grid.SetColumn(summary, 0);
        // Summary text comes from the data context's InstallSummary and updates with it.
        summary.Bind(TextBlock.TextProperty, new Binding("InstallSummary"));
        summary.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushGray9"));
        header.Children.Add(summary);

        var requiredNote = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Light,
        };
        Grid.SetColumn(requiredNote, 1);
        // Built from separate runs so the asterisk can use the danger colour while the rest of the
        // note stays gray.
        var asterisk = new Run { Text = "*" };
        asterisk.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("BrushDangerDark"));
        requiredNote.Inlines!.Add(asterisk);
        requiredNote.Inlines.Add(" ");
        var requiredText = new Run { Text = "는 필수 입력 항목입니다." };
        requiredText.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("BrushGray9"));
        requiredNote.Inlines.Add(requiredText);
        header.Children.Add(requiredNote);

        formStep.Children.Add(header);

        var scroller = new ScrollViewer
        {
            Margin = new Thickness(0, 28, 0, 0),
        };
        Grid.SetRow(scroller, 2);

        // Right padding of 16 keeps the device rows clear of the scroll viewer's right edge.
        var devices = new ItemsControl
        {
            Padding = new Thickness(0, 0, 16, 0),
            ItemsPanel = ItemsStackPanelTemplate,
            ItemTemplate = new FuncDataTemplate<DeviceRow>((_, _) => ItemTemplates.BuildDeviceItem(App.Services)),
        };
        // The list is read through the data context's Owner, not from the page's own properties.
        devices.Bind(ItemsControl.ItemsSourceProperty, new Binding("Owner.SelectedDevices"));
        scroller.Content = devices;

        formStep.Children.Add(scroller);

        return formStep;
    }

    private Control BuildFooter()
    {
        // Prev and Reset are bound to commands on Owner, while Next starts the install through
        // this page's own command and is enabled only while CanStartInstall is true.
        var footer = new WizardFooter
        {
            ShowPrev = true,
            ShowReset = true,
            NextLabel = "설치 시작",
        };
        Grid.SetRow(footer, 1);
        footer.Bind(WizardFooter.PrevCommandProperty, new Binding("Owner.PrevCommand"));
        footer.Bind(WizardFooter.ResetCommandProperty, new Binding("Owner.ResetCommand"));
        footer.Bind(WizardFooter.NextCommandProperty, new Binding("StartInstallCommand"));
        footer.Bind(WizardFooter.NextEnabledProperty, new Binding("CanStartInstall"));
        return footer;
    }

    private Control BuildOverlay()
    {
        // The overlay spans both grid rows so it covers the footer as well as the form.
        var overlay = new Border();
        Grid.SetRow(overlay, 0);
        Grid.SetRowSpan(overlay, 2);
        overlay.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrushScrim"));
        // Visibility and hit testing share the IsCheckingAddressBook flag. While it is true the
        // scrim blocks clicks on the form and footer, and when false it neither shows nor
        // intercepts input.
        overlay.Bind(Visual.IsVisibleProperty, new Binding("IsCheckingAddressBook"));
        overlay.Bind(InputElement.IsHitTestVisibleProperty, new Binding("IsCheckingAddressBook"));

        // The card is centred on the scrim and sized to its content, with rounded corners and a
        // drop shadow.
        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(32, 28, 32, 28),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 18 48 0 #1F1F4226"),
        };
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BrushWhite"));
        overlay.Child = card;

        var body = new StackPanel
        {
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        card.Child = body;

        // The loading indicator sits above the two text lines, 16 apart.
        body.Children.Add(new DotsLoadingIndicator
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        var texts = new StackPanel
        {
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var heading = new TextBlock
        {
            Text = "스캔 주소록을 확인하고 있습니다",
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        heading.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushText"));
        texts.Children.Add(heading);

        // Wrapping at a maximum width of 320, with centred alignment, keeps the longer message as
        // a narrow centred block inside the card.
        var detail = new TextBlock
        {
            Text = "장치에 연결해 기존 주소록과 중복을 검사 중입니다. 잠시만 기다려 주세요.",
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 320,
            TextAlignment = TextAlignment.Center,
        };
        detail.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrushMuted"));
        texts.Children.Add(detail);

        body.Children.Add(texts);

        // Returns the scrim itself; the card and its texts are nested children, so toggling the
        // scrim's visibility shows or hides them together.
        return overlay;
    }
}
