// Stand-in for the Veldrid GPU surface renderer, which is not in the tree: it takes the surface settings and draws only the background.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Exposes its surface settings as styled properties so markup can set or bind them; of these, only
/// the background colour and transparency affect drawing.
/// </summary>
public sealed class VeldridSurface3DControl : Control
{
    public static readonly StyledProperty<string?> FormulaProperty =
        AvaloniaProperty.Register<VeldridSurface3DControl, string?>(nameof(Formula));

    public static readonly StyledProperty<int> GridResolutionProperty =
        AvaloniaProperty.Register<VeldridSurface3DControl, int>(nameof(GridResolution), 50);

    public static readonly StyledProperty<double> GridWorldSizeProperty =
        AvaloniaProperty.Register<VeldridSurface3DControl, double>(nameof(GridWorldSize), 10);

    /// <summary>
    /// BaseColor and BackgroundColor register no default value, so they start as default(Color),
    /// with all four channels zero.
    /// </summary>
    public static readonly StyledProperty<Color> BaseColorProperty =
        AvaloniaProperty.Register<VeldridSurface3DControl, Color>(nameof(BaseColor));

    public static readonly StyledProperty<Color> BackgroundColorProperty =
        AvaloniaProperty.Register<VeldridSurface3DControl, Color>(nameof(BackgroundColor));

    public static readonly StyledProperty<bool> TransparentBackgroundProperty =
        AvaloniaProperty.Register<VeldridSurface3DControl, bool>(nameof(TransparentBackground));

    /// <summary>
    /// AffectsRender makes a change to either of these two properties invalidate the visual, so
    /// Render runs again with the new colour or transparency; the other properties get no redraw
    /// from this registration.
    /// </summary>
    static VeldridSurface3DControl() =>
        AffectsRender<VeldridSurface3DControl>(BackgroundColorProperty, TransparentBackgroundProperty);

    public string? Formula { get => GetValue(FormulaProperty); set => SetValue(FormulaProperty, value); }
    public int GridResolution { get => GetValue(GridResolutionProperty); set => SetValue(GridResolutionProperty, value); }
    public double GridWorldSize { get => GetValue(GridWorldSizeProperty); set => SetValue(GridWorldSizeProperty, value); }
    public Color BaseColor { get => GetValue(BaseColorProperty); set => SetValue(BaseColorProperty, value); }
    public Color BackgroundColor { get => GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
    public bool TransparentBackground { get => GetValue(TransparentBackgroundProperty); set => SetValue(TransparentBackgroundProperty, value); }

    /// <summary>
    /// Fills the control's whole area, from its local origin to Bounds.Size, with a new brush of
    /// BackgroundColor; when TransparentBackground is true, nothing is drawn.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        if (!TransparentBackground)
            context.FillRectangle(new SolidColorBrush(BackgroundColor), new Rect(Bounds.Size));
    }
}
