/*
 * Draws a teleprompter: a background fill plus text laid out to the padded widget width, shifted
 * so the current reading position sits 35% down the view. Configure applies settings and size. It
 * advances the version on any visible change, recolors the paints when paint settings change, and
 * drops the cached layout when layout inputs change. GetTextOffset rebuilds the layout lazily and
 * maps either a scroll state or a static position to a pixel offset. DrawBackground and DrawText
 * can also be called separately with a given offset and viewport height.
 */
using SkiaSharp;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Engine.Projection.Overlay;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Projection.Overlay;

internal sealed class TeleprompterWidget : IOverlayWidget
{
    private TeleprompterTextLayout? _layout;
    private readonly SKPaint _background = new() { IsAntialias = true };
    private readonly SKPaint _textPaint = new() { IsAntialias = true };
    private TeleprompterOverlaySettings _settings = new();
    private string? _text;
    private float _fontScale = 1f, _padding = 24f;
    /// <summary>
    /// _version is the value GetVersion returns; it advances on Configure changes and on each new
    /// snapshot TeleprompterVersion.
    /// </summary>
    private int _width = 1920, _height = 1080, _snapshotVersion = -1, _version, _layoutBuildCount;
    private bool _disposed, _configured;

    public OverlayBandRegion Region => OverlayBandRegion.Center;
    public int Width => _width;
    public int Height => _height;
    internal int LayoutBuildCount => _layoutBuildCount;

    public void Configure(TeleprompterOverlaySettings settings, int width, int height, float fontScale)
    {
        // Sizes are clamped to at least 1 so the layout width and clip rects stay positive.
        int clampedWidth = Math.Max(1, width);
        int clampedHeight = Math.Max(1, height);
        // The fallback passed to Resolve is 24 scaled by fontScale, capped at a tenth of the
        // width; width 100 at fontScale 1 gives 10.
        float padding = (float)TeleprompterPadding.Resolve(clampedWidth, settings.HorizontalPaddingPercent, Math.Min(24 * fontScale, clampedWidth * 0.1f));
        // Only inputs to the layout constructor count here; height is excluded because the layout
        // does not use it.
        bool layoutChanged = !_configured || _width != clampedWidth || _fontScale != fontScale || _padding != padding
            || _settings.FontFamily != settings.FontFamily || _settings.FontSize != settings.FontSize
            || _settings.FontWeight != settings.FontWeight || _settings.IsItalic != settings.IsItalic || _settings.LineHeight != settings.LineHeight
            || _settings.IsBold != settings.IsBold;
        bool paintChanged = !_configured || _settings.FullWindow != settings.FullWindow
            || _settings.BackgroundOpacity != settings.BackgroundOpacity || _settings.BackgroundColor != settings.BackgroundColor
            || _settings.TextColor != settings.TextColor || _settings.TextOpacity != settings.TextOpacity
            || _settings.IsMirrored != settings.IsMirrored || _settings.TextAlignment != settings.TextAlignment
            || _settings.IsUnderlined != settings.IsUnderlined;
        // Any change, including height alone, advances the version.
        if (layoutChanged || paintChanged || _height != clampedHeight) _version++;
        // State is stored only after both comparisons, because they read the old _settings.
        _settings = settings; _width = clampedWidth; _height = clampedHeight; _fontScale = fontScale; _padding = padding; _configured = true;
        if (paintChanged)
        {
            // Unparseable colors fall back to a black background and white text, and opacity
            // scales the parsed alpha; alpha 255 at opacity 0.5 gives 128.
            var background = SKColor.TryParse(settings.BackgroundColor, out var parsedBackground) ? parsedBackground : SKColors.Black;
            _background.Color = background.WithAlpha((byte)Math.Round(background.Alpha * settings.BackgroundOpacity));
            var text = SKColor.TryParse(settings.TextColor, out var parsedText) ? parsedText : SKColors.White;
            _textPaint.Color = text.WithAlpha((byte)Math.Round(text.Alpha * settings.TextOpacity));
        }
        if (layoutChanged)
        {
            // Dropping the layout makes the next GetTextOffset rebuild it with the new settings.
            _layout?.Dispose(); _layout = null;
        }
    }

    public bool IsVisible(ProjectionOverlaySnapshot snapshot) => !string.IsNullOrWhiteSpace(snapshot.TeleprompterText);

    public int GetVersion(ProjectionOverlaySnapshot snapshot)
    {
        // A new snapshot version advances _version once, and repeated calls with the same snapshot
        // return the same value.
        if (_snapshotVersion != snapshot.TeleprompterVersion)
        {
            _snapshotVersion = snapshot.TeleprompterVersion;
            _version++;
        }
        return _version;
    }

    /// <summary>
    /// The offset is computed first because it may rebuild the layout that DrawText uses.
    /// </summary>
    public void Draw(SKCanvas canvas, ProjectionOverlaySnapshot snapshot) => Draw(canvas, snapshot, MonotonicClock.NowNs);

    internal void Draw(SKCanvas canvas, ProjectionOverlaySnapshot snapshot, long timestampNs)
    {
        float offset = GetTextOffset(snapshot, timestampNs);
        DrawBackground(canvas);
        DrawText(canvas, offset, Height);
    }

    internal float GetTextOffset(ProjectionOverlaySnapshot snapshot, long timestampNs)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The layout is rebuilt when the text differs or when Configure dropped it.
        if (_layout is null || _text != snapshot.TeleprompterText)
        {
            _layout?.Dispose();
            _layout = null;
            _text = snapshot.TeleprompterText;
            _layout = new TeleprompterTextLayout(_text, _settings.FontFamily, (float)_settings.FontSize * _fontScale, Math.Max(1, Width - _padding * 2), (float)_settings.LineHeight, _settings.IsBold, _settings.IsItalic, _settings.FontWeight);
            _layoutBuildCount++;
        }
        var scroll = snapshot.TeleprompterScroll is { } state ? state : (TeleprompterScrollState?)null;
        // With a scroll state, anchor, end and optional seek-start positions become pixel offsets
        // for GetOffset at timestampNs, and a non-positive seek duration passes null; otherwise
        // the static position is used.
        double offset = scroll is { } value
            ? value.GetOffset(_layout.GetOffset(value.AnchorPosition), _layout.GetOffset(_layout.EndPosition), timestampNs, value.SeekDurationNs <= 0 ? null : _layout.GetOffset(value.SeekFromPosition))
            : _layout.GetOffset(snapshot.TeleprompterPosition);
        return (float)offset - Height * 0.35f;
    }

    internal void DrawBackground(SKCanvas canvas) => canvas.DrawRect(SKRect.Create(Width, Height), _background);

    internal void DrawText(SKCanvas canvas, float offset, float viewportHeight)
    {
        int restore = canvas.Save();
        try
        {
            canvas.ClipRect(SKRect.Create(Width, viewportHeight), SKClipOperation.Intersect, false);
            // Translating by Width and then scaling x by -1 maps x to Width - x, mirroring the
            // text column.
            if (_settings.IsMirrored) { canvas.Translate(Width, 0); canvas.Scale(-1, 1); }
            canvas.Translate(_padding, 0);
            // The second clip confines text to the padded column in the possibly mirrored space.
            canvas.ClipRect(SKRect.Create(Math.Max(1, Width - _padding * 2), viewportHeight), SKClipOperation.Intersect, false);
            // Requires a prior GetTextOffset call, which builds the layout.
            _layout!.Draw(canvas, _textPaint, offset, viewportHeight, _settings.TextAlignment, _settings.IsUnderlined);
        }
        finally { canvas.RestoreToCount(restore); }
    }

    public void Dispose()
    {
        // Dispose runs only once, and later GetTextOffset calls throw.
        if (_disposed) return;
        _disposed = true;
        _layout?.Dispose();
        _background.Dispose();
        _textPaint.Dispose();
    }
}
