/*
 * Shows the next slide as a 320×180 panel in the right band. A black backdrop is drawn first, then
 * the snapshot's BGRA pixels scaled with linear filtering, then an optional centred label drawn in
 * difference blend. The decoded image is cached and rebuilt only when NextSlideSeq changes. It is
 * dropped when the pixels are missing or too short.
 */
using System;
using SkiaSharp;
using CallaVia.Studio.Domain.Projection;

namespace CallaVia.Studio.Engine.Projection.Overlay;

/// <summary>右侧的下一张幻灯片预览（320×180）：黑底上绘制快照中的预览像素，
/// 并叠加居中的序号标签。</summary>
internal sealed class NextSlidePreviewWidget : IOverlayWidget
{
    private const int PreviewW = 320;
    private const int PreviewH = 180;

    private SKPaint? _placeholderPaint;
    /// <summary>
    /// Created in the field initializer rather than lazily, so it is not rebuilt after Dispose. Its
    /// faint white in difference blend shifts the colours underneath it.
    /// </summary>
    private readonly SKPaint _counterPaint = new()
    {
        Color = SKColors.White.WithAlpha(35),
        BlendMode = SKBlendMode.Difference,
        IsAntialias = true,
    };
    private readonly SKFont _counterFont = new(SKTypeface.Default, 28f, 1f, 0f);
    private SKImage? _preview;
    /// <summary>
    /// Sequence number of the cached image. It is only trusted together with a non-null _preview.
    /// </summary>
    private int _previewSeq = -1;

    public OverlayBandRegion Region => OverlayBandRegion.Right;
    public int Width => PreviewW;
    public int Height => PreviewH;

    public bool IsVisible(ProjectionOverlaySnapshot s) => s.ShowNextSlide;

    /// <summary>
    /// The label is hashed along with the sequence number, since it is drawn independently of the
    /// pixels.
    /// </summary>
    public int GetVersion(ProjectionOverlaySnapshot s) =>
        HashCode.Combine(s.ShowNextSlide, s.NextSlideSeq, s.NextSlideLabel);

    public void Draw(SKCanvas canvas, ProjectionOverlaySnapshot snapshot)
    {
        EnsureResources();

        var full = SKRect.Create(PreviewW, PreviewH);
        // The black fill stays visible wherever no preview image is available.
        canvas.DrawRect(full, _placeholderPaint!);

        if (ResolvePreview(snapshot) is { } preview)
            canvas.DrawImage(preview, full, new SKSamplingOptions(SKFilterMode.Linear), null);

        if (!string.IsNullOrWhiteSpace(snapshot.NextSlideLabel))
        {
            float textWidth = _counterFont.MeasureText(snapshot.NextSlideLabel);
            var metrics = _counterFont.Metrics;
            canvas.DrawText(
                snapshot.NextSlideLabel,
                (PreviewW - textWidth) / 2f,
                (PreviewH - metrics.Ascent - metrics.Descent) / 2f,
                _counterFont,
                _counterPaint);
        }
    }

    /// <summary>
    /// Reuses the cached image while the sequence number matches. It copies fresh pixels into a new
    /// image otherwise, disposing the old one first.
    /// </summary>
    private SKImage? ResolvePreview(ProjectionOverlaySnapshot snapshot)
    {
        var pixels = snapshot.NextSlidePixels;
        if (pixels == null)
        {
            _preview?.Dispose();
            _preview = null;
            // Records the sequence even with no pixels, so a later frame carrying pixels for a new
            // sequence forces a rebuild.
            _previewSeq = snapshot.NextSlideSeq;
            return null;
        }
        if (_preview != null && _previewSeq == snapshot.NextSlideSeq) return _preview;

        var info = new SKImageInfo(PreviewW, PreviewH, SKColorType.Bgra8888, SKAlphaType.Premul);
        // The buffer must hold at least 320 × 180 × 4 = 230400 bytes. A shorter one clears the
        // cache and shows only the black backdrop.
        if (pixels.Length < info.BytesSize)
        {
            _preview?.Dispose();
            _preview = null;
            return null;
        }

        _preview?.Dispose();
        // FromPixelCopy copies the buffer, so the cached image does not depend on the snapshot's
        // array afterward.
        _preview = SKImage.FromPixelCopy(info, pixels, info.RowBytes);
        _previewSeq = snapshot.NextSlideSeq;
        return _preview;
    }

    private void EnsureResources()
    {
        if (_placeholderPaint != null) return;
        _placeholderPaint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill };
    }

    public void Dispose()
    {
        _placeholderPaint?.Dispose();
        _counterPaint.Dispose();
        _counterFont.Dispose();
        _preview?.Dispose();
        _placeholderPaint = null;
        _preview = null;
    }
}
