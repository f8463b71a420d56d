/*
 * Builds, in code, the visual trees used as templates by the bar's controls: a check box with a
 * square and check glyph beside its content, a rounded color swatch over a checkered backdrop, and
 * a plain content presenter. Each builder creates new controls on every call and returns the root.
 * The check box and content presenter builders register their named parts in the name scope passed
 * in, so those parts can be found by name; the swatch builder takes no scope. Most visual values
 * come from theme resources or from template bindings to the templated control rather than from
 * constants here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace CallaVia.Studio.Controls.Layout;

public partial class ToolOptionsBar : UserControl
{
    /// <summary>
    /// Loads the markup paired with this class into the given instance; it is static and acts on
    /// the parameter, not on this.
    /// </summary>
    private static void InitializeComponent(ToolOptionsBar parent)
    {
        AvaloniaXamlLoader.Load(parent);
    }

    private static Control BuildCheckBoxTemplate(INameScope nameScope)
    {
        // Two columns: a fixed 16-pixel column for the box and a star column that takes the rest
        // of the width for the content.
        var rootGrid = new Grid
        {
            Name = "RootGrid",
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(16, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            }
        };
        // The registered string matches the Name property, so a lookup by name in the scope and a
        // style selector on the name both reach the same element.
        nameScope.Register("RootGrid", rootGrid);

        var border = new Border { Name = "PART_Border" };
        nameScope.Register("PART_Border", border);
        // Spanning both columns lets the background and border brush cover the box and the label
        // together.
        Grid.SetColumnSpan(border, 2);
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        rootGrid.Children.Add(border);

        var checkGrid = new Grid { VerticalAlignment = VerticalAlignment.Top };
        // Height follows the CheckBoxMinHeight resource and updates when it changes. Top alignment
        // keeps the box level with the first line when wrapped content is taller.
        checkGrid.Bind(Layoutable.HeightProperty, checkGrid.GetResourceObservable("CheckBoxMinHeight"));
        rootGrid.Children.Add(checkGrid);

        var normalRectangle = new Border
        {
            Name = "NormalRectangle",
            Width = 16,
            Height = 16,
            UseLayoutRounding = false
        };
        nameScope.Register("NormalRectangle", normalRectangle);
        // The unchecked look sits at template priority, so the theme's checked and pointer-over
        // styles can replace it.
        normalRectangle.Bind(Border.BorderBrushProperty, normalRectangle.GetResourceObservable("CheckBoxCheckBackgroundStrokeUnchecked"), BindingPriority.Template);
        normalRectangle.Bind(Border.BackgroundProperty, normalRectangle.GetResourceObservable("CheckBoxCheckBackgroundFillUnchecked"), BindingPriority.Template);
        // Without an explicit priority this binding is a local value, so unlike the two above it
        // outranks style setters.
        normalRectangle.Bind(Border.BorderThicknessProperty, normalRectangle.GetResourceObservable("CheckBoxBorderThemeThickness"));
        normalRectangle.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        checkGrid.Children.Add(normalRectangle);

        // The viewbox scales its panel to fit the check area. The empty 16-by-16 panel added next
        // gives the glyph a fixed 16-unit frame to scale within.
        var viewbox = new Viewbox { UseLayoutRounding = false };
        checkGrid.Children.Add(viewbox);

        var glyphPanel = new Panel();
        viewbox.Child = glyphPanel;
        glyphPanel.Children.Add(new Panel { Width = 16, Height = 16 });

        // The glyph starts fully transparent at template priority; the theme's checked style makes
        // the check visible. Left-to-right flow keeps it from mirroring in right-to-left layouts.
        var checkGlyph = new Avalonia.Controls.Shapes.Path
        {
            Name = "CheckGlyph",
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight
        };
        nameScope.Register("CheckGlyph", checkGlyph);
        checkGlyph.SetValue(Visual.OpacityProperty, 0d, BindingPriority.Template);
        checkGlyph.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, checkGlyph.GetResourceObservable("CheckBoxCheckGlyphForegroundUnchecked"), BindingPriority.Template);
        glyphPanel.Children.Add(checkGlyph);

        var contentPresenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            TextWrapping = TextWrapping.Wrap
        };
        nameScope.Register("PART_ContentPresenter", contentPresenter);
        Grid.SetColumn(contentPresenter, 1);
        contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        // The control's Padding becomes the presenter's margin, which sets the gap between the box
        // and the label.
        contentPresenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        contentPresenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        contentPresenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        rootGrid.Children.Add(contentPresenter);

        return rootGrid;
    }

    /// <summary>
    /// Builds a swatch from two borders with matching 8-unit corners. The checkered brush shows
    /// through wherever the color is transparent or partly transparent.
    /// </summary>
    private static Control BuildColorPreviewTemplate()
    {
        var checkeredBorder = new Border { CornerRadius = new CornerRadius(8) };
        checkeredBorder.Bind(Border.BackgroundProperty, checkeredBorder.GetResourceObservable("ColorControlCheckeredBackgroundBrush"));

        var colorFill = new Border { CornerRadius = new CornerRadius(8) };
        // Color comes from the nearest ColorPicker ancestor; without one the binding finds no
        // source and the fill stays empty. A brush has no tree to search from, so the fill binds.
        colorFill.Bind(Border.BackgroundProperty, new ReflectionBinding("Color")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ColorPicker)
            },
            Converter = new Avalonia.Controls.Converters.ToBrushConverter()
        });

        // The color fill is the child, so it is drawn over the checkered background.
        checkeredBorder.Child = colorFill;

        return checkeredBorder;
    }

    /// <summary>
    /// The presenter stretches its content to fill the control and rounds its corners by 8 units.
    /// Content and content template come from the templated control through template bindings.
    /// </summary>
    private static Control BuildContentPresenterTemplate(INameScope nameScope)
    {
        var contentPresenter = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            CornerRadius = new CornerRadius(8)
        };
        nameScope.Register("PART_ContentPresenter", contentPresenter);
        contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));

        return contentPresenter;
    }
}
