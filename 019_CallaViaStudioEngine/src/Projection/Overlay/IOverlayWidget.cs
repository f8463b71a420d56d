/*
 * Defines overlay widgets placed in a band region with a width and height. Each decides
 * visibility, reports a version and draws onto a canvas from a ProjectionOverlaySnapshot.
 * Positioned widgets also expose a count of positions and a normalized center for each index.
 */
using SkiaSharp;

namespace CallaVia.Studio.Engine.Projection.Overlay;

internal enum OverlayBandRegion
{
    Left,
    Center,
    Right,
    BandTwo,
}

internal interface IOverlayWidget : IDisposable
{
    OverlayBandRegion Region { get; }

    int Width { get; }

    int Height { get; }

    bool IsVisible(ProjectionOverlaySnapshot snapshot);

    int GetVersion(ProjectionOverlaySnapshot snapshot);

    void Draw(SKCanvas canvas, ProjectionOverlaySnapshot snapshot);
}

internal interface IPositionedOverlayWidget : IOverlayWidget, IDisposable
{
    int GetPositionCount(ProjectionOverlaySnapshot snapshot);

    bool TryGetNormalizedCenter(
        ProjectionOverlaySnapshot snapshot,
        int positionIndex,
        out float normalizedX,
        out float normalizedY);
}
