/*
 * Draws lines, arrows, rectangles and ellipses for one scene element with SkiaSharp, resolving
 * animated colors, endpoints and thickness from the render context on every call. UpdateLayout
 * measures the optional start and end callout texts and then computes how far strokes, arrowheads,
 * curve bulges and callout boxes reach past the element bounds; OverflowInsets adds that to a
 * shared stroke and shadow padding. DrawOnCanvas sets up the reused paints, attaches a cached
 * drop-shadow filter only for the shape pass, dispatches by element type, and draws callout text
 * last. Drawing and the overflow queries read the callout sizes and offsets stored by
 * UpdateLayout, so it has to run first for them to be current. All paints, paths, effects and
 * filters are owned here, reused across frames and released in Dispose.
 */
using SkiaSharp;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>
/// Renders a <see cref="GeometricProperties"/> element (line, rectangle, ellipse)
/// directly onto an SKCanvas using Skia drawing primitives.
/// Supports animated properties: geometry, colors, thickness.
/// </summary>
public sealed class GeometricCanvasRenderer : IDirectCanvasRenderer
{
    /// <summary>
    /// _props is fetched once in the constructor, so the renderer only sees edits made to that same
    /// properties object; Bounds, Type and Rotation are read live from the element on every call.
    /// </summary>
    private readonly SceneElement _element;
    private readonly GeometricProperties _props;

    /// <summary>Reusable paint objects to avoid per-frame allocation.</summary>
    private readonly SKPaint _strokePaint = new()
    {
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round,
        StrokeJoin = SKStrokeJoin.Round,
        IsAntialias = true
    };
    private readonly SKPaint _fillPaint = new()
    {
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    /// <summary>
    /// The arrowhead paints are separate from the line paints so a filled head can be both filled
    /// and outlined with round joins; their color and width are copied from _strokePaint before
    /// each pass.
    /// </summary>
    private readonly SKPaint _arrowFillPaint = new()
    {
        Style = SKPaintStyle.Fill,
        IsAntialias = true
    };
    private readonly SKPaint _arrowStrokePaint = new()
    {
        Style = SKPaintStyle.Stroke,
        StrokeCap = SKStrokeCap.Round,
        StrokeJoin = SKStrokeJoin.Round,
        IsAntialias = true
    };
    /// <summary>
    /// _arrowPath and _lineGeometryPath are reset and rebuilt for every arrowhead or segment drawn,
    /// so each draw call finishes with the path before the next one rebuilds it.
    /// </summary>
    private readonly SKPath _arrowPath = new();
    private readonly SKPath _lineGeometryPath = new();
    private readonly GeometricShapePath _shapeGeometry = new();
    /// <summary>
    /// Cached dash effect that EnsureLinePathEffect rebuilds only when the (style, thickness) pair
    /// stored in _linePathEffectKey changes; null means a solid stroke.
    /// </summary>
    private SKPathEffect? _linePathEffect;
    private (GeometricLineStyle Style, float Thickness) _linePathEffectKey;
    private readonly SKPath _ellipsePath = new();
    /// <summary>
    /// Two jittered outlines with different seeds: the primary replaces the shape path for fill and
    /// stroke, the secondary is stroked on top at a smaller amplitude to give a sketched double
    /// line.
    /// </summary>
    private readonly RoughShapePath _roughShape = new();
    private readonly RoughShapePath _roughShapeSecondary = new();
    /// <summary>
    /// One text renderer per callout end; each owns its TextProperties instance below, which
    /// UpdateCalloutLayout rewrites before every measurement.
    /// </summary>
    private readonly TextCanvasRenderer _startCalloutTextRenderer;
    private readonly TextCanvasRenderer _endCalloutTextRenderer;
    /// <summary>
    /// Alignment 0, no wrapping, no auto-fit and no clipping keep the measured ink bounds equal to
    /// the natural unwrapped text extent, which the callout sizing relies on.
    /// </summary>
    private readonly TextProperties _startCalloutTextProperties = new()
    {
        Text = string.Empty,
        FontFamily = "Arial",
        HAlign = 0,
        VAlign = 0,
        WrapEnabled = false,
        AutoFit = TextAutoFit.None,
        ClipOverflow = false
    };
    private readonly TextProperties _endCalloutTextProperties = new()
    {
        Text = string.Empty,
        FontFamily = "Arial",
        HAlign = 0,
        VAlign = 0,
        WrapEnabled = false,
        AutoFit = TextAutoFit.None,
        ClipOverflow = false
    };
    /// <summary>
    /// Per-side extra reach of geometry and callouts beyond the element bounds, set by
    /// UpdateResolvedGeometryOverflow; it stays default until the first UpdateLayout.
    /// </summary>
    private CanvasOverflowInsets _resolvedGeometryOverflow;
    /// <summary>
    /// Callout box sizes in scene units, rounded up to whole units and zero for a disabled end;
    /// ComputeCalloutLayout passes them to the properties' layout.
    /// </summary>
    private double _startCalloutWidth;
    private double _endCalloutWidth;
    private double _startCalloutHeight;
    private double _endCalloutHeight;
    /// <summary>
    /// Offsets that shift the text renderer's origin so the glyph ink, not the layout box, starts
    /// at the callout's top-left; they hold the negated ink left and top.
    /// </summary>
    private float _startCalloutTextOffsetX;
    private float _startCalloutTextOffsetY;
    private float _endCalloutTextOffsetX;
    private float _endCalloutTextOffsetY;
    /// <summary>
    /// Drop-shadow filter, cached together with the color, capped blur and offset tuple it was
    /// built from.
    /// </summary>
    private SKImageFilter? _shadowFilter;
    private (byte R, byte G, byte B, byte A, float Blur, float Dx, float Dy) _shadowKey;
    private bool _disposed;

    public GeometricCanvasRenderer(SceneElement element)
    {
        _element = element;
        _props = element.GetProperties<GeometricProperties>();
        _startCalloutTextRenderer = new TextCanvasRenderer(element, _startCalloutTextProperties, exactLayoutBounds: false);
        _endCalloutTextRenderer = new TextCanvasRenderer(element, _endCalloutTextProperties, exactLayoutBounds: false);
    }

    /// <summary>
    /// First part of the content key; animated values that change without a version bump still
    /// reach the key through the resolved paint and geometry in GetContentKey.
    /// </summary>
    public long RenderVersion => _props.ContentVersion;

    public bool HasOwnerIndependentContentKey => true;

    /// <summary>
    /// Combines the content version, the animated paint and geometry for this context, and the
    /// resolved callout text content per end. A callout end contributes only when callouts are on
    /// with positive width and height and that end is enabled; otherwise its slot stays default.
    /// </summary>
    public CanvasContentKey GetContentKey(in SceneItemRenderContext context)
    {
        var hasCallout = _props.HasCallout && _props.CalloutWidth > 0 && _props.CalloutHeight > 0;
        return new CanvasContentKey(
            RenderVersion,
            ResolvePaint(context),
            ResolveGeometry(context),
            default,
            hasCallout && _props.HasStartCallout
                ? _startCalloutTextRenderer.ResolveContent(
                    context,
                    _props.StartCalloutText,
                    _props.CalloutFontFamily,
                    _props.CalloutFontSize,
                    _props.CalloutFontWeight)
                : default,
            hasCallout && _props.HasEndCallout
                ? _endCalloutTextRenderer.ResolveContent(
                    context,
                    _props.EndCalloutText,
                    _props.CalloutFontFamily,
                    _props.CalloutFontSize,
                    _props.CalloutFontWeight)
                : default);
    }

    /// <summary>
    /// Each color channel is first resolved from its own animation track, and the result is then
    /// the base for a whole-color track, so a Properties.Color animation can override the
    /// per-channel ones. Fill starts from the stored channels with missing ones read as 0, and is
    /// enabled when a fill animation is found by element id or when HasFill is set. FillColor stays
    /// null when neither holds, which the draw path reads as no fill.
    /// </summary>
    private CanvasPaintContent ResolvePaint(in SceneItemRenderContext ctx)
    {
        var color = new ColorRgba(
            AnimatedValueResolver.Get(_element, "Properties.ColorR", _props.ColorR, ctx),
            AnimatedValueResolver.Get(_element, "Properties.ColorG", _props.ColorG, ctx),
            AnimatedValueResolver.Get(_element, "Properties.ColorB", _props.ColorB, ctx),
            AnimatedValueResolver.Get(_element, "Properties.ColorA", _props.ColorA, ctx));
        color = AnimatedValueResolver.Get(_element, "Properties.Color", color, ctx);
        var fillColor = new ColorRgba(_props.FillR ?? 0, _props.FillG ?? 0, _props.FillB ?? 0, _props.FillA ?? 0);
        var hasFill = AnimatedValueResolver.TryGetById(
            _element.Id,
            "Properties.Fill",
            fillColor,
            ctx,
            out fillColor) || _props.HasFill;
        return new CanvasPaintContent(
            color.ToPackedBgra(),
            ResolveThickness(ctx))
        {
            FillColor = hasFill ? fillColor.ToPackedBgra() : null
        };
    }

    /// <summary>
    /// Animated thickness drives the stroke width, the dash and dot sizes, and the resolved
    /// geometry overflow.
    /// </summary>
    private float ResolveThickness(in SceneItemRenderContext ctx)
    {
        return AnimatedValueResolver.Get(_element, "Properties.Thickness", _props.Thickness, ctx);
    }

    /// <summary>
    /// Endpoints are animatable absolute scene coordinates; the current bounds X and Y travel along
    /// as the origin that DrawOnCanvas subtracts to reach local coordinates.
    /// </summary>
    private CanvasGeometryContent ResolveGeometry(in SceneItemRenderContext ctx)
    {
        var bounds = _element.Bounds;
        return new CanvasGeometryContent(
            AnimatedValueResolver.Get(_element, "Properties.StartX", _props.StartX, ctx),
            AnimatedValueResolver.Get(_element, "Properties.StartY", _props.StartY, ctx),
            AnimatedValueResolver.Get(_element, "Properties.EndX", _props.EndX, ctx),
            AnimatedValueResolver.Get(_element, "Properties.EndY", _props.EndY, ctx),
            Convert.ToSingle(bounds.X),
            Convert.ToSingle(bounds.Y));
    }

    /// <summary>
    /// The internal accessors below expose line detection, callout measurements and layout build
    /// counts; any anchor other than Start reads the End values.
    /// </summary>
    internal bool IsLineOrArrow => _element.Type is ElementType.Line or ElementType.Arrow;

    internal int CalloutLayoutBuildCount => _startCalloutTextRenderer.LayoutBuildCount + _endCalloutTextRenderer.LayoutBuildCount;

    internal double GetCalloutWidth(GeometricCalloutAnchor anchor) => anchor == GeometricCalloutAnchor.Start
        ? _startCalloutWidth
        : _endCalloutWidth;

    internal float GetCalloutEffectiveFontSize(GeometricCalloutAnchor anchor) => anchor == GeometricCalloutAnchor.Start
        ? _startCalloutTextRenderer.EffectiveFontSize
        : _endCalloutTextRenderer.EffectiveFontSize;

    internal double GetCalloutHeight(GeometricCalloutAnchor anchor) => anchor == GeometricCalloutAnchor.Start
        ? _startCalloutHeight
        : _endCalloutHeight;

    /// <summary>Stroke extends half-thickness beyond geometry; callout text may extend beyond endpoint.</summary>
    public float OverflowPadding
    {
        get
        {
            // Collapses the per-side insets into their largest value for callers that need a
            // single uniform margin.
            var insets = OverflowInsets;
            return Math.Max(Math.Max(insets.Left, insets.Top), Math.Max(insets.Right, insets.Bottom));
        }
    }

    public CanvasOverflowInsets OverflowInsets
    {
        get
        {
            // Stroke and shadow reach apply equally to every side; the per-side geometry overflow
            // from the last UpdateLayout is added on top.
            var baseOverflow = BaseOverflowPadding;
            return new CanvasOverflowInsets(
                baseOverflow + _resolvedGeometryOverflow.Left,
                baseOverflow + _resolvedGeometryOverflow.Top,
                baseOverflow + _resolvedGeometryOverflow.Right,
                baseOverflow + _resolvedGeometryOverflow.Bottom);
        }
    }

    private float BaseOverflowPadding
    {
        get
        {
            // Shadow reach is 1.5 times the capped blur plus the larger offset magnitude, capped
            // at 256; blur 10 with Dx 4 and Dy -6 gives 15 + 6 = 21.
            var shadowOverflow = _props.HasShadow
                ? Math.Min(256f, EffectiveShadowBlur * 1.5f + Math.Max(Math.Abs(_props.ShadowDx), Math.Abs(_props.ShadowDy)))
                : 0f;
            // For lines and arrows the reach is the largest of an arrowhead allowance (at least
            // 12, or 2.5 times thickness), half the thickness and the roughness amplitude, capped
            // at 64 before the outline thickness is added; thickness 4 with an arrow ending gives
            // max(12, 10) = 12 plus any outline. Rectangles and ellipses only add the roughness
            // amplitude here; their half stroke width enters through the resolved geometry
            // padding.
            var geometryOverflow = _element.Type is ElementType.Line or ElementType.Arrow
                ? Math.Min(64f, Math.Max(Math.Max(
                    IsArrowEnding(_props.StartEnding) || IsArrowEnding(_props.EndEnding) || _element.Type == ElementType.Arrow
                        ? Math.Max(12f, _props.Thickness * 2.5f)
                        : 0f,
                    _props.Thickness * 0.5f),
                    ResolveRoughnessAmplitude(_props.Roughness, _props.Thickness)))
                    + _props.LineOutlineThickness
                : ResolveRoughnessAmplitude(_props.Roughness, _props.Thickness);
            return Math.Max(shadowOverflow, geometryOverflow);
        }
    }

    /// <summary>
    /// Blur above 160 is clamped so the filter sigma and the overflow estimate both stay bounded.
    /// </summary>
    private float EffectiveShadowBlur => Math.Min(_props.ShadowBlur, 160f);

    /// <summary>
    /// When callouts are off or have a non-positive width or height, every callout size and offset
    /// is zeroed. Geometry overflow is recomputed in both branches and only after callout
    /// measurement, because ExpandForCallout reads the measured sizes through ComputeCalloutLayout.
    /// </summary>
    public void UpdateLayout(in SceneItemRenderContext ctx = default)
    {
        if (!_props.HasCallout || _props.CalloutWidth <= 0 || _props.CalloutHeight <= 0)
        {
            _startCalloutWidth = 0;
            _endCalloutWidth = 0;
            _startCalloutHeight = 0;
            _endCalloutHeight = 0;
            _startCalloutTextOffsetX = 0;
            _startCalloutTextOffsetY = 0;
            _endCalloutTextOffsetX = 0;
            _endCalloutTextOffsetY = 0;
            UpdateResolvedGeometryOverflow(ctx);
            return;
        }

        UpdateCalloutLayout(_startCalloutTextProperties, _startCalloutTextRenderer, _props.StartCalloutText, GeometricCalloutAnchor.Start, ctx);
        UpdateCalloutLayout(_endCalloutTextProperties, _endCalloutTextRenderer, _props.EndCalloutText, GeometricCalloutAnchor.End, ctx);
        UpdateResolvedGeometryOverflow(ctx);
    }

    /// <summary>
    /// Measures one callout's text by laying it out at zero size with wrapping off, then sizes the
    /// box from the glyph ink: width is the ink width rounded up, height is the ink height plus a
    /// padding of 6 percent of the font size (at least 1), rounded up. Font size 20 and ink height
    /// 14.3 give padding 1.2 and height ceil(15.5) = 16. A disabled end gets zero size and zero
    /// offset.
    /// </summary>
    private void UpdateCalloutLayout(
        TextProperties textProperties,
        TextCanvasRenderer textRenderer,
        string? text,
        GeometricCalloutAnchor anchor,
        in SceneItemRenderContext ctx)
    {
        if ((anchor == GeometricCalloutAnchor.Start && !_props.HasStartCallout) ||
            (anchor == GeometricCalloutAnchor.End && !_props.HasEndCallout))
        {
            SetCalloutWidth(anchor, 0);
            SetCalloutHeight(anchor, 0);
            SetCalloutTextOffset(anchor, 0, 0);
            return;
        }

        textProperties.Text = text;
        textProperties.FontFamily = _props.CalloutFontFamily;
        textProperties.FontSize = _props.CalloutFontSize;
        textProperties.FontWeight = _props.CalloutFontWeight;
        textProperties.HAlign = 0;
        textRenderer.UpdateLayout(0, 0, ctx);
        var ink = textRenderer.MeasuredInkBounds;
        double inkPadding = Math.Max(1f, _props.CalloutFontSize * 0.06f);
        SetCalloutWidth(anchor, Math.Ceiling((double)ink.Width));
        SetCalloutHeight(anchor, Math.Ceiling(ink.Height + inkPadding));
        // Negating the ink origin lets DrawCalloutText shift the text so its visible ink, which
        // may start right of or below the layout origin, lands at the box corner.
        SetCalloutTextOffset(anchor, -ink.Left, -ink.Top);
    }

    private void SetCalloutWidth(GeometricCalloutAnchor anchor, double width)
    {
        if (anchor == GeometricCalloutAnchor.Start) _startCalloutWidth = width;
        else _endCalloutWidth = width;
    }

    private void SetCalloutHeight(GeometricCalloutAnchor anchor, double height)
    {
        if (anchor == GeometricCalloutAnchor.Start) _startCalloutHeight = height;
        else _endCalloutHeight = height;
    }

    private void SetCalloutTextOffset(GeometricCalloutAnchor anchor, float offsetX, float offsetY)
    {
        if (anchor == GeometricCalloutAnchor.Start)
        {
            _startCalloutTextOffsetX = offsetX;
            _startCalloutTextOffsetY = offsetY;
        }
        else
        {
            _endCalloutTextOffsetX = offsetX;
            _endCalloutTextOffsetY = offsetY;
        }
    }

    /// <summary>
    /// Delegates to the properties with the measured size for the anchor; every caller in this
    /// class checks IsValid and skips an invalid layout.
    /// </summary>
    private GeometricCalloutLayout ComputeCalloutLayout(
        double startX,
        double startY,
        double endX,
        double endY,
        GeometricCalloutAnchor anchor)
    {
        return _props.ComputeCalloutLayout(
            startX,
            startY,
            endX,
            endY,
            anchor,
            GetCalloutWidth(anchor),
            anchor == GeometricCalloutAnchor.Start ? _startCalloutHeight : _endCalloutHeight);
    }

    /// <summary>
    /// Builds the scene-space box reached by the drawn content and stores how far it passes each
    /// side of the element bounds. Non-finite endpoints or thickness give empty insets instead of
    /// carrying NaN or infinity into the canvas size.
    /// </summary>
    private void UpdateResolvedGeometryOverflow(in SceneItemRenderContext ctx)
    {
        var geometry = ResolveGeometry(ctx);
        var startX = geometry.StartX;
        var startY = geometry.StartY;
        var endX = geometry.EndX;
        var endY = geometry.EndY;
        var thickness = ResolveThickness(ctx);
        if (!double.IsFinite(startX) || !double.IsFinite(startY) || !double.IsFinite(endX) || !double.IsFinite(endY) ||
            !float.IsFinite(thickness))
        {
            _resolvedGeometryOverflow = CanvasOverflowInsets.Empty;
            return;
        }

        var left = Math.Min(startX, endX);
        var top = Math.Min(startY, endY);
        var right = Math.Max(startX, endX);
        var bottom = Math.Max(startY, endY);
        // The base pad is half the stroke (thickness floored at 0.1) plus 2, then the roughness
        // amplitude; thickness 4 with roughness 1 gives 2 + 2 + 1.6 = 5.6.
        double padding = Math.Max(0.1f, thickness) / 2f + 2f;

        padding += ResolveRoughnessAmplitude(_props.Roughness, thickness);

        if (_element.Type is ElementType.Line or ElementType.Arrow)
        {
            // Arrowhead reach is only considered for Arrow elements or lines with a filled or open
            // ending.
            var isArrow = IsArrowEnding(_props.StartEnding) || IsArrowEnding(_props.EndEnding) || _element.Type == ElementType.Arrow;
            if (isArrow)
            {
                var deltaX = endX - startX;
                var deltaY = endY - startY;
                var length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                // A straight arrow widens the pad to half the longer head; a segment shorter than
                // 1 keeps the base pad.
                if (length >= 1)
                {
                    var startHead = _props.ResolveArrowheadLength(true, length, thickness);
                    var endHead = _props.ResolveArrowheadLength(false, length, thickness);
                    padding = Math.Max(padding, Math.Max(startHead, endHead) * 0.5);
                }

                // On a curve each head is sized from its endpoint's distance to the control point
                // and the full head length is used as pad, since the heads follow the tangent
                // toward the control point rather than the chord.
                if (_props.HasCurve)
                {
                    var control = _props.CurveControlPoint;
                    var startCurveDistance = Math.Sqrt(
                        (control.X - startX) * (control.X - startX) +
                        (control.Y - startY) * (control.Y - startY));
                    var endCurveDistance = Math.Sqrt(
                        (endX - control.X) * (endX - control.X) +
                        (endY - control.Y) * (endY - control.Y));
                    var startHead = _props.ResolveArrowheadLength(true, startCurveDistance, thickness);
                    var endHead = _props.ResolveArrowheadLength(false, endCurveDistance, thickness);
                    padding = Math.Max(padding, Math.Max(startHead, endHead));
                }
            }
        }

        var minX = left - padding;
        var minY = top - padding;
        var maxX = right + padding;
        var maxY = bottom + padding;

        // A quadratic curve can bulge past both endpoints, so the box is widened, with the same
        // pad, at the curve's extreme x and y where the derivative is zero.
        if (_props.HasCurve && _element.Type is ElementType.Line or ElementType.Arrow)
        {
            var control = _props.CurveControlPoint;
            if (TryGetQuadraticExtremum(startX, control.X, endX, out var tX))
            {
                var x = EvaluateQuadratic(startX, control.X, endX, tX);
                minX = Math.Min(minX, x - padding);
                maxX = Math.Max(maxX, x + padding);
            }
            if (TryGetQuadraticExtremum(startY, control.Y, endY, out var tY))
            {
                var y = EvaluateQuadratic(startY, control.Y, endY, tY);
                minY = Math.Min(minY, y - padding);
                maxY = Math.Max(maxY, y + padding);
            }
        }

        // A local function so both anchors widen the same running min and max; callout boxes are
        // already absolute and are merged without padding.
        void ExpandForCallout(GeometricCalloutAnchor anchor)
        {
            var calloutLayout = ComputeCalloutLayout(startX, startY, endX, endY, anchor);
            if (!calloutLayout.IsValid)
            {
                return;
            }
            var calloutBounds = calloutLayout.TextBounds;
            minX = Math.Min(minX, calloutBounds.Left);
            minY = Math.Min(minY, calloutBounds.Top);
            maxX = Math.Max(maxX, calloutBounds.Right);
            maxY = Math.Max(maxY, calloutBounds.Bottom);
        }
        ExpandForCallout(GeometricCalloutAnchor.Start);
        ExpandForCallout(GeometricCalloutAnchor.End);

        // Extra arrowhead bounds returned by the properties, when there are any, are merged as
        // they are.
        var arrowheadBounds = _props.ComputeFixedArrowheadBounds(_element.Type, startX, startY, endX, endY);
        if (arrowheadBounds is { } anchoredArrowheadBounds)
        {
            minX = Math.Min(minX, anchoredArrowheadBounds.Left);
            minY = Math.Min(minY, anchoredArrowheadBounds.Top);
            maxX = Math.Max(maxX, anchoredArrowheadBounds.Right);
            maxY = Math.Max(maxY, anchoredArrowheadBounds.Bottom);
        }

        // Insets are measured against the element bounds and clamped to [0, 8192 minus the base
        // padding], so base plus resolved overflow on a side stays at or below 8192 whenever the
        // base padding is below 8192; non-finite differences become 0.
        var elementBounds = _element.Bounds;
        var maxCanvasOverflow = Math.Max(0, 8192 - BaseOverflowPadding);
        var leftInset = ToResolvedOverflow(elementBounds.Left - minX, maxCanvasOverflow);
        var topInset = ToResolvedOverflow(elementBounds.Top - minY, maxCanvasOverflow);
        var rightInset = ToResolvedOverflow(maxX - elementBounds.Right, maxCanvasOverflow);
        var bottomInset = ToResolvedOverflow(maxY - elementBounds.Bottom, maxCanvasOverflow);
        // With rotation the per-side insets no longer line up with fixed sides of the rotated box,
        // so the largest one is applied to all four sides.
        if (_element.Rotation != 0)
        {
            var uniform = Math.Max(Math.Max(leftInset, topInset), Math.Max(rightInset, bottomInset));
            _resolvedGeometryOverflow = new CanvasOverflowInsets(uniform, uniform, uniform, uniform);
            return;
        }

        _resolvedGeometryOverflow = new CanvasOverflowInsets(leftInset, topInset, rightInset, bottomInset);
    }

    private static float ToResolvedOverflow(double value, double maximum)
    {
        return double.IsFinite(value) ? (float)Math.Clamp(value, 0, maximum) : 0f;
    }

    /// <summary>
    /// Draw the geometric element onto the canvas at absolute scene coordinates.
    /// The element's X/Y offset is applied before calling this method.
    /// </summary>
    void IDirectCanvasRenderer.UpdateLayout(SceneItemRenderContext ctx) => UpdateLayout(in ctx);

    /// <summary>
    /// The interface entry points take the context by value and forward it by reference to the
    /// public overloads.
    /// </summary>
    void IDirectCanvasRenderer.DrawOnCanvas(SKCanvas canvas, float opacity, SceneItemRenderContext ctx) =>
        DrawOnCanvas(canvas, opacity, in ctx);

    /// <summary>
    /// Draws both callout texts; the boolean overload below maps true to suppressing both anchors
    /// and false to none.
    /// </summary>
    public void DrawOnCanvas(SKCanvas canvas, float opacity, in SceneItemRenderContext ctx = default)
    {
        DrawOnCanvas(canvas, opacity, suppressCalloutText: false, ctx);
    }

    internal void DrawOnCanvas(SKCanvas canvas, float opacity, bool suppressCalloutText, in SceneItemRenderContext ctx = default)
    {
        DrawOnCanvas(
            canvas,
            opacity,
            suppressCalloutText ? GeometricCalloutAnchor.Both : GeometricCalloutAnchor.None,
            ctx);
    }

    /// <summary>
    /// Paint state is set up first because the line, shape and arrowhead helpers only read the
    /// shared paints rather than receiving colors.
    /// </summary>
    internal void DrawOnCanvas(
        SKCanvas canvas,
        float opacity,
        GeometricCalloutAnchor suppressedCalloutAnchor,
        in SceneItemRenderContext ctx = default)
    {
        // --- Resolve animated properties ---
        var paint = ResolvePaint(ctx);
        var thickness = paint.Thickness;
        var skColor = new SKColor(paint.Color);

        // Opacity scales only the alpha byte: alpha 200 at opacity 0.5 becomes 100; at 1 or above
        // the color is used unchanged.
        _strokePaint.Color = opacity < 1f ? skColor.WithAlpha((byte)(skColor.Alpha * opacity)) : skColor;
        _strokePaint.StrokeWidth = thickness;

        var isLine = _element.Type is ElementType.Line or ElementType.Arrow;
        // Dash and dot effects apply only to lines and arrows, so shapes are stroked solid; the
        // fill paint never carries a path effect.
        _strokePaint.PathEffect = isLine ? EnsureLinePathEffect(thickness) : null;
        _fillPaint.PathEffect = null;
        // Arrowhead paints follow the stroke color and width so the heads match the shaft.
        _arrowFillPaint.Color = _strokePaint.Color;
        _arrowStrokePaint.Color = _strokePaint.Color;
        _arrowStrokePaint.StrokeWidth = thickness;

        var geometry = ResolveGeometry(ctx);
        var startX = geometry.StartX;
        var startY = geometry.StartY;
        var endX = geometry.EndX;
        var endY = geometry.EndY;

        // Local coordinates relative to element bounds origin
        var originX = (float)geometry.OriginX;
        var originY = (float)geometry.OriginY;
        // Local coordinates: start (150, 80) with bounds origin (100, 50) becomes (50, 30).
        var x1 = (float)startX - originX;
        var y1 = (float)startY - originY;
        var x2 = (float)endX - originX;
        var y2 = (float)endY - originY;

        // The fill paint is only recolored when a fill is present; without one it is left unused
        // by the shape pass.
        if (paint.FillColor is { } specifiedFillColor)
        {
            var fillColor = new SKColor(specifiedFillColor);
            _fillPaint.Color = opacity < 1f ? fillColor.WithAlpha((byte)(fillColor.Alpha * opacity)) : fillColor;
        }

        // Attach shadow (forces offscreen layer only while the shadow is drawn)
        var shadow = EnsureShadowFilter();
        // Filled rectangles and ellipses cast the shadow from the fill so it is not drawn twice;
        // every other case casts it from the stroke, and a fill color on a line is ignored.
        var hasFill = paint.FillColor is not null &&
                      _element.Type is ElementType.Rectangle or ElementType.Ellipse;
        var shadowPaint = shadow is null ? null : hasFill ? _fillPaint : _strokePaint;
        if (shadowPaint is not null)
            shadowPaint.ImageFilter = shadow;
        // The finally detaches the filter so the reused paints carry no shadow into later draws or
        // into the callout text, even when drawing throws.
        try
        {
            switch (_element.Type)
            {
                case ElementType.Line:
                    DrawOutlinedLine(canvas, x1, y1, x2, y2, startX, startY, endX, endY, legacyEndArrow: false, opacity);
                    break;

                case ElementType.Arrow:
                    DrawOutlinedLine(canvas, x1, y1, x2, y2, startX, startY, endX, endY, legacyEndArrow: true, opacity);
                    break;

                case ElementType.Rectangle:
                    // Min and max normalize the rectangle so endpoints given in any order yield a
                    // positive rect.
                    var rect = new SKRect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
                    _shapeGeometry.Update(rect, _props);
                    DrawConfiguredShape(canvas, _shapeGeometry.Path, rect, thickness, hasFill);
                    break;

                case ElementType.Ellipse:
                    var ellipseRect = new SKRect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
                    _ellipsePath.Reset();
                    _ellipsePath.AddOval(ellipseRect);
                    DrawConfiguredShape(canvas, _ellipsePath, ellipseRect, thickness, hasFill);
                    break;
            }
        }
        finally
        {
            if (shadowPaint is not null)
                shadowPaint.ImageFilter = null;
        }
        // Callout text is drawn after the shadow has been detached, so it never casts the shape's
        // shadow.
        DrawCalloutText(canvas, opacity, startX, startY, endX, endY, suppressedCalloutAnchor);
    }

    /// <summary>
    /// With an outline, the shaft, heads and callout shelves are first drawn in the outline color
    /// at the main thickness plus twice the outline width (thickness 3 with outline 2 gives 7),
    /// then redrawn in the main color and width on top. The shadow rides on the first pass and is
    /// detached for the second, so it is cast once; without an outline it stays on the single main
    /// pass. The dash effect uses the main thickness in both passes so the dashes line up.
    /// </summary>
    private void DrawOutlinedLine(
        SKCanvas canvas,
        float x1,
        float y1,
        float x2,
        float y2,
        double startX,
        double startY,
        double endX,
        double endY,
        bool legacyEndArrow,
        float opacity)
    {
        // Endpoints that have a valid callout are moved to the callout's shelf end, so the shaft
        // joins the shelf instead of the raw endpoint.
        ResolveCalloutLineEndpoints(ref x1, ref y1, ref x2, ref y2, startX, startY, endX, endY);

        var fillColor = _strokePaint.Color;
        var mainThickness = _strokePaint.StrokeWidth;
        var shadow = _strokePaint.ImageFilter;
        var shadowActive = false;

        if (_props.LineOutlineThickness > 0f)
        {
            var outline = new SKColor(
                _props.LineOutlineR,
                _props.LineOutlineG,
                _props.LineOutlineB,
                _props.LineOutlineA);
            _strokePaint.Color = opacity < 1f ? outline.WithAlpha((byte)(outline.Alpha * opacity)) : outline;
            _strokePaint.StrokeWidth = mainThickness + _props.LineOutlineThickness * 2f;
            _strokePaint.PathEffect = EnsureLinePathEffect(mainThickness);
            _arrowFillPaint.Color = _strokePaint.Color;
            _arrowStrokePaint.Color = _strokePaint.Color;
            _arrowStrokePaint.StrokeWidth = _strokePaint.StrokeWidth;
            DrawLineGeometry(canvas, x1, y1, x2, y2, legacyEndArrow, mainThickness);
            DrawConfiguredLineArrowheads(canvas, x1, y1, x2, y2, legacyEndArrow, mainThickness);
            DrawCalloutShelf(canvas, startX, startY, endX, endY);
            shadowActive = true;
        }

        if (shadowActive)
            _strokePaint.ImageFilter = null;
        _strokePaint.Color = fillColor;
        _strokePaint.StrokeWidth = mainThickness;
        _strokePaint.PathEffect = EnsureLinePathEffect(mainThickness);
        _arrowFillPaint.Color = fillColor;
        _arrowStrokePaint.Color = fillColor;
        _arrowStrokePaint.StrokeWidth = mainThickness;
        DrawLineGeometry(canvas, x1, y1, x2, y2, legacyEndArrow, mainThickness);
        DrawConfiguredLineArrowheads(canvas, x1, y1, x2, y2, legacyEndArrow, mainThickness);
        DrawCalloutShelf(canvas, startX, startY, endX, endY);
        _strokePaint.ImageFilter = shadow;
    }

    /// <summary>
    /// Uses the element bounds origin, the same origin ResolveGeometry reports, so replaced points
    /// sit in the same local space as the untouched ones.
    /// </summary>
    private void ResolveCalloutLineEndpoints(
        ref float x1,
        ref float y1,
        ref float x2,
        ref float y2,
        double startX,
        double startY,
        double endX,
        double endY)
    {
        var originX = (float)_element.Bounds.X;
        var originY = (float)_element.Bounds.Y;
        var startLayout = ComputeCalloutLayout(startX, startY, endX, endY, GeometricCalloutAnchor.Start);
        if (startLayout.IsValid)
        {
            x1 = (float)startLayout.ShelfEnd.X - originX;
            y1 = (float)startLayout.ShelfEnd.Y - originY;
        }
        var endLayout = ComputeCalloutLayout(startX, startY, endX, endY, GeometricCalloutAnchor.End);
        if (endLayout.IsValid)
        {
            x2 = (float)endLayout.ShelfEnd.X - originX;
            y2 = (float)endLayout.ShelfEnd.Y - originY;
        }
    }

    /// <summary>
    /// Skips all callout text when callouts are off or sized non-positive; each anchor whose bit is
    /// set in the suppressed flags is skipped on its own.
    /// </summary>
    private void DrawCalloutText(
        SKCanvas canvas,
        float opacity,
        double startX,
        double startY,
        double endX,
        double endY,
        GeometricCalloutAnchor suppressedCalloutAnchor)
    {
        if (!_props.HasCallout || _props.CalloutWidth <= 0 || _props.CalloutHeight <= 0)
        {
            return;
        }

        if ((suppressedCalloutAnchor & GeometricCalloutAnchor.Start) == 0)
            DrawCalloutText(canvas, opacity, startX, startY, endX, endY, GeometricCalloutAnchor.Start, _startCalloutTextRenderer);
        if ((suppressedCalloutAnchor & GeometricCalloutAnchor.End) == 0)
            DrawCalloutText(canvas, opacity, startX, startY, endX, endY, GeometricCalloutAnchor.End, _endCalloutTextRenderer);
    }

    private void DrawCalloutText(
        SKCanvas canvas,
        float opacity,
        double startX,
        double startY,
        double endX,
        double endY,
        GeometricCalloutAnchor anchor,
        TextCanvasRenderer textRenderer)
    {
        var calloutLayout = ComputeCalloutLayout(startX, startY, endX, endY, anchor);
        if (!calloutLayout.IsValid)
        {
            return;
        }

        var calloutBounds = calloutLayout.TextBounds;
        var textOffsetX = anchor == GeometricCalloutAnchor.Start ? _startCalloutTextOffsetX : _endCalloutTextOffsetX;
        var textOffsetY = anchor == GeometricCalloutAnchor.Start ? _startCalloutTextOffsetY : _endCalloutTextOffsetY;

        // Translate the canvas so the text renderer's (0,0) origin lands at the callout's
        // top-left while preserving the ink centering calculated during layout.
        var savedCount = canvas.SaveCount;
        // RestoreToCount returns the canvas to the saved depth even if the text renderer throws or
        // leaves extra saves behind.
        canvas.Save();
        try
        {
            canvas.Translate(
                (float)(calloutBounds.Left - _element.Bounds.Left) + textOffsetX,
                (float)(calloutBounds.Top - _element.Bounds.Top) + textOffsetY);
            textRenderer.DrawOnCanvas(
                canvas,
                opacity,
                new SKColor(_props.CalloutColorR, _props.CalloutColorG, _props.CalloutColorB, _props.CalloutColorA));
        }
        finally
        {
            canvas.RestoreToCount(savedCount);
        }
    }

    /// <summary>
    /// Disposes and clears the cached filter when shadows are off. Otherwise it rebuilds only when
    /// the color, capped blur or offset differs from the cached key; the blur is halved into the
    /// sigma for both axes, so blur 10 becomes sigma 5.
    /// </summary>
    private SKImageFilter? EnsureShadowFilter()
    {
        if (!_props.HasShadow)
        {
            _shadowFilter?.Dispose();
            _shadowFilter = null;
            _shadowKey = default;
            return null;
        }

        var key = (R: _props.ShadowR, G: _props.ShadowG, B: _props.ShadowB, A: _props.ShadowA,
                   Blur: EffectiveShadowBlur, Dx: _props.ShadowDx, Dy: _props.ShadowDy);
        if (_shadowFilter is null || key != _shadowKey)
        {
            _shadowFilter?.Dispose();
            var top = key.Blur * 0.5f;
            _shadowFilter = SKImageFilter.CreateDropShadow(
                key.Dx, key.Dy, top, top, new SKColor(key.R, key.G, key.B, key.A));
            _shadowKey = key;
        }
        return _shadowFilter;
    }

    /// <summary>
    /// Returns the cached effect when style and thickness match the last key. Dash uses on and off
    /// lengths of 6 and 4 times the thickness, each at least 1, so thickness 2 gives 12 on and 8
    /// off. Dot uses a very short on length (0.1 times thickness, at least 0.1) that the round caps
    /// widen into dots, spaced 2.5 times thickness apart, at least 1. Other styles yield null, a
    /// solid line.
    /// </summary>
    private SKPathEffect? EnsureLinePathEffect(float thickness)
    {
        var key = (_props.LineStyle, thickness);
        if (key == _linePathEffectKey)
            return _linePathEffect;

        _linePathEffect?.Dispose();
        _linePathEffect = _props.LineStyle switch
        {
            GeometricLineStyle.Dash => SKPathEffect.CreateDash(new float[]
            {
                Math.Max(1, thickness * 6),
                Math.Max(1, thickness * 4)
            }, 0),
            GeometricLineStyle.Dot => SKPathEffect.CreateDash(new float[]
            {
                Math.Max(0.1f, thickness * 0.1f),
                Math.Max(1, thickness * 2.5f)
            }, 0),
            _ => null
        };
        _linePathEffectKey = key;
        return _linePathEffect;
    }

    /// <summary>
    /// With roughness, the path is replaced by a jittered copy for both fill and stroke, and a
    /// second copy with 0.65 times the amplitude and a seed XORed with a fixed constant is stroked
    /// on top. A thickness of zero or less draws the fill only.
    /// </summary>
    private void DrawConfiguredShape(SKCanvas canvas, SKPath path, SKRect bounds, float thickness, bool hasFill)
    {
        var rough = ResolveRoughnessAmplitude(_props.Roughness, thickness);
        if (rough > 0f)
        {
            _roughShape.Update(path, bounds, _props.ContentVersion, rough, _props.RoughnessSeed);
            _roughShapeSecondary.Update(
                path,
                bounds,
                _props.ContentVersion,
                rough * 0.65f,
                _props.RoughnessSeed ^ unchecked((int)0x85ebca6b));
            path = _roughShape.Path;
        }

        if (hasFill)
            canvas.DrawPath(path, _fillPaint);
        if (thickness <= 0f)
            return;

        canvas.DrawPath(path, _strokePaint);
        if (rough > 0f)
            canvas.DrawPath(_roughShapeSecondary.Path, _strokePaint);
    }

    /// <summary>
    /// Each head points from a tangent point to its tip: the nearest elbow corner for elbow
    /// routing, the control point for curves, otherwise the opposite endpoint. An Arrow element
    /// with both endings set to None gets a filled end head. The tips are the caller's endpoints,
    /// not inset ones, because DrawLineGeometry only shortens its own copies of the coordinates.
    /// </summary>
    private void DrawConfiguredLineArrowheads(
        SKCanvas canvas,
        float x1,
        float y1,
        float x2,
        float y2,
        bool legacyEndArrow,
        float geometryThickness)
    {
        var hasNativeArrow = _props.StartEnding != GeometricLineEnding.None ||
                             _props.EndEnding != GeometricLineEnding.None;
        var curveControl = _props.CurveControlPoint;
        var controlX = (float)curveControl.X - Convert.ToSingle(_element.Bounds.X);
        var controlY = (float)curveControl.Y - Convert.ToSingle(_element.Bounds.Y);

        if (_props.LineRouting == GeometricLineRouting.Elbow)
        {
            _props.GetElbowPoints(out var firstPoint, out var secondPoint);
            var elbowX1 = (float)firstPoint.X - Convert.ToSingle(_element.Bounds.X);
            var elbowY1 = (float)firstPoint.Y - Convert.ToSingle(_element.Bounds.Y);
            var elbowX2 = (float)secondPoint.X - Convert.ToSingle(_element.Bounds.X);
            var elbowY2 = (float)secondPoint.Y - Convert.ToSingle(_element.Bounds.Y);
            if (IsArrowEnding(_props.StartEnding))
                DrawArrowhead(canvas, elbowX1, elbowY1, x1, y1, _props.StartEnding, geometryThickness, isStart: true);
            if (IsArrowEnding(_props.EndEnding))
                DrawArrowhead(canvas, elbowX2, elbowY2, x2, y2, _props.EndEnding, geometryThickness, isStart: false);
            else if (!hasNativeArrow && legacyEndArrow)
                DrawArrowhead(canvas, elbowX2, elbowY2, x2, y2, GeometricLineEnding.Filled, geometryThickness, isStart: false);
            return;
        }

        if (IsArrowEnding(_props.StartEnding))
        {
            var startTangentX = _props.HasCurve ? controlX : x2;
            var startTangentY = _props.HasCurve ? controlY : y2;
            DrawArrowhead(canvas, startTangentX, startTangentY, x1, y1, _props.StartEnding, geometryThickness, isStart: true);
        }

        if (IsArrowEnding(_props.EndEnding))
        {
            var endTangentX = _props.HasCurve ? controlX : x1;
            var endTangentY = _props.HasCurve ? controlY : y1;
            DrawArrowhead(canvas, endTangentX, endTangentY, x2, y2, _props.EndEnding, geometryThickness, isStart: false);
        }
        else if (!hasNativeArrow && legacyEndArrow)
        {
            var tangentX = _props.HasCurve ? controlX : x1;
            var tangentY = _props.HasCurve ? controlY : y1;
            DrawArrowhead(canvas, tangentX, tangentY, x2, y2, GeometricLineEnding.Filled, geometryThickness, isStart: false);
        }
    }

    /// <summary>
    /// Draws the shaft for elbow, curved or straight routing. Endpoints that carry a filled head
    /// are pulled back toward the tangent point so the shaft stops inside the head; open heads
    /// leave the endpoint in place. With roughness each segment is drawn as jittered strokes, the
    /// three elbow segments using salts 0, 1 and 2 so they jitter differently.
    /// </summary>
    private void DrawLineGeometry(
        SKCanvas canvas,
        float x1,
        float y1,
        float x2,
        float y2,
        bool legacyEndArrow,
        float geometryThickness)
    {
        if (_props.LineRouting == GeometricLineRouting.Elbow)
        {
            _props.GetElbowPoints(out var firstPoint, out var secondPoint);
            var elbowX1 = (float)firstPoint.X - Convert.ToSingle(_element.Bounds.X);
            var elbowY1 = (float)firstPoint.Y - Convert.ToSingle(_element.Bounds.Y);
            var elbowX2 = (float)secondPoint.X - Convert.ToSingle(_element.Bounds.X);
            var elbowY2 = (float)secondPoint.Y - Convert.ToSingle(_element.Bounds.Y);
            var hasNativeArrow = _props.StartEnding != GeometricLineEnding.None ||
                                 _props.EndEnding != GeometricLineEnding.None;
            InsetEndpoint(ref x1, ref y1, elbowX1, elbowY1, _props.StartEnding == GeometricLineEnding.Filled, geometryThickness, isStart: true);
            InsetEndpoint(
                ref x2,
                ref y2,
                elbowX2,
                elbowY2,
                _props.EndEnding == GeometricLineEnding.Filled || (!hasNativeArrow && legacyEndArrow),
                geometryThickness,
                isStart: false);
            if (_props.Roughness > 0f)
            {
                DrawRoughLineGeometry(canvas, x1, y1, 0f, 0f, elbowX1, elbowY1, false, 0, geometryThickness);
                DrawRoughLineGeometry(canvas, elbowX1, elbowY1, 0f, 0f, elbowX2, elbowY2, false, 1, geometryThickness);
                DrawRoughLineGeometry(canvas, elbowX2, elbowY2, 0f, 0f, x2, y2, false, 2, geometryThickness);
            }
            else
            {
                _lineGeometryPath.Reset();
                _lineGeometryPath.MoveTo(x1, y1);
                _lineGeometryPath.LineTo(elbowX1, elbowY1);
                _lineGeometryPath.LineTo(elbowX2, elbowY2);
                _lineGeometryPath.LineTo(x2, y2);
                canvas.DrawPath(_lineGeometryPath, _strokePaint);
            }
            return;
        }

        if (_props.HasCurve)
        {
            // Quadratic Bézier curve from p1 through control point to p2
            var curveControl = _props.CurveControlPoint;
            var controlX = (float)curveControl.X - Convert.ToSingle(_element.Bounds.X);
            var controlY = (float)curveControl.Y - Convert.ToSingle(_element.Bounds.Y);

            var hasNativeArrow = _props.StartEnding != GeometricLineEnding.None ||
                                 _props.EndEnding != GeometricLineEnding.None;
            InsetEndpoint(
                ref x1,
                ref y1,
                controlX,
                controlY,
                _props.StartEnding == GeometricLineEnding.Filled,
                geometryThickness,
                isStart: true);
            InsetEndpoint(
                ref x2,
                ref y2,
                controlX,
                controlY,
                _props.EndEnding == GeometricLineEnding.Filled || (!hasNativeArrow && legacyEndArrow),
                geometryThickness,
                isStart: false);

            if (_props.Roughness > 0f)
            {
                DrawRoughLineGeometry(canvas, x1, y1, controlX, controlY, x2, y2, true, 0, geometryThickness);
            }
            else
            {
                _lineGeometryPath.Reset();
                _lineGeometryPath.MoveTo(x1, y1);
                _lineGeometryPath.QuadTo(controlX, controlY, x2, y2);
                canvas.DrawPath(_lineGeometryPath, _strokePaint);
            }
        }
        else
        {
            // Straight line — shorten to leave room for arrow heads
            var dx = x2 - x1;
            var dy = y2 - y1;
            var length = MathF.Sqrt(dx * dx + dy * dy);
            // Below one unit the direction is undefined, so the line is drawn as given with no
            // insets.
            if (length < 1)
            {
                canvas.DrawLine(x1, y1, x2, y2, _strokePaint);
                return;
            }

            var hasNativeArrow = _props.StartEnding != GeometricLineEnding.None ||
                                 _props.EndEnding != GeometricLineEnding.None;
            var startArrow = _props.StartEnding == GeometricLineEnding.Filled;
            var endArrow = _props.EndEnding == GeometricLineEnding.Filled || (!hasNativeArrow && legacyEndArrow);

            // Unit direction vector
            var ux = dx / length;
            var uy = dy / length;

            // The inset is 55 percent of the head length but at most 45 percent of the line:
            // length 100 with head 20 pulls back 11, length 10 with head 40 pulls back 4.5, so the
            // two ends can never cross.
            if (startArrow)
            {
                var inset = MathF.Min(
                    length * 0.45f,
                    (float)_props.ResolveArrowheadLength(true, length, geometryThickness) * 0.55f);
                x1 += ux * inset;
                y1 += uy * inset;
            }

            if (endArrow)
            {
                var inset = MathF.Min(
                    length * 0.45f,
                    (float)_props.ResolveArrowheadLength(false, length, geometryThickness) * 0.55f);
                x2 -= ux * inset;
                y2 -= uy * inset;
            }

            if (_props.Roughness > 0f)
            {
                DrawRoughLineGeometry(canvas, x1, y1, 0f, 0f, x2, y2, false, 0, geometryThickness);
            }
            else
            {
                canvas.DrawLine(x1, y1, x2, y2, _strokePaint);
            }
        }
    }

    /// <summary>
    /// Approximates a hand-drawn stroke with two cubic passes between the same endpoints. For a
    /// curve the quadratic control point becomes the two equivalent cubic controls two thirds of
    /// the way from each end toward it; a straight segment gets controls at one and two thirds
    /// along it. Each control is pushed along the unit normal by a pseudo-random offset within plus
    /// or minus the roughness amplitude, and the second pass uses 0.55 times that amplitude.
    /// Segments shorter than 2 are drawn straight.
    /// </summary>
    private void DrawRoughLineGeometry(
        SKCanvas canvas,
        float x1,
        float y1,
        float controlX,
        float controlY,
        float x2,
        float y2,
        bool hasCurve,
        int seedSalt,
        float geometryThickness)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        var length = MathF.Sqrt(dx * dx + dy * dy);
        if (length < 2)
        {
            canvas.DrawLine(x1, y1, x2, y2, _strokePaint);
            return;
        }

        var roughness = ResolveRoughnessAmplitude(_props.Roughness, geometryThickness);

        var normalX = -dy / length;
        var normalY = dx / length;
        // A zero seed is replaced by 1, then the salt multiplied by a fixed constant with
        // wrap-around is XORed in, giving each segment its own sequence that repeats frame to
        // frame for the same seed.
        var state = (uint)(_props.RoughnessSeed == 0 ? 1 : _props.RoughnessSeed);
        state ^= (uint)((seedSalt + 1) * unchecked((int)0x9e3779b9));
        var firstControlX = hasCurve ? x1 + (controlX - x1) * (2f / 3f) : x1 + dx / 3f;
        var firstControlY = hasCurve ? y1 + (controlY - y1) * (2f / 3f) : y1 + dy / 3f;
        var secondControlX = hasCurve ? x2 + (controlX - x2) * (2f / 3f) : x1 + dx * (2f / 3f);
        var secondControlY = hasCurve ? y2 + (controlY - y2) * (2f / 3f) : y1 + dy * (2f / 3f);
        var firstOffset = NextSigned(ref state) * roughness;
        var secondOffset = NextSigned(ref state) * roughness;
        _lineGeometryPath.Reset();
        _lineGeometryPath.MoveTo(x1, y1);
        _lineGeometryPath.CubicTo(
            firstControlX + normalX * firstOffset,
            firstControlY + normalY * firstOffset,
            secondControlX + normalX * secondOffset,
            secondControlY + normalY * secondOffset,
            x2,
            y2);
        canvas.DrawPath(_lineGeometryPath, _strokePaint);

        // The state is remixed so the second pass draws offsets that differ from the first pass.
        state ^= 0x85ebca6b;
        firstOffset = NextSigned(ref state) * roughness * 0.55f;
        secondOffset = NextSigned(ref state) * roughness * 0.55f;
        _lineGeometryPath.Reset();
        _lineGeometryPath.MoveTo(x1, y1);
        _lineGeometryPath.CubicTo(
            firstControlX + normalX * firstOffset,
            firstControlY + normalY * firstOffset,
            secondControlX + normalX * secondOffset,
            secondControlY + normalY * secondOffset,
            x2,
            y2);
        canvas.DrawPath(_lineGeometryPath, _strokePaint);
    }

    /// <summary>
    /// Zero, negative or non-finite roughness means no jitter. Otherwise roughness is clamped to 2
    /// and multiplied by 0.4 times thickness (at least 1.25), capped at 24: roughness 1 with
    /// thickness 4 gives 1.6, roughness 3 with thickness 100 gives min(24, 80) = 24.
    /// </summary>
    private static float ResolveRoughnessAmplitude(float roughness, float thickness)
    {
        if (roughness <= 0f || !float.IsFinite(roughness))
        {
            return 0f;
        }

        return MathF.Min(24f, Math.Clamp(roughness, 0f, 2f) * MathF.Max(1.25f, thickness * 0.4f));
    }

    /// <summary>
    /// One xorshift step on a 32-bit state, then the low 24 bits map linearly onto -1 to 1: 0 gives
    /// -1 and 16777215 gives 1.
    /// </summary>
    private static float NextSigned(ref uint state)
    {
        state ^= state << 13;
        state ^= state >> 17;
        state ^= state << 5;
        return (state & 0x00FFFFFF) / 8388607.5f - 1f;
    }

    /// <summary>
    /// Shelves are drawn for both anchors; an anchor whose layout is invalid draws nothing.
    /// </summary>
    private void DrawCalloutShelf(
        SKCanvas canvas,
        double startX,
        double startY,
        double endX,
        double endY)
    {
        DrawCalloutShelf(canvas, startX, startY, endX, endY, GeometricCalloutAnchor.Start);
        DrawCalloutShelf(canvas, startX, startY, endX, endY, GeometricCalloutAnchor.End);
    }

    /// <summary>
    /// Each shelf is two strokes with the current stroke paint, anchor to shelf start and shelf
    /// start to shelf end, in element-local coordinates, so they take the outline or main color of
    /// whichever pass calls them.
    /// </summary>
    private void DrawCalloutShelf(
        SKCanvas canvas,
        double startX,
        double startY,
        double endX,
        double endY,
        GeometricCalloutAnchor anchor)
    {
        var calloutLayout = ComputeCalloutLayout(startX, startY, endX, endY, anchor);
        if (!calloutLayout.IsValid)
        {
            return;
        }

        var originX = (float)_element.Bounds.X;
        var originY = (float)_element.Bounds.Y;
        canvas.DrawLine(
            (float)calloutLayout.Anchor.X - originX,
            (float)calloutLayout.Anchor.Y - originY,
            (float)calloutLayout.ShelfStart.X - originX,
            (float)calloutLayout.ShelfStart.Y - originY,
            _strokePaint);
        canvas.DrawLine(
            (float)calloutLayout.ShelfStart.X - originX,
            (float)calloutLayout.ShelfStart.Y - originY,
            (float)calloutLayout.ShelfEnd.X - originX,
            (float)calloutLayout.ShelfEnd.Y - originY,
            _strokePaint);
    }

    /// <summary>
    /// The head length comes from the properties and the half-width is half of it; the base corners
    /// sit one head length back from the tip along the tail direction, offset to each side along
    /// the perpendicular. Head 20 with tail (0, 0) and tip (100, 0) gives corners (80, -10) and
    /// (80, 10). An open ending breaks the path at the tip so it strokes as a V with the line
    /// paint; a filled ending is closed, filled, then stroked so its edge matches the line
    /// thickness. Tail and tip closer than 1 draw nothing.
    /// </summary>
    private void DrawArrowhead(
        SKCanvas canvas,
        float tailX,
        float tailY,
        float tipX,
        float tipY,
        GeometricLineEnding ending,
        float geometryThickness,
        bool isStart)
    {
        var dx = tipX - tailX;
        var dy = tipY - tailY;
        var length = MathF.Sqrt(dx * dx + dy * dy);
        if (length < 1)
            return;

        var headLength = (float)_props.ResolveArrowheadLength(isStart, length, geometryThickness);
        var ux = dx / length;
        var uy = dy / length;
        var halfWidth = headLength * 0.5f;

        _arrowPath.Reset();
        _arrowPath.MoveTo(tipX, tipY);
        _arrowPath.LineTo(tipX - headLength * ux + halfWidth * uy, tipY - headLength * uy - halfWidth * ux);
        if (ending == GeometricLineEnding.Open)
            _arrowPath.MoveTo(tipX, tipY);
        _arrowPath.LineTo(tipX - headLength * ux - halfWidth * uy, tipY - headLength * uy + halfWidth * ux);

        if (ending == GeometricLineEnding.Open)
        {
            canvas.DrawPath(_arrowPath, _strokePaint);
            return;
        }

        _arrowPath.Close();
        canvas.DrawPath(_arrowPath, _arrowFillPaint);
        canvas.DrawPath(_arrowPath, _arrowStrokePaint);
    }

    /// <summary>
    /// Moves an endpoint toward its tangent point by the same rule as the straight-line inset,
    /// min(45 percent of the distance, 55 percent of the head length); a disabled end or a distance
    /// below 1 leaves it unchanged.
    /// </summary>
    private void InsetEndpoint(
        ref float endpointX,
        ref float endpointY,
        float tangentX,
        float tangentY,
        bool enabled,
        float geometryThickness,
        bool isStart)
    {
        if (!enabled)
            return;

        var dx = tangentX - endpointX;
        var dy = tangentY - endpointY;
        var length = MathF.Sqrt(dx * dx + dy * dy);
        if (length < 1)
            return;

        var headLength = (float)_props.ResolveArrowheadLength(isStart, length, geometryThickness);
        var inset = MathF.Min(length * 0.45f, headLength * 0.55f);
        endpointX += dx / length * inset;
        endpointY += dy / length * inset;
    }

    /// <summary>
    /// Only filled and open endings produce a head; any other ending value draws none.
    /// </summary>
    private static bool IsArrowEnding(GeometricLineEnding ending)
        => ending is GeometricLineEnding.Filled or GeometricLineEnding.Open;

    /// <summary>
    /// Solves the zero of the quadratic Bézier derivative, t = (start - control) / (start - 2
    /// control + end); a near-zero denominator yields NaN, which fails the range test, and only t
    /// strictly inside (0, 1) counts. Start 0, control 100, end 0 gives t = 0.5 and, through
    /// EvaluateQuadratic, a peak of 50.
    /// </summary>
    private static bool TryGetQuadraticExtremum(double start, double control, double end, out double t)
    {
        var denominator = start - 2d * control + end;
        t = Math.Abs(denominator) < 1e-6 ? double.NaN : (start - control) / denominator;
        return t > 0d && t < 1d;
    }

    private static double EvaluateQuadratic(double start, double control, double end, double t)
    {
        var inverseT = 1d - t;
        return inverseT * inverseT * start + 2d * inverseT * t * control + t * t * end;
    }

    /// <summary>
    /// A second call returns at once; the first releases both text renderers and every owned Skia
    /// object, after which the paints and paths can no longer be drawn with.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _startCalloutTextRenderer.Dispose();
        _endCalloutTextRenderer.Dispose();
        _strokePaint.Dispose();
        _fillPaint.Dispose();
        _arrowFillPaint.Dispose();
        _arrowStrokePaint.Dispose();
        _arrowPath.Dispose();
        _lineGeometryPath.Dispose();
        _shapeGeometry.Dispose();
        _linePathEffect?.Dispose();
        _linePathEffect = null;
        _ellipsePath.Dispose();
        _roughShape.Dispose();
        _roughShapeSecondary.Dispose();
        _shadowFilter?.Dispose();
        _shadowFilter = null;
    }
}
