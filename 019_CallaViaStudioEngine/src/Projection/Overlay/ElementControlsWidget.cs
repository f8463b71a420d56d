/*
 * Adapts an ElementControlsSnapshot to the overlay widget interfaces. A 416×196 widget is shown
 * only while element controls exist and the radial drawing menu is hidden. It delegates drawing to
 * ElementControlsPainter and reports one centre position derived from the model.
 */
using SkiaSharp;
using CallaVia.Studio.Domain.Projection;

namespace CallaVia.Studio.Engine.Projection.Overlay;

internal sealed class ElementControlsWidget : IPositionedOverlayWidget
{
    private readonly ElementControlsPainter _painter = new();

    public int Width => 416;
    public int Height => 196;
    public OverlayBandRegion Region => OverlayBandRegion.Center;

    /// <summary>
    /// Hidden while the radial drawing menu is open, even if a model is present.
    /// </summary>
    public bool IsVisible(ProjectionOverlaySnapshot snapshot) =>
        snapshot.ElementControls != null && !snapshot.ShowRadialDrawingMenu;

    public int GetVersion(ProjectionOverlaySnapshot snapshot)
    {
        // The version is the model's own hash, and 0 when there is no model.
        return snapshot.ElementControls?.GetHashCode() ?? 0;
    }

    public void Draw(SKCanvas canvas, ProjectionOverlaySnapshot snapshot)
    {
        ElementControlsSnapshot? model = snapshot.ElementControls;
        if (model != null)
            _painter.Draw(canvas, model);
    }

    /// <summary>
    /// Reports a single position when visible and none otherwise.
    /// </summary>
    public int GetPositionCount(ProjectionOverlaySnapshot snapshot)
    {
        return IsVisible(snapshot) ? 1 : 0;
    }

    public bool TryGetNormalizedCenter(
        ProjectionOverlaySnapshot snapshot,
        int index,
        out float x,
        out float y)
    {
        ElementControlsSnapshot? model = snapshot.ElementControls;
        // The centre is the model's X and Y plus half its size. Outputs are 0 without a model.
        // Only index 0 of a visible widget returns true.
        x = model == null ? 0 : model.X + model.Width / 2f;
        y = model == null ? 0 : model.Y + model.Height / 2f;
        return index == 0 && IsVisible(snapshot);
    }

    public void Dispose() => _painter.Dispose();
}
