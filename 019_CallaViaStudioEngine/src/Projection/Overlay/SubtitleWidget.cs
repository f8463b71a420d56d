/*
 * Renders subtitles as a caption box anchored to the bottom of a 1600x360 tile in the center band.
 * Text is laid out with fixed Arial 48 settings and cached per subtitle version. Draw shrinks tall
 * layouts to fit within the padding and centers the text over a translucent black box that grows
 * upward from the bottom. ResolveBounds computes where that tile lands in a viewport.
 */
using SkiaSharp;

namespace CallaVia.Studio.Engine.Projection.Overlay;

internal sealed class SubtitleWidget : IOverlayWidget
{
    private const float DefaultFontSize = 48f;
    private const float DefaultLineHeight = 1.25f;
    private const int HorizontalPadding = 32;
    private const int VerticalPadding = 20;

    private readonly SKPaint _background = new() { IsAntialias = true, Color = new SKColor(0, 0, 0, 200) };
    private readonly SKPaint _foreground = new() { IsAntialias = true, Color = SKColors.White };
    private TeleprompterTextLayout? _layout;
    private int _layoutVersion = -1;
    private bool _disposed;

    public OverlayBandRegion Region => OverlayBandRegion.Center;
    public int Width => 1600;
    public int Height => 360;
    internal int LayoutBuildCount { get; private set; }

    public static SKRect ResolveBounds(int viewportWidth, int viewportHeight, float scaleMultiplier = 1f)
    {
        // Scale fits a 1920x1080 reference and is multiplied by a multiplier clamped to 0.1–4,
        // with non-finite values treated as 1.
        float scale = Math.Min(viewportWidth / 1920f, viewportHeight / 1080f) * (float.IsFinite(scaleMultiplier) ? Math.Clamp(scaleMultiplier, 0.1f, 4f) : 1f);
        // This caps the scale so a 1600x408 block (the tile plus a 48-pixel bottom margin) fits;
        // 1920x1080 at multiplier 1 gives the rect (160, 672, 1600, 360).
        scale = Math.Min(scale, Math.Min(viewportWidth / 1600f, viewportHeight / 408f));
        return SKRect.Create((viewportWidth - 1600 * scale) / 2f, viewportHeight - 408 * scale, 1600 * scale, 360 * scale);
    }

    public bool IsVisible(ProjectionOverlaySnapshot snapshot) => !string.IsNullOrWhiteSpace(snapshot.SubtitleText);

    public int GetVersion(ProjectionOverlaySnapshot snapshot) => snapshot.SubtitleVersion;

    public void Draw(SKCanvas canvas, ProjectionOverlaySnapshot snapshot)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsVisible(snapshot)) return;
        // Rebuilds are keyed on SubtitleVersion alone, and LayoutBuildCount counts them.
        if (_layout is null || _layoutVersion != snapshot.SubtitleVersion)
        {
            _layout?.Dispose(); _layout = null;
            _layout = new TeleprompterTextLayout(snapshot.SubtitleText, "Arial", DefaultFontSize, Width - HorizontalPadding * 2, DefaultLineHeight, rightToLeft: snapshot.SubtitleRightToLeft);
            _layoutVersion = snapshot.SubtitleVersion;
            LayoutBuildCount++;
        }
        // Text is shrunk to fit the 320-pixel inner height and is never enlarged; TotalHeight 640
        // gives a scale of 0.5, and Max(1, …) keeps empty layouts from dividing by zero.
        float scale = Math.Min(1, (Height - VerticalPadding * 2) / Math.Max(1, _layout.TotalHeight));
        float renderedHeight = _layout.TotalHeight * scale + VerticalPadding * 2;
        // The box hugs the bottom: TotalHeight 120 at scale 1 gives a rendered height of 160 and a
        // top of 200.
        float top = Height - renderedHeight;
        int restoreCount = canvas.Save();
        try
        {
            canvas.ClipRect(SKRect.Create(Width, Height), SKClipOperation.Intersect, false);
            canvas.DrawRect(SKRect.Create(0, top, Width, renderedHeight), _background);
            // This centers the scaled 1536-pixel text column; at scale 0.5 the column starts at
            // x=416.
            canvas.Translate((Width - (Width - HorizontalPadding * 2) * scale) / 2, top + VerticalPadding);
            canvas.Scale(scale);
            _layout.Draw(canvas, _foreground, 0, _layout.TotalHeight, "Center");
        }
        finally { canvas.RestoreToCount(restoreCount); }
    }

    public void Dispose()
    {
        // Repeated calls are ignored, and Draw after disposal throws.
        if (_disposed) return;
        _disposed = true;
        _layout?.Dispose();
        _background.Dispose();
        _foreground.Dispose();
    }
}
