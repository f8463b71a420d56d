/*
 * Draws a freehand stroke element onto a SkiaSharp canvas. It caches the built stroke path and an
 * erase mask behind one lock. Every layout, draw or bounds call first runs UpdateLayoutCore, which
 * compares the current stroke properties and animated thickness and smoothing with the cached
 * values. It then either returns at once, only records a new version, appends newly added erase
 * contours, or rebuilds the whole path from a fresh point snapshot. Drawing shifts the cached path
 * by the current translation offset minus the one captured at build time, then clips the erase
 * mask away. Dispose releases the native Skia paths and paint under the same lock.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using SkiaSharp;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.Drawing;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Rendering;

#pragma warning disable VLAB0081

#pragma warning disable CA1001
public sealed class StrokeCanvasRenderer : IDirectCanvasRenderer
{
    private readonly SceneElement _element;
    private readonly StrokeProperties _props;
    /// <summary>
    /// Serializes every entry point that reads or rebuilds cached state; UpdateLayoutCore assumes
    /// the caller already holds it.
    /// </summary>
    private readonly Lock _renderGate = new();

    /// <summary>
    /// Reusable buffer of resolved input points, grown by EnsureOutlineInputCapacity and only
    /// released by Dispose.
    /// </summary>
    private SKPoint[] _outlineInputPoints = Array.Empty<SKPoint>();
    /// <summary>
    /// Interleaved x,y coordinates, so point i sits at indices 2i and 2i+1; filled by reference, so
    /// the copy call may reallocate it.
    /// </summary>
    private double[] _pointSnapshot = Array.Empty<double>();
    private float[] _pressureSnapshot = Array.Empty<float>();
    private double[] _erasePointSnapshot = Array.Empty<double>();
    /// <summary>
    /// Exclusive end coordinate index of each erase contour; each contour starts where the previous
    /// one ended.
    /// </summary>
    private int[] _eraseContourEndSnapshot = Array.Empty<int>();
    /// <summary>
    /// Null when there is nothing to draw: fewer than two points, or after Dispose.
    /// </summary>
    private SKPath? _cachedPath;
    /// <summary>
    /// Accumulated erase mask; full rebuilds replace it, and incremental erases append
    /// _eraseTailPath to it.
    /// </summary>
    private readonly SKPath _cachedErasePath = new();
    private readonly SKPath _eraseTailPath = new();
    private long _cachedVersion;
    private long _cachedBaseGeometryVersion;
    /// <summary>
    /// Translation at build time; draw and bounds apply the current translation minus this value
    /// instead of rebuilding.
    /// </summary>
    private Point2D _cachedTranslationOffset;
    private bool _cachedSmoothing;
    private bool _cachedPressureOutline;
    private bool _cachedHasEraseMask;
    private int _cachedEraseCoordinateCount;
    private int _cachedEraseContourCount;
    private bool _cachedSimulatePressure;
    private bool _cachedComplete;
    private float _cachedStreamline;
    private float _cachedOutlineThickness;
    private int _fullPathRebuildCount;
    private int _incrementalEraseCount;
    private bool _disposed;

    public long RenderVersion => _props.RenderVersion;

    public bool HasOwnerIndependentContentKey => true;

    public long RecordedContentBytes
    {
        get
        {
            using var _ = _renderGate.EnterScope();
            var path = _cachedPath;
            if (path is null)
                return 0;
            // Rough size estimate: 8 bytes per SKPoint plus one per verb, so 100 points and 101
            // verbs give 901.
            var bytes = PathBytes(path);
            return _cachedHasEraseMask ? bytes + PathBytes(_cachedErasePath) : bytes;
        }
    }

    private static long PathBytes(SKPath path) =>
        (long)path.PointCount * Unsafe.SizeOf<SKPoint>() + path.VerbCount;

    /// <summary>
    /// The resolved paint is part of the key, so an animated colour or thickness change alters the
    /// key even when RenderVersion is unchanged.
    /// </summary>
    public CanvasContentKey GetContentKey(in SceneItemRenderContext context) =>
        new(RenderVersion, ResolvePaint(context));

    private CanvasPaintContent ResolvePaint(SceneItemRenderContext ctx)
    {
        var color = new ColorRgba(
            AnimatedValueResolver.Get(_element, "Properties.ColorR", _props.ColorR, ctx),
            AnimatedValueResolver.Get(_element, "Properties.ColorG", _props.ColorG, ctx),
            AnimatedValueResolver.Get(_element, "Properties.ColorB", _props.ColorB, ctx),
            AnimatedValueResolver.Get(_element, "Properties.ColorA", _props.ColorA, ctx));
        // The per-channel result is the fallback for the whole-colour animation, so an animated
        // Color overrides the separate channels.
        color = AnimatedValueResolver.Get(_element, "Properties.Color", color, ctx);
        return new(
            color.ToPackedBgra(),
            ResolveThickness(ctx),
            ResolveSmoothing(ctx));
    }

    private float ResolveThickness(SceneItemRenderContext ctx) =>
        AnimatedValueResolver.Get(_element, "Properties.Thickness", _props.Thickness, ctx);

    private bool ResolveSmoothing(SceneItemRenderContext ctx) =>
        AnimatedValueResolver.Get(_element, "Properties.EnableSmoothing", _props.EnableSmoothing, ctx);

    internal int FullPathRebuildCount => _fullPathRebuildCount;
    internal int IncrementalEraseCount => _incrementalEraseCount;

    /// <summary>
    /// Shared across calls; colour, width and style are rewritten before each use.
    /// </summary>
    private readonly SKPaint _paint = new SKPaint
    {
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round,
        StrokeJoin = SKStrokeJoin.Round,
        IsAntialias = true,
    };

    public StrokeCanvasRenderer(SceneElement element)
    {
        _element = element;
        _props = element.GetProperties<StrokeProperties>();
    }

    public void UpdateLayout(SceneItemRenderContext ctx = default)
    {
        using var _ = _renderGate.EnterScope();
        UpdateLayoutCore(ctx);
    }

    /// <summary>
    /// The frame offsets do not affect layout; only the draw overload applies them.
    /// </summary>
    public void UpdateLayout(
        SceneItemRenderContext ctx,
        float frameOffsetX,
        float frameOffsetY
    )
    {
        using var _ = _renderGate.EnterScope();
        UpdateLayoutCore(ctx);
    }

    private void UpdateLayoutCore(SceneItemRenderContext ctx)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var contentVersion = _props.ContentVersion;
        var baseGeometryVersion = _props.BaseGeometryVersion;
        var smoothing = ResolveSmoothing(ctx);
        var pressureOutline = _props.UsesPressureOutline;
        var complete = _props.IsComplete;
        var streamline = _props.Streamline;
        var outlineThickness = ResolveThickness(ctx);
        // Full cache hit: nothing that shapes the outline has changed, so the existing path and
        // mask stand.
        if (
            _cachedPath is not null
            && _cachedVersion == contentVersion
            && _cachedSmoothing == smoothing
            && _cachedPressureOutline == pressureOutline
            && _cachedSimulatePressure == (_props.SimulatePressure || !_props.HasRecordedPressure)
            && _cachedComplete == complete
            && Math.Abs(_cachedStreamline - streamline) < 0.001f
            && Math.Abs(_cachedOutlineThickness - outlineThickness) < 0.01f
        )
            return;

        // Erase contours are copied before either shortcut, because both compare the new counts
        // with the cached ones.
        _props.CopyEraseContours(
            ref _erasePointSnapshot,
            ref _eraseContourEndSnapshot,
            out var eraseCoordinateCount,
            out var eraseContourCount
        );
        // Same checks as above but against the base geometry version, which can stay put while the
        // content version advances.
        var baseGeometryCurrent =
            _cachedPath is not null
            && _cachedBaseGeometryVersion == baseGeometryVersion
            && _cachedSmoothing == smoothing
            && _cachedPressureOutline == pressureOutline
            && _cachedSimulatePressure == (_props.SimulatePressure || !_props.HasRecordedPressure)
            && _cachedComplete == complete
            && Math.Abs(_cachedStreamline - streamline) < 0.001f
            && Math.Abs(_cachedOutlineThickness - outlineThickness) < 0.01f;

        if (
            baseGeometryCurrent
            && eraseCoordinateCount == _cachedEraseCoordinateCount
            && eraseContourCount == _cachedEraseContourCount
        )
        {
            // A drag that did not restore/translate the element's base geometry
            // must not rebuild it merely because its render version advanced.
            _cachedVersion = contentVersion;
            return;
        }

        // Incremental erase needs both counts to grow; if TryAppendEraseTail refuses, control
        // falls through to a full rebuild.
        if (
            baseGeometryCurrent
            && eraseCoordinateCount > _cachedEraseCoordinateCount
            && eraseContourCount > _cachedEraseContourCount
            && TryAppendEraseTail(
                _cachedEraseCoordinateCount,
                _cachedEraseContourCount,
                eraseCoordinateCount,
                eraseContourCount
            )
        )
        {
            _cachedVersion = contentVersion;
            _cachedHasEraseMask = true;
            _cachedEraseCoordinateCount = eraseCoordinateCount;
            _cachedEraseContourCount = eraseContourCount;
            return;
        }

        // Returns a coordinate count, not a point count, so the threshold of 4 below means two
        // points.
        var pointCount = _props.CopyRenderSnapshot(
            ref _pointSnapshot,
            ref _pressureSnapshot,
            out var hasRecordedPressure,
            out var translationOffset
        );
        var simulatePressure = _props.SimulatePressure || !hasRecordedPressure;
        // With under two points the path is dropped but the erase counts are still recorded; the
        // null path forces a full check on the next call.
        if (pointCount < 4)
        {
            Interlocked.Exchange(ref _cachedPath, null)?.Dispose();
            _cachedErasePath.Reset();
            _cachedHasEraseMask = false;
            _cachedEraseCoordinateCount = eraseCoordinateCount;
            _cachedEraseContourCount = eraseContourCount;
            return;
        }

        _fullPathRebuildCount++;
        var path = new SKPath();
        // Ten coordinates give five points.
        var pt0Count = pointCount / 2;
        EnsureOutlineInputCapacity(pt0Count);

        for (var i = 0; i < pt0Count; i++)
            _outlineInputPoints[i] = ResolveInputPoint(_pointSnapshot, i, pt0Count, smoothing);

        // Pressure mode builds a filled outline polygon; otherwise the centreline is stroked with
        // the paint width.
        if (pressureOutline)
        {
            PerfectFreehand.StrokeOptions so = PerfectFreehand.StrokeOptions.Default;
            // Thickness is clamped to at least 0.1 so the outline size never reaches zero or goes
            // negative.
            so.Size = Math.Max(0.1f, outlineThickness);
            so.Thinning = 0.6f;
            so.Smoothing = smoothing ? 0.5f : 0;
            so.Streamline = streamline;
            so.SimulatePressure = simulatePressure || !hasRecordedPressure;
            so.IsComplete = complete;
            // Recorded pressure is passed only when pressure is not simulated.
            var renderPressure =
                simulatePressure || !hasRecordedPressure
                    ? ReadOnlySpan<float>.Empty
                    : _pressureSnapshot.AsSpan(0, pt0Count);
            PerfectFreehand.GetStrokePath(
                _outlineInputPoints.AsSpan(0, pt0Count),
                renderPressure,
                path,
                in so
            );
        }
        else
        {
            path.MoveTo(_outlineInputPoints[0]);
            // Catmull-Rom to cubic Bézier with neighbours clamped at the ends: prev (0,0), p0
            // (6,0), p1 (12,6), next (18,6) give control points (8,1) and (10,5).
            if (smoothing && pt0Count >= 3)
            {
                for (var i = 0; i < pt0Count - 1; i++)
                {
                    var p0 = _outlineInputPoints[i];
                    var p1 = _outlineInputPoints[i + 1];
                    var pi = Math.Max(0, i - 1);
                    var pf = Math.Min(pt0Count - 1, i + 2);
                    var prev = _outlineInputPoints[pi];
                    var next = _outlineInputPoints[pf];

                    path.CubicTo(
                        p0.X + (p1.X - prev.X) / 6,
                        p0.Y + (p1.Y - prev.Y) / 6,
                        p1.X - (next.X - p0.X) / 6,
                        p1.Y - (next.Y - p0.Y) / 6,
                        p1.X,
                        p1.Y
                    );
                }
            }
            else
            {
                // Plain polyline when smoothing is off or there are only two points.
                for (var i = 1; i < pt0Count; i++)
                {
                    path.LineTo(_outlineInputPoints[i]);
                }
            }
        }

        // A mask contour needs at least three points, that is six coordinates.
        var eraseContourCoordinateCount =
            eraseCoordinateCount >= 6 && eraseContourCount > 0
                ? eraseCoordinateCount
                : 0;
        if (eraseContourCoordinateCount > 0)
        {
            // A full rebuild regenerates the whole mask from contour zero with no offset,
            // replacing any incrementally appended parts.
            BuildErasePath(eraseCoordinateCount, eraseContourCount);
            _cachedErasePath.Reset();
            _cachedErasePath.AddPath(_eraseTailPath);
        }
        else
        {
            _cachedErasePath.Reset();
        }

        // The new path is stored before the old one is disposed, so the field never refers to a
        // disposed path.
        var previousPath = _cachedPath;
        _cachedPath = path;
        previousPath?.Dispose();
        _cachedVersion = contentVersion;
        _cachedBaseGeometryVersion = baseGeometryVersion;
        _cachedTranslationOffset = translationOffset;
        _cachedSmoothing = smoothing;
        _cachedPressureOutline = pressureOutline;
        _cachedHasEraseMask = eraseContourCoordinateCount > 0;
        _cachedEraseCoordinateCount = eraseCoordinateCount;
        _cachedEraseContourCount = eraseContourCount;
        _cachedSimulatePressure = simulatePressure || !hasRecordedPressure;
        _cachedComplete = complete;
        _cachedStreamline = streamline;
        _cachedOutlineThickness = outlineThickness;
    }

    /// <summary>
    /// With smoothing, inner points become a 1-2-1 weighted average of raw neighbours; endpoints
    /// are kept. X values 0, 4, 10 at index 1 give (0+8+10)/4 = 4.5.
    /// </summary>
    internal static SKPoint ResolveInputPoint(
        double[] coordinates,
        int pointIndex,
        int pointCount,
        bool smoothing
    )
    {
        var c0 = pointIndex * 2;
        if (!smoothing || pointIndex == 0 || pointIndex == pointCount - 1)
            return new SKPoint((float)coordinates[c0], (float)coordinates[c0 + 1]);

        var cp = c0 - 2;
        var cf = c0 + 2;
        return new SKPoint(
            (float)((coordinates[cp] + 2 * coordinates[c0] + coordinates[cf]) / 4),
            (float)(
                (coordinates[cp + 1] + 2 * coordinates[c0 + 1] + coordinates[cf + 1])
                / 4
            )
        );
    }

    /// <summary>
    /// Uses the element's bounds origin as the frame offset.
    /// </summary>
    public void DrawOnCanvas(SKCanvas canvas, float opacity, SceneItemRenderContext ctx = default)
    {
        var b = _element.Bounds;
        DrawOnCanvas(canvas, opacity, (float)b.X, (float)b.Y, ctx);
    }

    public void DrawOnCanvas(
        SKCanvas canvas,
        float opacity,
        float frameOffsetX,
        float frameOffsetY,
        SceneItemRenderContext ctx = default
    )
    {
        using var _ = _renderGate.EnterScope();
        UpdateLayoutCore(ctx);
        if (_cachedPath is null)
            return;

        var paint = ResolvePaint(ctx);
        var color = new SKColor(paint.Color);
        // Opacity scales only alpha: 200 at 0.5 becomes 100; at 1 or above the colour is
        // unchanged.
        _paint.Color = opacity < 1f ? color.WithAlpha((byte)(color.Alpha * opacity)) : color;
        _paint.StrokeWidth = paint.Thickness;
        _paint.Style = _cachedPressureOutline ? SKPaintStyle.Fill : SKPaintStyle.Stroke;

        // Save and restore keep the translation and clip from leaking into the caller's canvas
        // state.
        var saveCount = canvas.Save();
        try
        {
            var translation = _props.TranslationOffset;
            // Cached offset (10,0), current (25,0) and frame offset 5 give a shift of 10 on x.
            canvas.Translate(
                (float)(translation.X - _cachedTranslationOffset.X) - frameOffsetX,
                (float)(translation.Y - _cachedTranslationOffset.Y) - frameOffsetY
            );
            if (_cachedHasEraseMask)
                canvas.ClipPath(_cachedErasePath, SKClipOperation.Difference);
            canvas.DrawPath(_cachedPath, _paint);
        }
        finally
        {
            canvas.RestoreToCount(saveCount);
        }
    }

    /// <summary>
    /// Bounds come from the stroked or filled outline minus the erase mask, shifted by the
    /// translation delta; null when there is no path or everything is erased.
    /// </summary>
    public Domain.Rect2D? GetVisibleBounds()
    {
        using var _ = _renderGate.EnterScope();
        // Uses the default context, so layout resolves thickness and smoothing without any
        // animation context.
        UpdateLayoutCore(default);
        if (_cachedPath is null)
            return null;

        // Width here is the unanimated base thickness, unlike DrawOnCanvas.
        _paint.StrokeWidth = _props.Thickness;
        _paint.Style = _cachedPressureOutline ? SKPaintStyle.Fill : SKPaintStyle.Stroke;
        using var filled = new SKPath();
        // Skia can report failure here; it surfaces as an exception rather than as empty bounds.
        if (!_paint.GetFillPath(_cachedPath, filled))
            throw new InvalidOperationException("Cannot resolve the filled stroke outline.");

        using var visible = new SKPath();
        if (_cachedHasEraseMask)
        {
            if (!filled.Op(_cachedErasePath, SKPathOp.Difference, visible))
                throw new InvalidOperationException("Cannot resolve the visible stroke outline.");
        }
        else
        {
            visible.AddPath(filled);
        }

        if (visible.IsEmpty)
            return null;

        var bounds = visible.TightBounds;
        var translation = _props.TranslationOffset;
        return new Domain.Rect2D(
            bounds.Left + translation.X - _cachedTranslationOffset.X,
            bounds.Top + translation.Y - _cachedTranslationOffset.Y,
            bounds.Width,
            bounds.Height);
    }

    /// <summary>
    /// Idempotent under the lock; the snapshot arrays are swapped for empty ones so their memory
    /// can be reclaimed.
    /// </summary>
    public void Dispose()
    {
        using var _ = _renderGate.EnterScope();
        if (_disposed)
            return;
        _disposed = true;
        // ⚠️ Owned resources (SKPath/SKPaint) MUST be disposed — never orphan.
        _cachedPath?.Dispose();
        _cachedPath = null;
        _cachedErasePath.Dispose();
        _eraseTailPath.Dispose();
        _paint.Dispose();
        _outlineInputPoints = Array.Empty<SKPoint>();
        _pointSnapshot = Array.Empty<double>();
        _pressureSnapshot = Array.Empty<float>();
        _erasePointSnapshot = Array.Empty<double>();
        _eraseContourEndSnapshot = Array.Empty<int>();
    }

    /// <summary>
    /// Doubles on growth: length 8 needing 10 becomes 16, needing 20 becomes 20. Old contents are
    /// not copied because each rebuild refills every used slot.
    /// </summary>
    private void EnsureOutlineInputCapacity(int required)
    {
        if (_outlineInputPoints.Length >= required)
            return;
        var capacity = Math.Max(required, _outlineInputPoints.Length * 2);
        _outlineInputPoints = new SKPoint[capacity];
    }

    private bool TryAppendEraseTail(
        int coordinateStart,
        int contourStart,
        int coordinateCount,
        int contourCount
    )
    {
        // Returns false on any unusable range so the caller falls back to a full rebuild.
        if (
            _cachedPath is null
            || coordinateStart < 0
            || contourStart < 0
            || coordinateStart >= coordinateCount
            || contourStart >= contourCount
        )
            return false;
        // New contours start at the cached coordinate count, and the cached-minus-current
        // translation maps them into the cached path's space.
        BuildErasePath(
            coordinateCount,
            contourCount,
            coordinateStart,
            contourStart,
            _cachedTranslationOffset.X - _props.TranslationOffset.X,
            _cachedTranslationOffset.Y - _props.TranslationOffset.Y
        );
        _cachedErasePath.AddPath(_eraseTailPath);
        _incrementalEraseCount++;
        return true;
    }

    /// <summary>
    /// coordinateStart must equal the end of the contour before contourStartIndex, since the first
    /// new contour begins there.
    /// </summary>
    private void BuildErasePath(
        int coordinateCount,
        int contourCount,
        int coordinateStart = 0,
        int contourStartIndex = 0,
        double offsetX = 0,
        double offsetY = 0
    )
    {
        _eraseTailPath.Reset();
        _eraseTailPath.FillType = SKPathFillType.Winding;
        var contourStart = coordinateStart;
        for (var contour = contourStartIndex; contour < contourCount; contour++)
        {
            // Ends are clamped to coordinateCount so a contour end past the copied data never
            // overruns the snapshot.
            var contourEnd = Math.Min(_eraseContourEndSnapshot[contour], coordinateCount);
            // Contours under three points are skipped but still advance the start index, keeping
            // later contours aligned.
            if (contourEnd - contourStart < 6)
            {
                contourStart = contourEnd;
                continue;
            }

            _eraseTailPath.MoveTo(
                (float)(_erasePointSnapshot[contourStart] + offsetX),
                (float)(_erasePointSnapshot[contourStart + 1] + offsetY)
            );
            for (
                var coordinate = contourStart + 2;
                coordinate < contourEnd;
                coordinate += 2
            )
            {
                _eraseTailPath.LineTo(
                    (float)(_erasePointSnapshot[coordinate] + offsetX),
                    (float)(_erasePointSnapshot[coordinate + 1] + offsetY)
                );
            }
            _eraseTailPath.Close();
            contourStart = contourEnd;
        }
    }

    /// <summary>
    /// The interface method forwards to the public method, so both return the same key.
    /// </summary>
    CanvasContentKey IDirectCanvasRenderer.GetContentKey(in SceneItemRenderContext context) =>
        GetContentKey(context);
}
