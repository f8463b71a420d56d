/*
 * Shows a right-band badge with a red dot and the snapshot's streaming text while ShowStreaming is
 * set, using the base badge drawing.
 */
using SkiaSharp;
using CallaVia.Studio.Engine.Projection.Overlay;

namespace CallaVia.Studio.Engine.Projection.Overlay;

internal sealed class StreamingStatusWidget : StatusBadgeWidget
{
    public override OverlayBandRegion Region => OverlayBandRegion.Right;
    public override int Width => 240;
    public override bool IsVisible(ProjectionOverlaySnapshot s) => s.ShowStreaming;
    protected override SKColor DotColor => new(235, 70, 70);
    protected override string? Text(ProjectionOverlaySnapshot s) => s.StreamingText;
}
