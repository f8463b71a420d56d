/*
 * Builds a geometric-element inspector panel entirely in code. InitializeComponent enables
 * animation-property authoring on the panel, then calls BuildLayout, which stacks the outline,
 * shape, line, corner-radius and shadow sections inside one bordered group and sets it as Content.
 * Each Build method creates its controls and registers the ones kept in fields into one shared
 * NameScope. The other controls bind by reflection paths to whatever DataContext the panel
 * inherits. Static helpers wrap the repeated patterns: resource-keyed text, two-way bindings,
 * visibility flags, and combo boxes whose selected value is the chosen item's Tag.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CallaVia.Studio.Controls.Animation;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Helpers;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Controls.Properties;

public partial class GeometricPropertiesPanel : UserControl
{
    /// <summary>
    /// These fields are assigned only inside BuildLayout through Register; the null! initializers
    /// mean they stay null until InitializeComponent has run.
    /// </summary>
    private Label OutlineColorLabel = null!;
    private Label OutlineThicknessLabel = null!;
    private StackPanel ShapeSettingsSection = null!;
    private ComboBox ShapeKindPicker = null!;
    private Label LegacyCircleKindLabel = null!;
    private StackPanel LineSettingsSection = null!;
    private ComboBox LineStartPicker = null!;
    private ComboBox LineStylePicker = null!;
    private ComboBox LineEndPicker = null!;
    private Slider RoughnessSlider = null!;
    private ComboBox CalloutFontFamilyPicker = null!;
    private StackPanel CornerRadiusSection = null!;
    private Slider CornerRadiusSlider = null!;
    private ToggleSwitch ShadowToggle = null!;
    private StackPanel ShadowSettings = null!;
    private ColorPicker ShadowColorPicker = null!;

    /// <summary>
    /// The authoring flag is set on the panel itself before any child is built, and child controls
    /// are tagged separately with SetPath.
    /// </summary>
    private void InitializeComponent()
    {
        AnimationPropertyAuthoring.SetEnabled(this, true);
        BuildLayout();
    }

    private void BuildLayout()
    {
        // A single scope is passed to every builder, so all registered names share one lookup
        // table; registering the same name twice throws.
        var scope = new NameScope();

        var group = new StackPanel { Spacing = 12 };
        var title = new Label();
        title.Classes.Add("Small");
        // The title text is resolved from the "Shape" resource key rather than a literal, so it
        // follows resource changes.
        group.Children.Add(Resource(title, ContentControl.ContentProperty, "Shape"));
        group.Children.Add(BuildOutlineColor(scope));
        group.Children.Add(BuildOutlineThickness(scope));
        group.Children.Add(new Separator());
        group.Children.Add(BuildShapeSettings(scope));
        group.Children.Add(BuildLineSettings(scope));
        group.Children.Add(BuildCornerRadius(scope));
        group.Children.Add(new Separator());
        group.Children.Add(BuildShadow(scope));

        var border = new Border { Child = group };
        border.Classes.Add("inspector-group");
        Content = new StackPanel { Spacing = 0, Children = { border } };

        // The scope is attached to the panel and completed only after every builder has run,
        // because a completed NameScope accepts no further registrations.
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    private Control BuildOutlineColor(INameScope scope)
    {
        // The label is kept in a field and registered by name, unlike the inline captions built by
        // Caption.
        OutlineColorLabel = Register(scope, Caption("GeometricOutlineColor"), "OutlineColorLabel");
        var picker = new ColorPicker();
        AnimationPropertyAuthoring.SetPath(picker, "Properties.Color");
        // BindingMode.Default leaves the direction to the ColorProperty default. The ColorHex
        // converter maps between the ColorHex string and the picker's Color value.
        BindColor(picker, "ColorHex", BindingMode.Default);
        return Field(OutlineColorLabel, picker);
    }

    private Control BuildOutlineThickness(INameScope scope)
    {
        OutlineThicknessLabel = Register(scope, Caption("GeometricOutlineThickness"), "OutlineThicknessLabel");
        var box = new NumericUpDown();
        AnimationPropertyAuthoring.SetPath(box, "Properties.Thickness");
        // A minimum of 0 blocks negative thickness. The increment is decimal because NumericUpDown
        // values are decimal; 0.5 steps display through F1, so 2.5 shows "2.5" and 2 shows "2.0".
        box.Minimum = 0;
        box.Increment = 0.5m;
        box.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("Thickness") { Mode = BindingMode.TwoWay });
        return Field(CaptionRow(OutlineThicknessLabel, ValueLabel("Thickness", "{0:F1}")), box);
    }

    private Control BuildShapeSettings(INameScope scope)
    {
        // The section starts hidden, and nothing in this method makes it visible.
        ShapeSettingsSection = Register(scope, new StackPanel { Spacing = 8, IsVisible = false }, "ShapeSettingsSection");

        // Each OptionItem stores its enum value in Tag, and Picker reads SelectedValue from Tag.
        // Choosing the Ellipse item therefore writes GeometricShapeKind.Ellipse straight into
        // ShapeKind.
        ShapeKindPicker = Register(scope, Picker("ShapeKind",
            OptionItem("GeometricShapeRectangle", GeometricShapeKind.Rectangle),
            OptionItem("GeometricShapeRoundRectangle", GeometricShapeKind.RoundRectangle),
            OptionItem("GeometricShapeEllipse", GeometricShapeKind.Ellipse),
            OptionItem("GeometricShapeTriangle", GeometricShapeKind.Triangle),
            OptionItem("GeometricShapeParallelogram", GeometricShapeKind.Parallelogram),
            OptionItem("GeometricShapeTrapezoid", GeometricShapeKind.Trapezoid),
            OptionItem("GeometricShapeBullet", GeometricShapeKind.Bullet),
            OptionItem("GeometricShapeDonut", GeometricShapeKind.Donut),
            OptionItem("GeometricShapeRing", GeometricShapeKind.Ring),
            OptionItem("GeometricShapeDiagonalStripe", GeometricShapeKind.DiagonalStripe),
            OptionItem("GeometricShapePlus", GeometricShapeKind.Plus),
            OptionItem("GeometricShapeChevron", GeometricShapeKind.Chevron),
            OptionItem("GeometricShapeSliver", GeometricShapeKind.Sliver)), "ShapeKindPicker");
        // The handler is attached only after all thirteen items are in place.
        ShapeKindPicker.SelectionChanged += OnShapeKindChanged;

        // This hidden label shows the Ellipse option text and sits in the same field as the
        // picker, directly below it.
        LegacyCircleKindLabel = Register(scope, new Label { IsVisible = false }, "LegacyCircleKindLabel");
        Resource(LegacyCircleKindLabel, ContentControl.ContentProperty, "GeometricShapeEllipse");

        // Field accepts any number of children, here a caption, the picker and the hidden label.
        ShapeSettingsSection.Children.Add(Field(Caption("GeometricShapeKind"), ShapeKindPicker, LegacyCircleKindLabel));
        ShapeSettingsSection.Children.Add(Toggle("GeometricNoFill", "IsNoFill"));

        var fillPicker = new ColorPicker();
        AnimationPropertyAuthoring.SetPath(fillPicker, "Properties.Fill");
        BindColor(fillPicker, "FillColorHex", BindingMode.Default);
        // The fill-colour field is bound to HasFill, so it is shown only while that value is true.
        ShapeSettingsSection.Children.Add(VisibleWhen(Field(Caption("GeometricFillColor"), fillPicker), "HasFill"));

        return ShapeSettingsSection;
    }

    private Control BuildLineSettings(INameScope scope)
    {
        // Like the shape section, this one starts hidden.
        LineSettingsSection = Register(scope, new StackPanel { Spacing = 8, IsVisible = false }, "LineSettingsSection");

        var colorPicker = new ColorPicker();
        // This binding asks explicitly for TwoWay, whereas the outline picker above uses the
        // property's default mode.
        BindColor(colorPicker, "LineOutlineColorHex", BindingMode.TwoWay);
        LineSettingsSection.Children.Add(Field(Caption("GeometricOutlineColor"), colorPicker));

        // Line thickness is limited to 0 through 300 in whole steps. The value label still formats
        // with F1, so 3 shows "3.0".
        var thicknessBox = new NumericUpDown { Minimum = 0, Maximum = 300, Increment = 1 };
        thicknessBox.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("LineOutlineThickness") { Mode = BindingMode.TwoWay });
        LineSettingsSection.Children.Add(Field(
            CaptionRow(Caption("GeometricOutlineThickness"), ValueLabel("LineOutlineThickness", "{0:F1}")),
            thicknessBox));

        // The routing picker is not registered or kept in a field, so it is reachable only through
        // its LineRouting binding.
        var routingPicker = Picker("LineRouting",
            OptionItem("GeometricLineStraight", GeometricLineRouting.Straight),
            OptionItem("GeometricLineCurved", GeometricLineRouting.Curved),
            OptionItem("GeometricLineElbow", GeometricLineRouting.Elbow));
        LineSettingsSection.Children.Add(Field(Caption("GeometricLineRouting"), routingPicker));

        // The children are added in order: ending and style pickers, roughness, curve reset, then
        // callout options.
        LineSettingsSection.Children.Add(BuildLineParts(scope));
        LineSettingsSection.Children.Add(BuildRoughness(scope));
        LineSettingsSection.Children.Add(BuildCurveReset());
        LineSettingsSection.Children.Add(BuildCallout(scope));

        return LineSettingsSection;
    }

    private Control BuildLineParts(INameScope scope)
    {
        // The start and end pickers use the same four GeometricLineEnding values; only their glyph
        // text and resource keys differ.
        LineStartPicker = Register(scope, Picker("StartEnding",
            GlyphItem("━━", "GeometricNoArrowhead", GeometricLineEnding.None),
            GlyphItem("◀━", "GeometricStartArrow", GeometricLineEnding.Arrow),
            GlyphItem("<━", "GeometricOpenArrowhead", GeometricLineEnding.OpenArrow),
            GlyphItem("Т━", "GeometricCallout", GeometricLineEnding.Callout)), "LineStartPicker");
        // The picker's accessible name comes from the first key and its tooltip from the second.
        StyleGlyphPicker(LineStartPicker, "GeometricLineStartPart", "GeometricStartArrow");
        // The start and end pickers share one SelectionChanged handler.
        LineStartPicker.SelectionChanged += OnLineEndingChanged;

        LineStylePicker = Register(scope, Picker("LineStyle",
            GlyphItem("━━━━", "GeometricLineSolid", GeometricLineStyle.Solid),
            GlyphItem("━ ━", "GeometricLineDashed", GeometricLineStyle.Dashed),
            GlyphItem("• • •", "GeometricLineDotted", GeometricLineStyle.Dotted)), "LineStylePicker");
        // The style picker uses one key for both its accessible name and its tooltip.
        StyleGlyphPicker(LineStylePicker, "GeometricLineStyle", "GeometricLineStyle");

        LineEndPicker = Register(scope, Picker("EndEnding",
            GlyphItem("━━", "GeometricNoArrowhead", GeometricLineEnding.None),
            GlyphItem("━▶", "GeometricEndArrow", GeometricLineEnding.Arrow),
            GlyphItem("━>", "GeometricOpenArrowhead", GeometricLineEnding.OpenArrow),
            GlyphItem("━Т", "GeometricCallout", GeometricLineEnding.Callout)), "LineEndPicker");
        StyleGlyphPicker(LineEndPicker, "GeometricLineEndPart", "GeometricEndArrow");
        LineEndPicker.SelectionChanged += OnLineEndingChanged;

        var startPart = Field(Caption("GeometricLineStartPart"), LineStartPicker);
        // The column indexes 0, 1 and 2 match the three star columns, so the start, body and end
        // pickers get equal widths.
        Grid.SetColumn(startPart, 0);
        var bodyPart = Field(Caption("GeometricLineBodyPart"), LineStylePicker);
        Grid.SetColumn(bodyPart, 1);
        var endPart = Field(Caption("GeometricLineEndPart"), LineEndPicker);
        Grid.SetColumn(endPart, 2);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            ColumnSpacing = 4,
            Children = { startPart, bodyPart, endPart }
        };
    }

    private Control BuildRoughness(INameScope scope)
    {
        // With a range of 0 to 2, a tick of 1 and snapping on, the slider can only rest on 0, 1 or
        // 2.
        RoughnessSlider = Register(scope, new Slider
        {
            Minimum = 0,
            Maximum = 2,
            TickFrequency = 1,
            SmallChange = 1,
            LargeChange = 1,
            IsSnapToTickEnabled = true
        }, "RoughnessSlider");
        // The reset default for this slider is set to 0.
        SliderReset.SetDefaultValue(RoughnessSlider, 0d);
        // The binding is OneWay, so moving the slider does not write to Roughness through it. The
        // release and lost-focus handlers below are the other hooks attached to the slider.
        RoughnessSlider.Bind(RangeBase.ValueProperty, new ReflectionBinding("Roughness") { Mode = BindingMode.OneWay });
        RoughnessSlider.PointerReleased += OnRoughnessSliderReleased;
        // LostFocus is attached as a routed event through AddHandler rather than a CLR event.
        RoughnessSlider.AddHandler(InputElement.LostFocusEvent, new EventHandler<RoutedEventArgs>(OnRoughnessSliderLostFocus));

        var value = new Label();
        value.Classes.Add("Caption");
        value.Classes.Add("Muted");
        Grid.SetColumn(value, 1);
        // The label reads the slider's own Value instead of the data, so it tracks the thumb as it
        // moves. F0 shows 1 as "1".
        value.Bind(ContentControl.ContentProperty, new ReflectionBinding("Value") { Source = RoughnessSlider, StringFormat = "{0:F0}" });

        return Field(CaptionRow(Caption("GeometricLineRoughness"), value), RoughnessSlider);
    }

    private Control BuildCurveReset()
    {
        // The hint fills the star column and the reset button sits in the Auto column to its
        // right.
        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(hint, 0);
        Resource(hint, TextBlock.TextProperty, "GeometricCurveHint");
        // The foreground also comes from a resource, so the hint's colour follows the MutedColor
        // resource.
        Resource(hint, TextBlock.ForegroundProperty, "MutedColor");

        var reset = new Button { MinHeight = 36 };
        Grid.SetColumn(reset, 1);
        Resource(reset, ContentControl.ContentProperty, "GeometricCurveReset");
        Resource(reset, AutomationProperties.NameProperty, "GeometricCurveReset");
        // The reset button is enabled only while HasCurve is true.
        reset.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("HasCurve"));
        reset.Click += OnResetCurveClick;

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Children = { hint, reset }
        };
    }

    private Control BuildCallout(INameScope scope)
    {
        // The whole callout block is shown only while HasCallout is true. The start and end text
        // fields inside it are gated again by their own flags.
        var callout = VisibleWhen(new StackPanel { Spacing = 8 }, "HasCallout");

        callout.Children.Add(VisibleWhen(
            Field(Caption("GeometricStartCalloutText"), CalloutTextBox("StartCalloutText")),
            "HasStartCallout"));
        callout.Children.Add(VisibleWhen(
            Field(Caption("GeometricEndCalloutText"), CalloutTextBox("EndCalloutText")),
            "HasEndCallout"));

        // No items are added here; selection is bound two-way to CalloutFontFamily through
        // SelectedItem rather than SelectedValue.
        CalloutFontFamilyPicker = Register(scope, new ComboBox(), "CalloutFontFamilyPicker");
        CalloutFontFamilyPicker.Bind(SelectingItemsControl.SelectedItemProperty,
            new ReflectionBinding("CalloutFontFamily") { Mode = BindingMode.TwoWay });
        callout.Children.Add(Field(Caption("FontFamily"), CalloutFontFamilyPicker));

        // Font size cannot go below 1.
        var sizeBox = new NumericUpDown { Minimum = 1, Increment = 1 };
        sizeBox.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("CalloutFontSize") { Mode = BindingMode.TwoWay });
        callout.Children.Add(Field(CaptionRow(Caption("FontSize"), ValueLabel("CalloutFontSize", "{0:F0}")), sizeBox));

        callout.Children.Add(Toggle("Bold", "CalloutIsBold"));

        // Weight is limited to 100 through 900 in steps of 100.
        var weightBox = new NumericUpDown { Minimum = 100, Maximum = 900, Increment = 100 };
        weightBox.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("CalloutFontWeight") { Mode = BindingMode.TwoWay });
        callout.Children.Add(Field(Caption("FontWeight"), weightBox));

        var colorPicker = new ColorPicker();
        BindColor(colorPicker, "CalloutColorHex", BindingMode.TwoWay);
        callout.Children.Add(Field(Caption("Color"), colorPicker));

        return callout;
    }

    private Control BuildCornerRadius(INameScope scope)
    {
        // The separator is inside this section, so it hides and shows with it.
        CornerRadiusSection = Register(scope, new StackPanel { Spacing = 4, IsVisible = false }, "CornerRadiusSection");

        // The radius is a fraction from 0 to 0.5. Its label formats with P0, so 0.25 shows as a
        // whole percentage, "25%" in the en-US culture.
        CornerRadiusSlider = Register(scope, new Slider { Minimum = 0, Maximum = 0.5 }, "CornerRadiusSlider");
        // This binding uses the property's default mode.
        CornerRadiusSlider.Bind(RangeBase.ValueProperty, new ReflectionBinding("CornerRadius"));
        CornerRadiusSlider.TickFrequency = 0.01;
        CornerRadiusSlider.SmallChange = 0.01;
        CornerRadiusSlider.LargeChange = 0.05;

        CornerRadiusSection.Children.Add(new Separator());
        CornerRadiusSection.Children.Add(CaptionRow(Caption("GeometricCornerRadius"), ValueLabel("CornerRadius", "{0:P0}")));
        CornerRadiusSection.Children.Add(CornerRadiusSlider);

        return CornerRadiusSection;
    }

    private Control BuildShadow(INameScope scope)
    {
        // Empty On and Off content leaves only the switch itself, with the caption placed beside
        // it.
        ShadowToggle = Register(scope, new ToggleSwitch { OnContent = "", OffContent = "" }, "ShadowToggle");
        ShadowToggle.IsCheckedChanged += OnShadowToggleChanged;

        var shadowCaption = Caption("GeometricShadow");
        shadowCaption.VerticalAlignment = VerticalAlignment.Center;

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { ShadowToggle, shadowCaption }
        };

        // The shadow settings start hidden, and nothing in this method shows them.
        ShadowSettings = Register(scope, new StackPanel { IsVisible = false, Spacing = 12 }, "ShadowSettings");

        // The shadow colour picker gets no binding here, unlike the other colour pickers, and is
        // registered so it can be reached by name.
        ShadowColorPicker = Register(scope, new ColorPicker { HorizontalAlignment = HorizontalAlignment.Left }, "ShadowColorPicker");
        ShadowSettings.Children.Add(Field(Caption("GeometricShadowColor"), ShadowColorPicker));

        var blurBox = new NumericUpDown { Minimum = 0, Increment = 1 };
        blurBox.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("ShadowBlur") { Mode = BindingMode.TwoWay });
        // Blur cannot go below 0. The label appends a unit, so 4 shows as "4 px".
        ShadowSettings.Children.Add(Field(CaptionRow(Caption("GeometricShadowBlur"), ValueLabel("ShadowBlur", "{0:F0} px")), blurBox));

        // The offset boxes have no minimum, so negative X and Y shadow offsets are allowed.
        var dxBox = new NumericUpDown { Increment = 1 };
        dxBox.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("ShadowDx") { Mode = BindingMode.TwoWay });
        ShadowSettings.Children.Add(Field(CaptionRow(Caption("GeometricShadowDx"), ValueLabel("ShadowDx", "{0:F0} px")), dxBox));

        var dyBox = new NumericUpDown { Increment = 1 };
        dyBox.Bind(NumericUpDown.ValueProperty, new ReflectionBinding("ShadowDy") { Mode = BindingMode.TwoWay });
        ShadowSettings.Children.Add(Field(CaptionRow(Caption("GeometricShadowDy"), ValueLabel("ShadowDy", "{0:F0} px")), dyBox));

        return new StackPanel { Spacing = 8, Children = { header, ShadowSettings } };
    }

    /// <summary>
    /// Register sets Name and records the control in the scope under the same string, then returns
    /// the control so it can be assigned inline.
    /// </summary>
    private static T Register<T>(INameScope scope, T control, string name) where T : StyledElement
    {
        control.Name = name;
        scope.Register(name, control);
        return control;
    }

    /// <summary>
    /// The property is bound to the resource observable for the key, so it updates whenever the
    /// resource lookup changes. The control is returned for chaining.
    /// </summary>
    private static T Resource<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }

    /// <summary>
    /// IsVisible is bound to a boolean path on the inherited DataContext.
    /// </summary>
    private static T VisibleWhen<T>(T control, string path) where T : Control
    {
        control.Bind(Visual.IsVisibleProperty, new ReflectionBinding(path));
        return control;
    }

    /// <summary>
    /// Caption builds a caption-styled label whose text comes from a resource key, not a data path.
    /// </summary>
    private static Label Caption(string key)
    {
        var label = new Label();
        label.Classes.Add("Caption");
        return Resource(label, ContentControl.ContentProperty, key);
    }

    /// <summary>
    /// ValueLabel places itself in column 1, so CaptionRow only needs to set the caption's column.
    /// </summary>
    private static Label ValueLabel(string path, string format)
    {
        var label = new Label();
        label.Classes.Add("Caption");
        label.Classes.Add("Muted");
        Grid.SetColumn(label, 1);
        label.Bind(ContentControl.ContentProperty, new ReflectionBinding(path) { StringFormat = format });
        return label;
    }

    /// <summary>
    /// CaptionRow changes the caption's Grid.Column to 0 before adding both labels to a
    /// star-and-Auto grid.
    /// </summary>
    private static Grid CaptionRow(Label caption, Label value)
    {
        Grid.SetColumn(caption, 0);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { caption, value }
        };
    }

    /// <summary>
    /// Field stacks its children vertically with 4 spacing, in the order they are passed.
    /// </summary>
    private static StackPanel Field(params Control[] children)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.AddRange(children);
        return panel;
    }

    private static void BindColor(ColorPicker picker, string path, BindingMode mode)
    {
        // The ColorHex converter is used for every colour binding; the mode is chosen by the
        // caller.
        picker.Bind(ColorView.ColorProperty, new ReflectionBinding(path) { Mode = mode, Converter = DomainConverters.ColorHex });
        picker.HorizontalAlignment = HorizontalAlignment.Left;
    }

    private static CheckBox Toggle(string key, string path)
    {
        // The check box content comes from a resource, and its IsChecked is bound two-way to the
        // data path.
        var checkBox = new CheckBox { MinHeight = 44, VerticalContentAlignment = VerticalAlignment.Center };
        Resource(checkBox, ContentControl.ContentProperty, key);
        checkBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding(path) { Mode = BindingMode.TwoWay });
        return checkBox;
    }

    private static TextBox CalloutTextBox(string path)
    {
        // The text box accepts Return and wraps, so callout text can span several lines.
        var textBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64 };
        textBox.Bind(TextBox.TextProperty, new ReflectionBinding(path) { Mode = BindingMode.TwoWay });
        return textBox;
    }

    private static ComboBox Picker(string path, params ComboBoxItem[] items)
    {
        var picker = new ComboBox();
        // SelectedValue is bound two-way to the path, and SelectedValueBinding makes it read each
        // item's Tag. The data therefore holds the Tag value, not the ComboBoxItem.
        picker.Bind(SelectingItemsControl.SelectedValueProperty, new ReflectionBinding(path) { Mode = BindingMode.TwoWay });
        picker.SelectedValueBinding = new ReflectionBinding("Tag");
        foreach (var item in items)
            picker.Items.Add(item);
        return picker;
    }

    /// <summary>
    /// StyleGlyphPicker sets a 44 minimum height, centres the content, and takes the accessible
    /// name and tooltip from two resource keys.
    /// </summary>
    private static void StyleGlyphPicker(ComboBox picker, string nameKey, string tipKey)
    {
        picker.MinHeight = 44;
        picker.HorizontalContentAlignment = HorizontalAlignment.Center;
        Resource(picker, AutomationProperties.NameProperty, nameKey);
        Resource(picker, ToolTip.TipProperty, tipKey);
    }

    private static ComboBoxItem OptionItem(string key, object tag)
    {
        // OptionItem text comes from a resource while Tag carries the value that Picker writes
        // back.
        var item = new ComboBoxItem { Tag = tag };
        return Resource(item, ContentControl.ContentProperty, key);
    }

    private static ComboBoxItem GlyphItem(string glyph, string key, object tag)
    {
        // GlyphItem shows fixed glyph text and takes its accessible name and tooltip from the same
        // resource key.
        var item = new ComboBoxItem
        {
            Content = glyph,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Tag = tag
        };
        Resource(item, AutomationProperties.NameProperty, key);
        Resource(item, ToolTip.TipProperty, key);
        return item;
    }
}
