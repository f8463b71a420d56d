/*
 * Rebuilds one SkiaSharp path so that it outlines a geometric element inside a given rectangle,
 * with the geometry chosen by the shape kind in its properties. Update clears the shared path and
 * then picks one route: vector shapes map normalized commands into the rectangle, rectangles with
 * per-corner radii go through a reusable rounded rectangle, and every other kind is drawn inline
 * or by a private builder that appends to the same path. Callers read Path after each Update and
 * must not use it after Dispose.
 */
using SkiaSharp;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>
/// Updates one reusable SKPath for geometric primitive rendering.
/// The returned path object stays the same; its geometry is replaced in place.
/// </summary>
public sealed class GeometricShapePath : IDisposable
{
    private readonly SKPath _shapePath = new();
    private readonly SKRoundRect _roundRect = new();
    /// <summary>
    /// Scratch radii reused by every exact rounded-rectangle build, in the order top-left,
    /// top-right, bottom-right, bottom-left that SetRectRadii expects.
    /// </summary>
    private readonly SKPoint[] _cornerPoints = new SKPoint[4];

    public SKPath Path => _shapePath;

    public void Update(SKRect rect, GeometricProperties props)
    {
        // Clearing first stops shapes from piling up across calls, and it restores Winding, which
        // the ring cases below replace with EvenOdd.
        _shapePath.Reset();
        _shapePath.FillType = SKPathFillType.Winding;

        if (props.ShapeKind == GeometricShapeKind.Vector)
        {
            // A vector kind with no path data leaves the path empty rather than falling back to a
            // rectangle.
            if (props.VectorPath is { } vectorPath)
                BuildVectorPath(_shapePath, rect, vectorPath);
            return;
        }

        // Per-corner radii take precedence over the single CornerRadius, but only for the two
        // rectangle kinds; every other kind ignores CornerRadii.
        if (!props.CornerRadii.IsEmpty && props.ShapeKind is GeometricShapeKind.Rectangle or GeometricShapeKind.RoundedRectangle)
        {
            BuildExactRoundedRectangle(rect, props);
            return;
        }

        var w = rect.Width;
        var h = rect.Height;
        var left = rect.Left;
        var top = rect.Top;
        var right = rect.Right;
        var bottom = rect.Bottom;
        var cx = rect.MidX;
        var cy = rect.MidY;

        switch (props.ShapeKind)
        {
            case GeometricShapeKind.Rectangle:
                if (props.CornerRadius > 0)
                {
                    // CornerRadius is a fraction of the shorter side: 0.1 on a 200x100 rect gives
                    // r = 10.
                    var r = (float)(props.CornerRadius * Math.Min(w, h));
                    _shapePath.AddRoundRect(rect, r, r);
                }
                else
                {
                    _shapePath.AddRect(rect);
                }
                break;

            case GeometricShapeKind.RoundedRectangle:
            {
                // There is no zero check here, but the same shorter-side scaling as Rectangle
                // applies.
                var r = (float)(props.CornerRadius * Math.Min(w, h));
                _shapePath.AddRoundRect(rect, r, r);
                break;
            }

            case GeometricShapeKind.Oval:
                _shapePath.AddOval(rect);
                break;

            case GeometricShapeKind.Triangle:
                // The apex sits at top centre and the base runs along the bottom edge.
                _shapePath.MoveTo(cx, top);
                _shapePath.LineTo(right, bottom);
                _shapePath.LineTo(left, bottom);
                _shapePath.Close();
                break;

            case GeometricShapeKind.Parallelogram:
            {
                // The slant is 20% of width: on a 100-wide rect the top edge starts 20 in from the
                // left and the bottom edge stops 20 short of the right.
                float skew = w * 0.2f;
                _shapePath.MoveTo(left + skew, top);
                _shapePath.LineTo(right, top);
                _shapePath.LineTo(right - skew, bottom);
                _shapePath.LineTo(left, bottom);
                _shapePath.Close();
                break;
            }

            case GeometricShapeKind.Trapezoid:
            {
                // Both top corners move in by 20% of width, so the top edge is 60% as long as the
                // full-width bottom edge.
                float skew = w * 0.2f;
                _shapePath.MoveTo(left + skew, top);
                _shapePath.LineTo(right - skew, top);
                _shapePath.LineTo(right, bottom);
                _shapePath.LineTo(left, bottom);
                _shapePath.Close();
                break;
            }

            case GeometricShapeKind.SpeechBubble:
                BuildMessagePath(rect);
                break;

            case GeometricShapeKind.Bullet:
            case GeometricShapeKind.Pentagon:
            {
                // A circle of radius half the shorter side, centred in the rect: a 200x100 rect
                // gives radius 50.
                float r = Math.Min(w, h) * 0.5f;
                _shapePath.AddCircle(cx, cy, r, SKPathDirection.Clockwise);
                break;
            }

            case GeometricShapeKind.Donut:
            case GeometricShapeKind.Ring:
            case GeometricShapeKind.RegularPolygon:
            case GeometricShapeKind.Star:
            {
                float r = Math.Min(w, h) * 0.5f;
                // Under EvenOdd the inner circle at half radius becomes a hole, so each of these
                // kinds renders as a ring whose opening is half the outer diameter.
                _shapePath.FillType = SKPathFillType.EvenOdd;
                _shapePath.AddCircle(cx, cy, r, SKPathDirection.Clockwise);
                _shapePath.AddCircle(cx, cy, r * 0.5f, SKPathDirection.Clockwise);
                break;
            }

            case GeometricShapeKind.DiagonalStripe:
            case GeometricShapeKind.Arrow:
            {
                // pw is 30% of the shorter side; the six points trace a band from the top-left
                // corner to the bottom-right corner, pw wide along each edge it touches.
                float pw = Math.Min(w, h) * 0.3f;
                _shapePath.MoveTo(left, top);
                _shapePath.LineTo(left + pw, top);
                _shapePath.LineTo(right, bottom - pw);
                _shapePath.LineTo(right, bottom);
                _shapePath.LineTo(right - pw, bottom);
                _shapePath.LineTo(left, top + pw);
                _shapePath.Close();
                break;
            }

            case GeometricShapeKind.Plus:
                BuildPlusPath(rect);
                break;

            case GeometricShapeKind.Chevron:
            {
                // The point reaches the right edge at mid-height and the notch cuts tw into the
                // left side; on a 100-wide rect, tw = 25.
                float tw = w * 0.25f;
                _shapePath.MoveTo(left, top);
                _shapePath.LineTo(right - tw, top);
                _shapePath.LineTo(right, cy);
                _shapePath.LineTo(right - tw, bottom);
                _shapePath.LineTo(left, bottom);
                _shapePath.LineTo(left + tw, cy);
                _shapePath.Close();
                break;
            }

            case GeometricShapeKind.Line:
            // Line and any kind not listed fall back to the full rectangle.
            default:
                _shapePath.AddRect(rect);
                break;
        }
    }

    private void BuildExactRoundedRectangle(SKRect rect, GeometricProperties props)
    {
        var radius = props.CornerRadii;
        // Radii are fractions: each X is scaled by width and each Y by height, so TopLeftX 0.25 on
        // a 200-wide rect gives a 50-unit horizontal radius.
        _cornerPoints[0] = new SKPoint((float)(radius.TopLeftX * rect.Width), (float)(radius.TopLeftY * rect.Height));
        _cornerPoints[1] = new SKPoint((float)(radius.TopRightX * rect.Width), (float)(radius.TopRightY * rect.Height));
        _cornerPoints[2] = new SKPoint((float)(radius.BottomRightX * rect.Width), (float)(radius.BottomRightY * rect.Height));
        _cornerPoints[3] = new SKPoint((float)(radius.BottomLeftX * rect.Width), (float)(radius.BottomLeftY * rect.Height));
        _roundRect.SetRectRadii(rect, _cornerPoints);
        _shapePath.AddRoundRect(_roundRect);
    }

    private void BuildMessagePath(SKRect rect)
    {
        // The body fills the top 85% of the height with corners of 10% of the shorter side, and
        // the tail fills the remaining 15% below.
        float r = Math.Min(rect.Width, rect.Height) * 0.1f;
        float bodyBottom = rect.Top + rect.Height * 0.85f;
        float ts = rect.Width * 0.12f;

        _shapePath.MoveTo(rect.Left + r, rect.Top);
        _shapePath.LineTo(rect.Right - r, rect.Top);
        // Each QuadTo uses the sharp corner as its control point, which rounds that corner off
        // between the two tangent points r away.
        _shapePath.QuadTo(rect.Right, rect.Top, rect.Right, rect.Top + r);
        _shapePath.LineTo(rect.Right, bodyBottom - r);
        _shapePath.QuadTo(rect.Right, bodyBottom, rect.Right - r, bodyBottom);
        // The tail's base runs from left+r+ts to left+r+2ts, and its tip drops straight down from
        // left+r+ts, giving a tail with a vertical left edge.
        _shapePath.LineTo(rect.Left + r + ts * 2, bodyBottom);
        _shapePath.LineTo(rect.Left + r + ts, rect.Bottom);
        _shapePath.LineTo(rect.Left + r + ts, bodyBottom);
        _shapePath.LineTo(rect.Left + r, bodyBottom);
        _shapePath.QuadTo(rect.Left, bodyBottom, rect.Left, bodyBottom - r);
        _shapePath.LineTo(rect.Left, rect.Top + r);
        _shapePath.QuadTo(rect.Left, rect.Top, rect.Left + r, rect.Top);
        _shapePath.Close();
    }

    private void BuildPlusPath(SKRect rect)
    {
        // Each bar's half-thickness is 15% of its dimension, so on a 100x100 rect both arms are 30
        // thick and centred.
        float th = rect.Width * 0.15f;
        float tv = rect.Height * 0.15f;
        float cx = rect.MidX;
        float cy = rect.MidY;

        _shapePath.MoveTo(cx - th, rect.Top);
        _shapePath.LineTo(cx + th, rect.Top);
        _shapePath.LineTo(cx + th, cy - tv);
        _shapePath.LineTo(rect.Right, cy - tv);
        _shapePath.LineTo(rect.Right, cy + tv);
        _shapePath.LineTo(cx + th, cy + tv);
        _shapePath.LineTo(cx + th, rect.Bottom);
        _shapePath.LineTo(cx - th, rect.Bottom);
        _shapePath.LineTo(cx - th, cy + tv);
        _shapePath.LineTo(rect.Left, cy + tv);
        _shapePath.LineTo(rect.Left, cy - tv);
        _shapePath.LineTo(cx - th, cy - tv);
        _shapePath.Close();
    }

    public static void BuildVectorPath(SKPath target, SKRect bounds, VectorPathData path)
    {
        // Coordinates are normalized to bounds: (0, 0) maps to the top-left corner and (1, 1) to
        // the bottom-right, so (0.5, 1) in a 200x100 rect at the origin maps to (100, 100).
        SKPoint Map(Point2D point) => new(
            bounds.Left + (float)point.X * bounds.Width,
            bounds.Top + (float)point.Y * bounds.Height);

        // Being static, this method can fill any caller's path; it resets that path and sets the
        // fill rule from the data before appending commands.
        target.Reset();
        target.FillType = path.FillRule == VectorPathFillRule.EvenOdd ? SKPathFillType.EvenOdd : SKPathFillType.Winding;
        foreach (var command in path.Commands)
        {
            // All three points are mapped for every command, though each verb reads only the ones
            // it needs; an unrecognized verb adds nothing.
            var first = Map(command.First);
            var second = Map(command.Second);
            var third = Map(command.Third);
            switch (command.Verb)
            {
                case VectorPathVerb.MoveTo: target.MoveTo(first); break;
                case VectorPathVerb.LineTo: target.LineTo(first); break;
                case VectorPathVerb.QuadraticTo: target.QuadTo(first, second); break;
                case VectorPathVerb.CubicTo: target.CubicTo(first, second, third); break;
                case VectorPathVerb.Close: target.Close(); break;
            }
        }
    }

    public void Dispose()
    {
        // This frees the native path and rounded rectangle, so a Path reference taken earlier must
        // not be used afterwards.
        _shapePath.Dispose();
        _roundRect.Dispose();
    }
}
