using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;
using CallaVia.Studio.Converters;

namespace CallaVia.Studio.Controls;

public partial class StudioModeToolbar : UserControl
{
    private static FuncTemplate<Panel?> CreateColorPanelTemplate() => new(() => new WrapPanel());

    private static FuncDataTemplate<Color> CreateColorButtonTemplate() => new((color, _) =>
    {
        var button = new Button();
        button.Classes.Add("color-button-wrapper");
        // A template item's DataContext is the colour itself, so the command is looked up on the
        // DataContext of the nearest enclosing UserControl.
        button.Bind(Button.CommandProperty, CreateToolbarBinding("SetColorCommand"));
        // An empty binding passes the item's own Color as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var swatch = new Border();
        button.Content = swatch;
        swatch.Classes.Add("color-button");
        swatch.Bind(Border.WidthProperty,
            CreateSelectedColorBinding(ToolbarSelectedColorSizeConverter.Instance));
        swatch.Bind(Border.HeightProperty,
            CreateSelectedColorBinding(ToolbarSelectedColorSizeConverter.Instance));
        swatch.Bind(Border.CornerRadiusProperty,
            CreateSelectedColorBinding(ToolbarSelectedColorCornerRadiusConverter.Instance));
        // The fill is set once from the item colour and does not follow later changes.
        swatch.Background = new SolidColorBrush(color);

        return button;
    });

    // Combines the item's own colour with the toolbar's currently selected colour.
    private static MultiBinding CreateSelectedColorBinding(IMultiValueConverter converter) => new()
    {
        Converter = converter,
        Bindings =
        {
            new Binding(),
            CreateToolbarBinding("SelectedColor"),
        },
    };

    /// <summary>
    /// Binds through the ancestor's DataContext rather than the ancestor itself, so the property
    /// path has to name a view-model member. The logical tree leads out of the flyout's popup to
    /// the toolbar; the visual tree ends at the popup.
    /// </summary>
    private static Binding CreateToolbarBinding(string property) => new($"DataContext.{property}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(UserControl),
            Tree = TreeType.Logical,
        },
    };
}
