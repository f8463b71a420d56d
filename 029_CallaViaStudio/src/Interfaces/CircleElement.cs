/*
 * Draws an ellipse inscribed in the box spanned by two corner points, with an optional solid fill
 * under the pen outline, and supplies the bounds, move, scale, hit-test and export operations that
 * GeometricElement requires. Drawing, bounds and hit testing each derive the box from StartPoint
 * and EndPoint with Min and Max, so the two points may be in any order and these operations agree
 * after a drag in any direction.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CallaVia.Studio.Interfaces;

/// <summary>
/// Represents a circular/elliptical geometric shape.
/// </summary>
public class CircleElement : GeometricElement
{
    /// <summary>
    /// One corner of the ellipse's bounding box; which corner it is depends on the drag direction,
    /// because every consumer normalizes the pair with Min and Max.
    /// </summary>
    public Point StartPoint { get; set; }
    public Point EndPoint { get; set; }
    /// <summary>
    /// When null the ellipse is outline only: no fill is painted, no fillColor key is exported, and
    /// only points near the outline count as hits.
    /// </summary>
    public Color? FillColor { get; set; }

    public CircleElement(
        Point startPoint,
        Point endPoint,
        IBrush brush,
        double thickness,
        Color? fillColor = null)
        : base(brush, thickness)
    {
        StartPoint = startPoint;
        EndPoint = endPoint;
        FillColor = fillColor;
    }

    public override Dictionary<string, object> ExportProperties()
    {
        // Coordinates are divided by 1920 and 1080, so a point at (960, 540) exports as x 0.5, y
        // 0.5; a brush that is not a SolidColorBrush exports the fallback color string instead.
        var props = new Dictionary<string, object>
        {
            ["startPoint"] = new
            {
                x = StartPoint.X / 1920.0,
                y = StartPoint.Y / 1080.0
            },
            ["endPoint"] = new
            {
                x = EndPoint.X / 1920.0,
                y = EndPoint.Y / 1080.0
            },
            ["color"] = (Brush as SolidColorBrush)?.Color.ToString() ?? "#FF000000",
            ["thickness"] = Thickness
        };

        if (FillColor.HasValue)
        {
            props["fillColor"] = FillColor.Value.ToString();
        }

        return props;
    }

    protected override void DrawGeometry(DrawingContext context, Pen pen)
    {
        var geometry = GetEllipseGeometry();

        // Draw fill if set
        if (FillColor.HasValue)
        {
            var fillBrush = new SolidColorBrush(FillColor.Value, 1.0);
            // The fill is painted first with no pen, so the outline drawn next stays on top of it.
            context.DrawGeometry(fillBrush, null, geometry);
        }

        // Draw outline
        context.DrawGeometry(null, pen, geometry);
    }

    private EllipseGeometry GetEllipseGeometry()
    {
        var left = Math.Min(StartPoint.X, EndPoint.X);
        var top = Math.Min(StartPoint.Y, EndPoint.Y);
        var right = Math.Max(StartPoint.X, EndPoint.X);
        var bottom = Math.Max(StartPoint.Y, EndPoint.Y);

        return new EllipseGeometry(new Rect(left, top, right - left, bottom - top));
    }

    public override Rect GetBounds()
    {
        var left = Math.Min(StartPoint.X, EndPoint.X);
        var top = Math.Min(StartPoint.Y, EndPoint.Y);
        var right = Math.Max(StartPoint.X, EndPoint.X);
        var bottom = Math.Max(StartPoint.Y, EndPoint.Y);
        // The margin adds half the pen width plus 2 on every side: with Thickness 4 the box grows
        // by 4 on each side, 8 in width and in height.
        var margin = Thickness / 2 + 2;

        return new Rect(
            left - margin,
            top - margin,
            right - left + margin * 2,
            bottom - top + margin * 2
        );
    }

    public override void Move(Vector delta)
    {
        StartPoint += delta;
        EndPoint += delta;
        InvalidateVisual();
    }

    public override void Scale(Point center, double scaleFactor)
    {
        // Each corner moves along its line from center by scaleFactor: with center (0,0) and
        // factor 2, StartPoint (10,20) becomes (20,40); a negative factor swaps the corners, which
        // the Min/Max normalization absorbs.
        var startDelta = StartPoint - center;
        startDelta *= scaleFactor;
        StartPoint = center + startDelta;

        var endDelta = EndPoint - center;
        endDelta *= scaleFactor;
        EndPoint = center + endDelta;

        InvalidateVisual();
    }

    public override bool HitTest(Point point)
    {
        var left = Math.Min(StartPoint.X, EndPoint.X);
        var top = Math.Min(StartPoint.Y, EndPoint.Y);
        var right = Math.Max(StartPoint.X, EndPoint.X);
        var bottom = Math.Max(StartPoint.Y, EndPoint.Y);
        
        var centerX = (left + right) / 2;
        var centerY = (top + bottom) / 2;
        var radiusX = (right - left) / 2;
        var radiusY = (bottom - top) / 2;

        // A zero-width or zero-height ellipse would make this a division by zero, giving infinity or
        // NaN, so such an ellipse is never hit.
        if (radiusX <= 0 || radiusY <= 0)
        {
            return false;
        }
        // Maps the point onto the unit circle of this ellipse, so a distance of exactly 1.0 lies
        // on the outline and less than 1.0 lies inside.
        var normalizedX = (point.X - centerX) / radiusX;
        var normalizedY = (point.Y - centerY) / radiusY;
        var distance = Math.Sqrt(normalizedX * normalizedX + normalizedY * normalizedY);
        
        // The pixel tolerance, at least 5, is converted to the normalized scale by dividing by the
        // smaller radius: with Thickness 2 and radii 50 and 25 it is 5 / 25 = 0.2, so distances
        // from 0.8 to 1.2 count as hits.
        var hitAreaBuffer = Math.Max(5.0, Thickness) / Math.Min(radiusX, radiusY);
        
        // A filled ellipse is hit anywhere inside it; an unfilled one only within the band around
        // the outline checked below.
        if (FillColor.HasValue && distance <= 1.0)
        {
            return true;
        }
        
        return Math.Abs(distance - 1.0) <= hitAreaBuffer;
    }
}
