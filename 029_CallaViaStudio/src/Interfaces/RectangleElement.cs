/*
 * Draws an axis-aligned rectangle spanned by two corner points, optionally filled, and implements
 * the GeometricElement operations for it. GetRectFromPoints normalizes the corners with Min and
 * Max and is shared by drawing, bounds and hit testing, so the points may be in any order.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CallaVia.Studio.Interfaces;

/// <summary>
/// Represents a rectangle/square geometric shape.
/// </summary>
public class RectangleElement : GeometricElement
{
    public Point StartPoint { get; set; }
    public Point EndPoint { get; set; }
    /// <summary>
    /// Null means outline only; it also decides whether the interior counts as a hit and whether a
    /// fillColor key is exported.
    /// </summary>
    public Color? FillColor { get; set; }

    public RectangleElement(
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
        // Same export format as the other shapes: corners divided by 1920 and 1080, a color string
        // with a fallback for non-solid brushes, thickness, and fillColor only when set.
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
        var rect = GetRectFromPoints();

        // Draw fill if set
        if (FillColor.HasValue)
        {
            var fillBrush = new SolidColorBrush(FillColor.Value, 1.0);
            // The fill is painted first with no pen so the outline drawn next stays on top.
            context.DrawRectangle(fillBrush, null, rect);
        }

        // Draw outline
        context.DrawRectangle(null, pen, rect);
    }

    private Rect GetRectFromPoints()
    {
        var left = Math.Min(StartPoint.X, EndPoint.X);
        var top = Math.Min(StartPoint.Y, EndPoint.Y);
        var right = Math.Max(StartPoint.X, EndPoint.X);
        var bottom = Math.Max(StartPoint.Y, EndPoint.Y);

        return new Rect(left, top, right - left, bottom - top);
    }

    public override Rect GetBounds()
    {
        var rect = GetRectFromPoints();
        var margin = Thickness / 2 + 2;
        // Inflate grows every side by the margin: Thickness 6 gives margin 5, so a 100x50
        // rectangle becomes 110x60.
        return rect.Inflate(margin);
    }

    public override void Move(Vector delta)
    {
        StartPoint += delta;
        EndPoint += delta;
        InvalidateVisual();
    }

    public override void Scale(Point center, double scaleFactor)
    {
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
        var rect = GetRectFromPoints();
        // The hit band extends this many units on both sides of the border, never less than 5.
        var hitAreaBuffer = Math.Max(5.0, Thickness);
        
        // If filled, check if point is inside
        if (FillColor.HasValue && rect.Contains(point))
        {
            return true;
        }
        
        // Check if point is near the border
        var outerRect = rect.Inflate(hitAreaBuffer);
        // A border hit lies inside the inflated rectangle but outside the deflated one: with
        // Thickness 2 and rect (0,0,100,100), the point (3,50) hits and (50,50) hits only when
        // filled.
        var innerRect = rect.Deflate(hitAreaBuffer);
        return outerRect.Contains(point) && !innerRect.Contains(point);
    }
}
