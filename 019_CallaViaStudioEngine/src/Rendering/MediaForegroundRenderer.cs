/*
 * Draws overlays above media elements: a speaker icon and a file-name label for images, and a
 * pause badge when playback is ready but not playing. UpdateLayout turns the element's properties
 * and playback snapshot into a bit set of visible parts and lays out the label. DrawOnCanvas and
 * GetContentKey only read that cached state, so UpdateLayout must run first. The label renderer
 * and its text are created lazily when a name is first shown, and they are disposed with the
 * paint.
 */
using SkiaSharp;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>Vector audio, pause and media-name overlays drawn above native frames.</summary>
public sealed class MediaForegroundRenderer : IDirectCanvasRenderer
{
    /// <summary>
    /// Bit flags combined into _mode.
    /// </summary>
    private const uint SoundIcon = 1;
    private const uint Name = 2;
    private const uint PauseIcon = 4;

    private readonly SceneElement _element;
    private readonly IMediaPlaybackSnapshotProvider? _playback;
    private readonly SKPaint _paint = new() { IsAntialias = true };
    private TextProperties? _text;
    private TextCanvasRenderer? _label;
    private string? _sourceName;
    private float _width, _height, _labelY;
    private uint _mode;

    /// <summary>
    /// Video and image elements qualify unless the overlay is hidden. An image still qualifies when
    /// its name or sound icon is enabled.
    /// </summary>
    public static bool HasAuthoredContent(ElementType type, MediaProperties properties)
        => (type is ElementType.Video or ElementType.Image)
            && (!properties.HideOverlay || type == ElementType.Image && (properties.ShowName || properties.ShowSoundIcon));

    public MediaForegroundRenderer(SceneElement element, IMediaPlaybackSnapshotProvider? playback = null)
    {
        _element = element;
        _playback = playback;
    }

    public long RenderVersion => 1;
    public bool HasVisibleContent => _mode != 0;
    public bool HasOwnerIndependentContentKey => true;

    public void UpdateLayout(SceneItemRenderContext ctx = default)
    {
        // A committed element from the context overrides the size. The label itself is always
        // bound to _element.
        var element = ctx.CommittedElement ?? _element;
        _width = (float)element.Bounds.Width;
        _height = (float)element.Bounds.Height;
        // Cleared first so that any early return leaves nothing visible.
        _mode = 0;
        if (!float.IsFinite(_width) || !float.IsFinite(_height) || _width <= 0 || _height <= 0 || element.Properties is not MediaProperties properties) return;
        if (element.Type == ElementType.Image)
        {
            if (properties.ShowSoundIcon) _mode |= SoundIcon;
            if (properties.ShowName && !string.IsNullOrEmpty(properties.SourceName)) _mode |= Name;
        }
        var snapshot = _playback?.PlaybackSnapshot ?? default;
        // The pause badge needs a ready, paused snapshot. A missing provider gives the default
        // snapshot.
        if (!properties.HideOverlay && snapshot.IsReady && !snapshot.IsPlaying) _mode |= PauseIcon;
        if ((_mode & Name) == 0) return;

        // Created once, on the first layout that shows a name, so the `_label!` uses are safe
        // whenever the Name bit is set.
        if (_text is null)
        {
            _text = new() { FontFamily = "Arial", HAlign = 0, VAlign = 1, ColorR = 255, ColorG = 255, ColorB = 255 };
            _label = new(_element, _text, true);
        }
        // The text is truncated again only when the source name changes.
        if (_sourceName != properties.SourceName)
        {
            _sourceName = properties.SourceName;
            // The name is capped at 512 UTF-16 units. It steps back one unit if the cut would
            // split a surrogate pair, then appends an ellipsis.
            int n = Math.Min(properties.SourceName.Length, 512);
            if (n < properties.SourceName.Length && n > 0 && char.IsHighSurrogate(properties.SourceName[n - 1])) n--;
            _text.Text = n == properties.SourceName.Length ? properties.SourceName : properties.SourceName[..n] + "…";
        }
        // With the icon shown, the label takes the band below the top 65%.
        _labelY = (_mode & SoundIcon) != 0 ? _height * 0.65f : 0;
        // The font is half the label band height, capped at 24 and at least 1. For a height of 100
        // with the icon, (100 - 65) / 2 = 17.5.
        _text.FontSize = Math.Max(1, Math.Min(24, (_height - _labelY) / 2));
        _label!.UpdateLayout(_width, _height - _labelY, TextContext(ctx));
    }

    /// <summary>
    /// The key changes when the visible parts, the size or the label's text key change.
    /// </summary>
    public CanvasContentKey GetContentKey(in SceneItemRenderContext context)
        => new(1,
            new(_mode, 0, false),
            new(_width, _height, 0, 0, 0, 0),
            (_mode & Name) == 0 ? default : _label!.GetContentKey(TextContext(context)).Text);

    public void DrawOnCanvas(SKCanvas canvas, float opacity, SceneItemRenderContext ctx = default)
    {
        if (_mode == 0 || !float.IsFinite(opacity) || opacity <= 0) return;
        byte alpha = (byte)Math.Clamp((int)(opacity * 255), 0, 255);
        // Save and restore keep the clip and the label translation off the caller's canvas.
        int token = canvas.Save();
        try
        {
            canvas.ClipRect(new(0, 0, _width, _height));
            if ((_mode & SoundIcon) != 0)
            {
                float bandHeight = (_mode & Name) != 0 ? _height * .65f : _height;
                // The speaker glyph is sized from r, so it scales with the band.
                float r = Math.Min(_width, bandHeight) * .42f, cx = _width / 2, cy = bandHeight / 2;
                _paint.Color = new(32, 32, 32, (byte)(alpha * .8f)); _paint.Style = SKPaintStyle.Fill;
                canvas.DrawCircle(cx, cy, r, _paint);
                _paint.Color = new(255, 255, 255, alpha);
                canvas.DrawOval(cx - r * .25f, cy + r * .30f, r * .23f, r * .16f, _paint);
                canvas.DrawRect(cx - r * .05f, cy - r * .5f, r * .10f, r * .8f, _paint);
                canvas.DrawRect(cx, cy - r * .5f, r * .45f, r * .17f, _paint);
            }
            if ((_mode & PauseIcon) != 0)
            {
                float r = Math.Min(_width, _height) * .2f, cx = _width / 2, cy = _height / 2;
                _paint.Color = new(32, 32, 32, (byte)(alpha * .65f)); _paint.Style = SKPaintStyle.Fill;
                canvas.DrawCircle(cx, cy, r, _paint);
                _paint.Color = new(255, 255, 255, alpha);
                canvas.DrawRect(cx - r * .4f, cy - r * .5f, r * .25f, r, _paint);
                canvas.DrawRect(cx + r * .15f, cy - r * .5f, r * .25f, r, _paint);
            }
            if ((_mode & Name) != 0)
            {
                // Moves the origin to the label band laid out earlier.
                canvas.Translate(0, _labelY);
                _label!.DrawOnCanvas(canvas, opacity, TextContext(ctx));
            }
        }
        finally { canvas.RestoreToCount(token); }
    }

    public void Dispose()
    {
        _label?.Dispose();
        _paint.Dispose();
    }

    /// <summary>
    /// The committed element is cleared so the label lays out against its own element.
    /// </summary>
    private static SceneItemRenderContext TextContext(SceneItemRenderContext context)
    {
        return context with { CommittedElement = null };
    }
}
