/*
 * Draws a straight segment between two points and implements the GeometricElement operations for
 * it: bounds pad the segment's box by half the pen width plus 2, move and scale shift or scale
 * both endpoints about a center, and hit testing uses the inherited point-to-segment distance.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace CallaVia.Studio.Interfaces;

/// <summary>
/// Represents a straight line using Avalonia.
/// </summary>
public class LineElement : GeometricElement
{
    public Point StartPoint { get; set; }
    public Point EndPoint { get; set; }

    public LineElement(Point startPoint, Point endPoint, IBrush brush, double thickness)
        : base(brush, thickness)
    {
        StartPoint = startPoint;
        EndPoint = endPoint;
    }

    public override Dictionary<string, object> ExportProperties()
    {
        // Endpoints are divided by 1920 and 1080, so (1920, 0) exports as x 1.0, y 0.0, and a
        // brush that is not a SolidColorBrush exports the fallback color string.
        return new Dictionary<string, object>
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
    }

    protected override void DrawGeometry(DrawingContext context, Pen pen)
    {
        context.DrawLine(pen, StartPoint, EndPoint);
    }

    public override Rect GetBounds()
    {
        var left = Math.Min(StartPoint.X, EndPoint.X);
        var top = Math.Min(StartPoint.Y, EndPoint.Y);
        var right = Math.Max(StartPoint.X, EndPoint.X);
        var bottom = Math.Max(StartPoint.Y, EndPoint.Y);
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
        // Scales both endpoints about center: with factor 0.5 and center (100,100), endpoint
        // (200,100) moves to (150,100).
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
        // The tolerance is the pen thickness but never below 5, so thin lines stay easy to click:
        // with Thickness 1, any point within 5 units of the segment is a hit.
        var hitAreaBuffer = Math.Max(5.0, Thickness);
        return DistanceToLine(point, StartPoint, EndPoint) <= hitAreaBuffer;
    }
}
