/*
 * Checks whether an image element's image map, when it uses the source scale, can be carried over
 * as a plain zoom-and-offset view. On success it packs the zoom, offsets and control visibility
 * into a JpresMapView. TryCreate turns down elements with other properties, a disabled map or
 * unsupported geometry. It also turns down bounds or zoom values that cannot be represented, and
 * frames whose two inset calculations disagree.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Rendering;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal readonly record struct JpresMapView(
    double ZoomFactor, double ViewportX, double ViewportY, bool ShowControls);
internal static class JpresMapProjection
{
    internal static bool TryCreate(SceneElement source, out JpresMapView view)
    {
        // The out value stays default on every false return, so callers must not read it unless
        // the method returns true.
        view = default;
        if (source.Properties is not ImageProperties image ||
            !image.EnableImageMap ||
            !image.ImageMapUseSourceScale ||
            JpresVisualFallback.HasUnsupportedGeometry(source))
        {
            return false;
        }
        var bounds = source.Bounds;
        // Bounds must be finite with positive size, and the zoom must lie within 1e-6..1e6.
        if (!double.IsFinite(bounds.X) || !double.IsFinite(bounds.Y) ||
            !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height) ||
            bounds.Width <= 0.0 || bounds.Height <= 0.0 ||
            !double.IsFinite(image.CurrentZoom) ||
            image.CurrentZoom is < 1e-6 or > 1e6 ||
            !double.IsFinite(image.OffsetX) || !double.IsFinite(image.OffsetY))
        {
            return false;
        }
        var libreInsets = ImageFrameMath.ResolveInsets(image, bounds);
        // Coordinates are normalized to a 1920x1080 canvas, so X 960 becomes 0.5 and Height 540
        // becomes 0.5.
        var jpresInsets = ImageFrameMath.WidgetChromeInsets(
            bounds.X / 1920d, bounds.Width / 1920d,
            bounds.Height / 1080d, image.ImageMapShowControls);
        // Only the left and right insets are compared, with a tolerance of 1e-9. Any difference
        // means the frame cannot be carried over this way.
        if (Math.Abs(libreInsets.Left - jpresInsets.Left) > 1e-9 ||
            Math.Abs(libreInsets.Right - jpresInsets.Right) > 1e-9)
        {
            return false;
        }
        view = new JpresMapView(image.CurrentZoom, image.OffsetX,
            image.OffsetY, image.ImageMapShowControls);
        return true;
    }
}
