/*
 * Builds the text inspector's whole control tree in code rather than markup: Populate adds two
 * local styles, then fills one inspector group with captioned editors for text, font, formatting,
 * colours, alignment, spacing, lists and overflow. Captions, tooltips and automation names are
 * bound to resource keys through BindResource, so they follow resource changes. Editors that the
 * rest of the class looks up are registered by name into a NameScope, which is attached to the
 * panel and completed only after the last control is built. Many editors bind to
 * RequiresReplacementFont on the data context, so while it is true the hint and replacement button
 * show and most editing is disabled or read-only.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using CallaVia.Studio.Controls.Animation;
using CallaVia.Studio.Helpers;

namespace CallaVia.Studio.Controls.Properties;

public partial class TextPropertiesPanel : UserControl
{
    /// <summary>
    /// Fills rootInstance's styles and content in one pass. The local helpers at the end capture
    /// nameScope, so every Register call, including those made inside CreateIconToggle, lands in
    /// the scope created at the start.
    /// </summary>
    private static void Populate(IServiceProvider serviceProvider, TextPropertiesPanel rootInstance)
    {
        // Collects every named control; it stays open until all controls are built and is only
        // attached and completed at the end.
        var nameScope = new NameScope();

        // Turns animation property authoring on for the panel itself; individual editors get their
        // property paths through the SetPath calls below.
        AnimationPropertyAuthoring.SetEnabled(rootInstance, true);

        // A TextBlock inside this panel that carries the missing-font class is drawn in
        // ErrorColor, and the dynamic resource lookup lets a theme change recolour it.
        rootInstance.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("missing-font"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ErrorColor")),
            },
        });
        // Targets the template's PART_ContentPresenter of an icon-class ToggleButton while it is
        // indeterminate. It draws a 2-pixel bottom border in PrimaryColor, which marks a mixed
        // state on the toggles built by CreateIconToggle, since that helper adds the icon class.
        rootInstance.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("icon").Class(":indeterminate").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("PrimaryColor")),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0, 0, 0, 2)),
            },
        });

        // The root content is a single stack that holds one inspector group; every editor below is
        // added to groupPanel or its nested formattingPanel.
        var rootPanel = new StackPanel { Spacing = 0 };
        rootInstance.Content = rootPanel;

        var group = new Border();
        group.Classes.Add("inspector-group");
        rootPanel.Children.Add(group);

        var groupPanel = new StackPanel { Spacing = 12 };
        group.Child = groupPanel;

        var headerLabel = new Label();
        headerLabel.Classes.Add("Small");
        BindResource(headerLabel, ContentControl.ContentProperty, "Text");
        groupPanel.Children.Add(headerLabel);

        var chooseFontHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // A path-only Binding resolves against the panel's DataContext, so the hint shows only
        // while RequiresReplacementFont is true.
        chooseFontHint.Bind(Visual.IsVisibleProperty, new Binding("RequiresReplacementFont"));
        BindResource(chooseFontHint, TextBlock.TextProperty, "PdfTextChooseFont");
        BindResource(chooseFontHint, TextBlock.ForegroundProperty, "MutedColor");
        groupPanel.Children.Add(chooseFontHint);

        // Register sets Name, adds the control to the scope and returns the same instance, which
        // lets creation and registration happen in one expression.
        var editPdfTextButton = Register(new Button(), "EditPdfTextBtn");
        editPdfTextButton.Bind(Visual.IsVisibleProperty, new Binding("RequiresReplacementFont"));
        editPdfTextButton.MinHeight = 44;
        editPdfTextButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Clicks are routed to the panel's OnEditPdfTextClick handler. The button shows under the
        // same condition as the hint above.
        editPdfTextButton.Click += rootInstance.OnEditPdfTextClick;
        // The automation name and the visible caption use the same resource key, so screen readers
        // announce the text the button shows.
        BindResource(editPdfTextButton, AutomationProperties.NameProperty, "PdfTextMakeEditable");
        var editPdfTextCaption = new TextBlock { TextWrapping = TextWrapping.Wrap };
        BindResource(editPdfTextCaption, TextBlock.TextProperty, "PdfTextMakeEditable");
        editPdfTextButton.Content = editPdfTextCaption;
        groupPanel.Children.Add(editPdfTextButton);

        var scrollbarPanel = new StackPanel { Spacing = 4 };
        scrollbarPanel.Children.Add(CreateCaption("ElementScrollbars"));
        var scrollbarModeEditor = Register(new ComboBox(), "ScrollbarModeEditor");
        // The leading ! negates the bound value, so the selector is enabled only while
        // RequiresReplacementFont is false.
        scrollbarModeEditor.Bind(InputElement.IsEnabledProperty, new Binding("!RequiresReplacementFont"));
        scrollbarModeEditor.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Items are added in the order Auto, Show, Hide, and that order fixes their indices 0, 1
        // and 2 in the combo box.
        scrollbarModeEditor.Items.Add(CreateItem("ElementScrollbarsAuto"));
        scrollbarModeEditor.Items.Add(CreateItem("ElementScrollbarsShow"));
        scrollbarModeEditor.Items.Add(CreateItem("ElementScrollbarsHide"));
        scrollbarPanel.Children.Add(scrollbarModeEditor);
        groupPanel.Children.Add(scrollbarPanel);

        var textPanel = new StackPanel { Spacing = 4 };
        textPanel.Children.Add(CreateCaption("Text"));
        var textEditBox = new RichTextBox
        {
            UseDocumentColors = false,
            UseDocumentFonts = false,
        };
        BindResource(textEditBox, TemplatedControl.ForegroundProperty, "ForegroundColor");
        BindResource(textEditBox, TemplatedControl.BackgroundProperty, "CardBackgroundColor");
        BindResource(textEditBox, TextBox.CaretBrushProperty, "ForegroundColor");
        // While a replacement font is required the text stays visible and selectable but cannot be
        // edited, instead of being disabled like the other editors.
        textEditBox.Bind(TextBox.IsReadOnlyProperty, new Binding("RequiresReplacementFont"));
        AnimationPropertyAuthoring.SetPath(textEditBox, "Properties.Text");
        Register(textEditBox, "TextEditBox");
        // A Binding with no path binds Document to the DataContext object itself, not to one of
        // its properties.
        textEditBox.Bind(RichTextBox.DocumentProperty, new Binding());
        textEditBox.AcceptsReturn = true;
        textEditBox.TextWrapping = TextWrapping.Wrap;
        textPanel.Children.Add(textEditBox);
        groupPanel.Children.Add(textPanel);

        // Enabled only when no replacement font is required. Its content and tooltip come from
        // resources, and no click handler is attached here.
        var improveTextButton = Register(new Button(), "ImproveTextBtn");
        improveTextButton.Bind(InputElement.IsEnabledProperty, new Binding("!RequiresReplacementFont"));
        improveTextButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        improveTextButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        BindResource(improveTextButton, ContentControl.ContentProperty, "AiText_Improve");
        BindResource(improveTextButton, ToolTip.TipProperty, "AiText_ImproveHint");
        groupPanel.Children.Add(improveTextButton);

        var fontFamilyPanel = new StackPanel { Spacing = 4 };
        fontFamilyPanel.Children.Add(CreateCaption("FontFamily"));
        // Unlike the formatting editors below, the font family box is not inside formattingPanel.
        // It has no RequiresReplacementFont binding, so it stays usable while a replacement font
        // is required.
        var fontFamilyComboBox = new ComboBox();
        AnimationPropertyAuthoring.SetPath(fontFamilyComboBox, "Properties.FontFamily");
        Register(fontFamilyComboBox, "FontFamilyComboBox");
        fontFamilyComboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        fontFamilyPanel.Children.Add(fontFamilyComboBox);
        groupPanel.Children.Add(fontFamilyPanel);

        var formattingPanel = new StackPanel { Spacing = 12 };
        // Disabling this one panel disables every formatting editor nested in it, so the editors
        // inside need no binding of their own.
        formattingPanel.Bind(InputElement.IsEnabledProperty, new Binding("!RequiresReplacementFont"));
        groupPanel.Children.Add(formattingPanel);

        // Font size
        var fontSizePanel = new StackPanel { Spacing = 4 };
        var fontSizeValue = CreateValueLabel();
        fontSizePanel.Children.Add(CreateHeader(CreateCaption("FontSize"), fontSizeValue));
        var fontSizeEditor = Register(new NumericUpDown(), "FontSizeEditor");
        // The label shows the size editor's value; with F0, a value of 24.4 reads "24".
        fontSizeValue.Bind(ContentControl.ContentProperty, new Binding("Value")
        {
            Source = fontSizeEditor,
            StringFormat = "{0:F0}",
        });
        // The path ties this editor to the FontSize property for animation authoring. Only a
        // minimum of 1 is set, so any value from 1 upward is accepted, one step at a time.
        AnimationPropertyAuthoring.SetPath(fontSizeEditor, "Properties.FontSize");
        fontSizeEditor.Minimum = 1;
        fontSizeEditor.Increment = 1;
        fontSizePanel.Children.Add(fontSizeEditor);
        formattingPanel.Children.Add(fontSizePanel);

        formattingPanel.Children.Add(new Separator());

        // Font weight, slant and decorations
        var fontWeightPanel = new StackPanel { Spacing = 4 };
        fontWeightPanel.Children.Add(CreateCaption("FontWeight"));
        var fontWeightEditor = Register(new NumericUpDown(), "FontWeightEditor");
        AnimationPropertyAuthoring.SetPath(fontWeightEditor, "Properties.FontWeight");
        // The range 100 to 900 in steps of 100 matches the standard numeric font weights; from
        // 400, one increment gives 500, and values outside the range are limited to 100 or 900.
        fontWeightEditor.Minimum = 100;
        fontWeightEditor.Maximum = 900;
        fontWeightEditor.Increment = 100;
        fontWeightPanel.Children.Add(fontWeightEditor);

        fontWeightPanel.Children.Add(CreateCaption("RichTextFontSlant"));
        var fontSlantEditor = Register(new ComboBox(), "FontSlantEditor");
        fontSlantEditor.HorizontalAlignment = HorizontalAlignment.Stretch;
        BindResource(fontSlantEditor, AutomationProperties.NameProperty, "RichTextFontSlant");
        // The placeholder text shows when no item is selected, which reads as the mixed-slant
        // message.
        BindResource(fontSlantEditor, ComboBox.PlaceholderTextProperty, "RichTextMixedSlant");
        fontSlantEditor.Items.Add(CreateItem("RichTextSlantNormal"));
        fontSlantEditor.Items.Add(CreateItem("Italic"));
        fontSlantEditor.Items.Add(CreateItem("RichTextSlantOblique"));
        fontWeightPanel.Children.Add(fontSlantEditor);

        var decorationsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The Bold toggle shares the Properties.FontWeight path with the numeric weight editor
        // above, so both are tied to the same animated property.
        decorationsPanel.Children.Add(CreateIconToggle("BoldBtn", "Properties.FontWeight", "Bold", MaterialIconKind.FormatBold));
        decorationsPanel.Children.Add(CreateIconToggle("ItalicBtn", "Properties.IsItalic", "Italic", MaterialIconKind.FormatItalic));
        decorationsPanel.Children.Add(CreateIconToggle("UnderlineBtn", "Properties.IsUnderline", "Underline", MaterialIconKind.FormatUnderline));
        // Passing null as the path skips SetPath, so the strikethrough toggle is registered and
        // styled but gets no animation path.
        decorationsPanel.Children.Add(CreateIconToggle("StrikethroughBtn", null, "Strikethrough", MaterialIconKind.FormatStrikethrough));
        fontWeightPanel.Children.Add(decorationsPanel);

        var clearFormattingButton = Register(new Button(), "ClearFormattingBtn");
        clearFormattingButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        clearFormattingButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        BindResource(clearFormattingButton, AutomationProperties.NameProperty, "RichTextClearFormatting");
        BindResource(clearFormattingButton, ToolTip.TipProperty, "RichTextClearFormatting");
        var clearFormattingContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The clear button's content is a horizontal row of an icon and a resource-bound caption,
        // each centred vertically so they line up.
        clearFormattingContent.Children.Add(new MaterialIcon
        {
            Kind = MaterialIconKind.FormatClear,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var clearFormattingText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindResource(clearFormattingText, TextBlock.TextProperty, "RichTextClearFormatting");
        clearFormattingContent.Children.Add(clearFormattingText);
        clearFormattingButton.Content = clearFormattingContent;
        fontWeightPanel.Children.Add(clearFormattingButton);
        formattingPanel.Children.Add(fontWeightPanel);

        // Text colour
        var colorPanel = new StackPanel { Spacing = 4 };
        colorPanel.Children.Add(CreateCaption("Color"));
        var textColorPicker = new ColorPicker();
        // The text colour picker carries the Properties.Color animation path; the background
        // picker below gets none.
        AnimationPropertyAuthoring.SetPath(textColorPicker, "Properties.Color");
        Register(textColorPicker, "TextColorPicker");
        textColorPicker.HorizontalAlignment = HorizontalAlignment.Left;
        colorPanel.Children.Add(textColorPicker);
        // Starts hidden and has no visibility binding, so it appears only when code finds it by
        // its registered name and shows it.
        var mixedTextColorLabel = Register(new TextBlock(), "MixedTextColorLabel");
        mixedTextColorLabel.IsVisible = false;
        BindResource(mixedTextColorLabel, TextBlock.TextProperty, "RichTextMixedColor");
        BindResource(mixedTextColorLabel, TextBlock.ForegroundProperty, "MutedColor");
        mixedTextColorLabel.TextWrapping = TextWrapping.Wrap;
        colorPanel.Children.Add(mixedTextColorLabel);
        formattingPanel.Children.Add(colorPanel);

        // Background colour
        var backgroundPanel = new StackPanel { Spacing = 4 };
        backgroundPanel.Children.Add(CreateCaption("TextBackgroundColor"));
        // Registered for lookup by name but given no animation path, unlike the text colour
        // picker.
        var textBackgroundColorPicker = Register(new ColorPicker(), "TextBackgroundColorPicker");
        textBackgroundColorPicker.HorizontalAlignment = HorizontalAlignment.Left;
        backgroundPanel.Children.Add(textBackgroundColorPicker);
        formattingPanel.Children.Add(backgroundPanel);

        formattingPanel.Children.Add(new Separator());

        // Horizontal alignment
        var hAlignPanel = new StackPanel { Spacing = 4 };
        hAlignPanel.Children.Add(CreateCaption("TextHAlign"));
        var hAlignButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        hAlignButtons.Children.Add(CreateIconToggle("HAlignLeftBtn", "Properties.HAlign", "TextAlignLeft", MaterialIconKind.FormatAlignLeft));
        hAlignButtons.Children.Add(CreateIconToggle("HAlignCenterBtn", "Properties.HAlign", "TextAlignCenter", MaterialIconKind.FormatAlignCenter));
        hAlignButtons.Children.Add(CreateIconToggle("HAlignRightBtn", "Properties.HAlign", "TextAlignRight", MaterialIconKind.FormatAlignRight));
        hAlignPanel.Children.Add(hAlignButtons);
        formattingPanel.Children.Add(hAlignPanel);

        // Vertical alignment
        var vAlignPanel = new StackPanel { Spacing = 4 };
        vAlignPanel.Children.Add(CreateCaption("TextVAlign"));
        var vAlignButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        vAlignButtons.Children.Add(CreateIconToggle("VAlignTopBtn", null, "TextVAlignTop", MaterialIconKind.FormatAlignTop));
        vAlignButtons.Children.Add(CreateIconToggle("VAlignMiddleBtn", null, "TextVAlignMiddle", MaterialIconKind.FormatAlignMiddle));
        vAlignButtons.Children.Add(CreateIconToggle("VAlignBottomBtn", null, "TextVAlignBottom", MaterialIconKind.FormatAlignBottom));
        vAlignPanel.Children.Add(vAlignButtons);
        formattingPanel.Children.Add(vAlignPanel);

        // Line spacing
        var lineSpacingPanel = new StackPanel { Spacing = 4 };
        var lineSpacingValue = CreateValueLabel();
        // Formats LineSpacing from the data context with no decimals and a px suffix; 12.6 shows
        // as "13 px".
        lineSpacingValue.Bind(ContentControl.ContentProperty, new Binding("LineSpacing") { StringFormat = "{0:F0} px" });
        lineSpacingPanel.Children.Add(CreateHeader(CreateCaption("TextLineSpacing"), lineSpacingValue));
        // Only the increment is set, so the editor keeps NumericUpDown's default bounds.
        var lineSpacingEditor = Register(new NumericUpDown(), "LineSpacingEditor");
        AnimationPropertyAuthoring.SetPath(lineSpacingEditor, "Properties.LineSpacing");
        lineSpacingEditor.Increment = 1;
        lineSpacingPanel.Children.Add(lineSpacingEditor);
        formattingPanel.Children.Add(lineSpacingPanel);

        // Letter spacing
        var letterSpacingPanel = new StackPanel { Spacing = 4 };
        // The value label is registered and has no binding, unlike the other value labels, so its
        // text must be set by code that finds it by name.
        var letterSpacingValue = Register(CreateValueLabel(), "LetterSpacingValue");
        letterSpacingPanel.Children.Add(CreateHeader(CreateCaption("TextLetterSpacing"), letterSpacingValue));
        var letterSpacingEditor = new Slider();
        // Records 0 as this slider's default value through SliderReset.
        SliderReset.SetDefaultValue(letterSpacingEditor, 0d);
        Register(letterSpacingEditor, "LetterSpacingEditor");
        // The slider covers -100 to 500 in 0.25 steps; a large change moves it by 1, so from 0 one
        // large step gives 1 and one small step gives 0.25.
        letterSpacingEditor.Minimum = -100;
        letterSpacingEditor.Maximum = 500;
        letterSpacingEditor.TickFrequency = 0.25;
        letterSpacingEditor.SmallChange = 0.25;
        letterSpacingEditor.LargeChange = 1;
        letterSpacingPanel.Children.Add(letterSpacingEditor);
        formattingPanel.Children.Add(letterSpacingPanel);

        // Line height
        var lineHeightPanel = new StackPanel { Spacing = 4 };
        var customLineHeightRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var useCustomLineHeightEditor = Register(new ToggleSwitch(), "UseCustomLineHeightEditor");
        // Empty on and off content hide the switch's own labels, leaving the caption placed next
        // to it as the only text.
        useCustomLineHeightEditor.OnContent = "";
        useCustomLineHeightEditor.OffContent = "";
        customLineHeightRow.Children.Add(useCustomLineHeightEditor);
        var customLineHeightCaption = CreateCaption("TextCustomLineHeight");
        customLineHeightCaption.VerticalAlignment = VerticalAlignment.Center;
        customLineHeightRow.Children.Add(customLineHeightCaption);
        lineHeightPanel.Children.Add(customLineHeightRow);
        var lineHeightValue = CreateValueLabel();
        // Two decimals with a times sign; a factor of 1.5 shows as "1.50×".
        lineHeightValue.Bind(ContentControl.ContentProperty, new Binding("CustomLineHeightFactor") { StringFormat = "{0:F2}×" });
        lineHeightPanel.Children.Add(CreateHeader(CreateCaption("TextLineHeightFactor"), lineHeightValue));
        var lineHeightEditor = new Slider();
        // SliderReset records 1 as the default, the middle of the slider's range.
        SliderReset.SetDefaultValue(lineHeightEditor, 1d);
        Register(lineHeightEditor, "LineHeightEditor");
        // Ranges from half to triple line height in 0.05 steps; a large change moves it by 0.25,
        // so from 1 one large step gives 1.25.
        lineHeightEditor.Minimum = 0.5;
        lineHeightEditor.Maximum = 3;
        // Enabled only while UseCustomLineHeight is true. It also sits in formattingPanel, so it
        // needs RequiresReplacementFont to be false as well.
        lineHeightEditor.Bind(InputElement.IsEnabledProperty, new Binding("UseCustomLineHeight"));
        lineHeightEditor.TickFrequency = 0.05;
        lineHeightEditor.SmallChange = 0.05;
        lineHeightEditor.LargeChange = 0.25;
        lineHeightPanel.Children.Add(lineHeightEditor);
        formattingPanel.Children.Add(lineHeightPanel);

        formattingPanel.Children.Add(new Separator());

        // List type
        var listPanel = new StackPanel { Spacing = 4 };
        listPanel.Children.Add(CreateCaption("ListType"));
        var listButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The three list toggles share the Properties.ListType path. The "none" choice reuses the
        // left-align icon.
        listButtons.Children.Add(CreateIconToggle("ListNoneBtn", "Properties.ListType", "ListType_None", MaterialIconKind.FormatAlignLeft));
        listButtons.Children.Add(CreateIconToggle("ListBulletBtn", "Properties.ListType", "ListType_Bulleted", MaterialIconKind.FormatListBulleted));
        listButtons.Children.Add(CreateIconToggle("ListNumberBtn", "Properties.ListType", "ListType_Numbered", MaterialIconKind.FormatListNumbered));
        listPanel.Children.Add(listButtons);
        formattingPanel.Children.Add(listPanel);

        formattingPanel.Children.Add(new Separator());

        // Overflow
        var overflowPanel = new StackPanel { Spacing = 4 };
        overflowPanel.Children.Add(CreateCaption("TextOverflow"));
        // Both overflow check boxes are registered by name with no binding here, so their checked
        // state is handled through their names; only their captions and tooltips come from
        // resources.
        var wrapEditor = Register(new CheckBox(), "WrapEditor");
        BindResource(wrapEditor, ContentControl.ContentProperty, "TextWrapping");
        BindResource(wrapEditor, ToolTip.TipProperty, "TextWrappingHint");
        overflowPanel.Children.Add(wrapEditor);
        var shrinkToFitCheck = Register(new CheckBox(), "ShrinkToFitCheck");
        BindResource(shrinkToFitCheck, ContentControl.ContentProperty, "TextShrinkToFit");
        BindResource(shrinkToFitCheck, ToolTip.TipProperty, "TextShrinkToFitHint");
        overflowPanel.Children.Add(shrinkToFitCheck);
        formattingPanel.Children.Add(overflowPanel);

        // The scope is attached to the panel first and then completed. Completion ends
        // registration, so it must stay after the last Register call, including those made in
        // CreateIconToggle.
        NameScope.SetNameScope(rootInstance, nameScope);
        nameScope.Complete();

        // Captures nameScope from Populate. A name used twice makes the scope's Register throw, so
        // every name passed here must be unique within the panel.
        T Register<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        // GetResourceObservable looks up the key from the target's place in the tree and pushes a
        // new value whenever that resource changes, so the bound property follows theme or
        // language switches.
        static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }

        // Builds a Caption-class label whose text is the resource under key; it is used for every
        // section title.
        static Label CreateCaption(string key)
        {
            var label = new Label();
            label.Classes.Add("Caption");
            BindResource(label, ContentControl.ContentProperty, key);
            return label;
        }

        // Builds an empty label with the Caption and Muted classes; callers bind or set its
        // content themselves.
        static Label CreateValueLabel()
        {
            var label = new Label();
            label.Classes.Add("Caption");
            label.Classes.Add("Muted");
            return label;
        }

        // The "*,Auto" columns give the caption all remaining width and size the value to its
        // content. The value therefore sits right-aligned on the same row as the caption.
        static Grid CreateHeader(Label caption, Label value)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(caption, 0);
            grid.Children.Add(caption);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
            return grid;
        }

        // Each item's text comes from a resource, so the item's position, not its text, identifies
        // the choice.
        static ComboBoxItem CreateItem(string key)
        {
            var item = new ComboBoxItem();
            BindResource(item, ContentControl.ContentProperty, key);
            return item;
        }

        // Builds a touch-sized icon toggle. The key supplies both the automation name and the
        // tooltip, so the icon-only button still has a readable name. It also needs the enclosing
        // nameScope, so unlike the other helpers it cannot be static.
        ToggleButton CreateIconToggle(string name, string? path, string key, MaterialIconKind kind)
        {
            var button = new ToggleButton();
            if (path != null)
            {
                AnimationPropertyAuthoring.SetPath(button, path);
            }
            Register(button, name);
            // The icon class is what the indeterminate-state style added at the start of Populate
            // selects on.
            button.Classes.Add("icon");
            button.Classes.Add("touch");
            BindResource(button, AutomationProperties.NameProperty, key);
            BindResource(button, ToolTip.TipProperty, key);
            button.Content = new MaterialIcon { Kind = kind };
            return button;
        }
    }
}
