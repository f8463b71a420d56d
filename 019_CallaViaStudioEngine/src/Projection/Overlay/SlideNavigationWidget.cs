/*
 * Draws two translucent dark panels side by side in a fixed 160x64 tile, with a white triangle in
 * each pointing left and right. The tile is always visible in the center band. Its paints and
 * paths are built once per instance and released in Dispose.
 */
using SkiaSharp;

namespace CallaVia.Studio.Engine.Projection.Overlay;

internal sealed class SlideNavigationWidget : IOverlayWidget
{
    private readonly SKPaint _background = new() { Color = new SKColor(0, 0, 0, 180), IsAntialias = true };
    private readonly SKPaint _arrow = new() { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPath _left = Arrow(false);
    private readonly SKPath _right = Arrow(true);

    private static SKPath Arrow(bool right)
    {
        // Mirrors x across the 160-pixel width: the left tip at 30 becomes 130 and the base at 46
        // becomes 114, so each arrow stays inside its own panel.
        static float X(float value, bool flip) => flip ? 160 - value : value;
        var path = new SKPath();
        path.MoveTo(X(46, right), 18);
        path.LineTo(X(30, right), 32);
        path.LineTo(X(46, right), 46);
        path.Close();
        return path;
    }

    public OverlayBandRegion Region => OverlayBandRegion.Center;
    public int Width => 160;
    public int Height => 64;
    public bool IsVisible(ProjectionOverlaySnapshot snapshot) => true;
    /// <summary>
    /// The content never changes, so the version stays at 0.
    /// </summary>
    public int GetVersion(ProjectionOverlaySnapshot snapshot) => 0;

    public void Draw(SKCanvas canvas, ProjectionOverlaySnapshot snapshot)
    {
        // The panels span 0 to 76 and 84 to 160, which leaves an 8-pixel gap between them.
        canvas.DrawRect(SKRect.Create(0, 0, 76, Height), _background);
        canvas.DrawRect(SKRect.Create(84, 0, 76, Height), _background);
        canvas.DrawPath(_left, _arrow);
        canvas.DrawPath(_right, _arrow);
    }

    public void Dispose()
    {
        _background.Dispose();
        _arrow.Dispose();
        _left.Dispose();
        _right.Dispose();
    }
}
