/*
 * Renders a freehand ink stroke as a polyline or midpoint-smoothed curve through a list of points,
 * and implements the slide-element operations for it as an Avalonia control. Render calls Draw,
 * which needs at least two points and paints an optional selection halo and then the stroke, each
 * from a StreamGeometry built by CreateGeometry. Move and Scale rewrite the Points list in place,
 * while bounds, intersection and hit testing all use the raw points' bounding box. The Update
 * methods let animation code change brush, thickness, opacity and visibility in place, and
 * ExportProperties serializes points, color, thickness and tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Interfaces;

namespace CallaVia.Studio.Interfaces;

public class StrokeElement : Control, IAnimatableSlideElement
{
    /// <summary>
    /// Never null: the AnimationMetadata setter replaces a null assignment with a fresh instance.
    /// </summary>
    private ElementAnimationMetadata _animationMetadata = new();
    private string _id = Guid.NewGuid().ToString();

    public InkTool Tool { get; }
    public IBrush Brush { get; set; }
    public double Thickness { get; set; }
    /// <summary>
    /// Holds the very list passed to the constructor when it is not null; Move and Scale overwrite
    /// its entries in place, so the caller's list changes too.
    /// </summary>
    public List<Point> Points { get; }
    /// <summary>
    /// When true and the stroke has more than two points, CreateGeometry draws quadratic curves
    /// instead of straight segments.
    /// </summary>
    public bool EnableSmoothing { get; set; } = true;
    public bool IsSelected { get; set; }
    public bool IsIncludedInCapture { get; set; } = true;

    public ElementAnimationMetadata AnimationMetadata
    {
        get => _animationMetadata;
        set => _animationMetadata = value ?? new ElementAnimationMetadata();
    }

    public string Id
    {
        get => _id;
        set => _id = value;
    }

    public StrokeElement(InkTool tool, IBrush brush, double thickness, List<Point> points)
    {
        Tool = tool;
        Brush = brush;
        Thickness = thickness;
        Points = points ?? new List<Point>();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        Draw(context, IsSelected);
    }

    public void Draw(DrawingContext context, bool isSelected)
    {
        // A stroke with zero or one point draws nothing, even when selected; this also keeps
        // CreateGeometry from reading stroke[0] of an empty list.
        if (Points.Count < 2) return;

        // The halo is skipped during recording capture and uses a pen 4 wider than the stroke, so
        // the stroke drawn next leaves a 2-unit rim on each side.
        if (isSelected && !InkCanvas.IsCapturingForRecording)
        {
            // Draw selection highlight
            var highlightPen = new Pen(
                new SolidColorBrush(Color.Parse("#4D87CE"), 1.0),
                Thickness + 4,
                null, // Use default DashStyle
                PenLineCap.Flat,
                PenLineJoin.Miter,
                10
            )
            {
                LineJoin = PenLineJoin.Round,
                LineCap = PenLineCap.Round
            };

            var highlightGeometry = CreateGeometry(Points);
            context.DrawGeometry(null, highlightPen, highlightGeometry);
        }

        // Draw the actual stroke
        var pen = new Pen(Brush, Thickness, null, PenLineCap.Flat, PenLineJoin.Miter, 10)
        {
            LineJoin = PenLineJoin.Round,
            LineCap = PenLineCap.Round
        };

        var geometry = CreateGeometry(Points);
        context.DrawGeometry(null, pen, geometry);
    }

    public Rect GetBounds()
    {
        // An empty stroke returns the default Rect, a zero-size rectangle at the origin.
        if (Points.Count == 0) return default;

        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;

        foreach (var p in Points)
        {
            if (p.X < minX) minX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.X > maxX) maxX = p.X;
            if (p.Y > maxY) maxY = p.Y;
        }

        // The box covers only the raw points, with no allowance for thickness, so a perfectly
        // horizontal stroke has zero height.
        return new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    /// <summary>
    /// Rectangle selection compares only this stroke's bounding box with the selection rectangle.
    /// </summary>
    public bool Intersects(Rect selectionRect)
    {
        if (!GetBounds().Intersects(selectionRect)) return false;
        return true;
    }

    public void Move(Vector delta)
    {
        for (int i = 0; i < Points.Count; i++)
        {
            Points[i] += delta;
        }
        InvalidateVisual();
    }

    public void Scale(Point center, double scaleFactor)
    {
        for (int i = 0; i < Points.Count; i++)
        {
            var p = Points[i];
            var delta = p - center;
            delta *= scaleFactor;
            Points[i] = center + delta;
        }
        InvalidateVisual();
    }

    public bool HitTest(Point point)
    {
        // Hit testing uses the same unpadded box: for points (0,0) and (10,10), a click at (9,1)
        // hits even though it is far from the drawn diagonal.
        return GetBounds().Contains(point);
    }

    private StreamGeometry CreateGeometry(List<Point> stroke)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // The figure is opened with isFilled false, so the geometry is only stroked, never
            // filled.
            ctx.BeginFigure(stroke[0], false);
            
            // Each interior point becomes a control point and the curve runs to the midpoint
            // between it and the next point: for points A, B, C the path is A, a curve through B's
            // pull to mid(B,C), then a line to C.
            if (EnableSmoothing && stroke.Count > 2)
            {
                // Basic smoothing using quadratic beziers through midpoints
                for (int i = 1; i < stroke.Count - 1; i++)
                {
                    var p1 = stroke[i];
                    var p2 = stroke[i + 1];

                    var t = MidPoint(p1, p2);

                    ctx.QuadraticBezierTo(p1, t);
                }
                
                // Closes the gap from the last midpoint to the actual final point, so the stroke
                // still ends where the input ended.
                ctx.LineTo(stroke[stroke.Count - 1]);
            }
            else
            {
                for (int i = 1; i < stroke.Count; i++)
                {
                    ctx.LineTo(stroke[i]);
                }
            }
        }
        return geometry;
    }

    private Point MidPoint(Point a, Point b)
    {
        return new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
    }

    /// <summary>
    /// Updates the stroke's brush color without recreating the element.
    /// This allows animations to change color dynamically.
    /// </summary>
    public void UpdateBrush(IBrush newBrush)
    {
        // Compared by reference, so a new brush object with the same color still replaces the old
        // one and triggers a redraw.
        if (newBrush != Brush)
        {
            Brush = newBrush;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Updates the stroke's thickness without recreating the element.
    /// This allows animations to change thickness dynamically.
    /// </summary>
    public void UpdateThickness(double newThickness)
    {
        // Changes of 0.01 or less are skipped, avoiding redraws for tiny animation steps.
        if (Math.Abs(newThickness - Thickness) > 0.01)
        {
            Thickness = newThickness;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Updates the stroke's opacity without recreating the element.
    /// This allows animations to change opacity dynamically.
    /// </summary>
    public void UpdateOpacity(double newOpacity)
    {
        if (Math.Abs(newOpacity - Opacity) > 0.01)
        {
            Opacity = newOpacity;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Updates the stroke's visibility without recreating the element.
    /// This allows animations to show/hide elements dynamically.
    /// </summary>
    public void UpdateVisibility(bool isVisible)
    {
        IsVisible = isVisible;
    }

    public Dictionary<string, object> ExportProperties()
    {
        return new Dictionary<string, object>
        {
            ["points"] = Points.Select(p => new CallaVia.Studio.Domain.Serialization.PointDto(p.X / 1920.0, p.Y / 1080.0)).ToList(),
            ["color"] = (Brush as SolidColorBrush)?.Color.ToString() ?? "#FF000000",
            ["thickness"] = Thickness,
            ["tool"] = Tool.ToString()
        };
    }

    public void ImportProperties(Dictionary<string, object> properties)
    {
    }

    // ISlideElement interface implementation
    // Note: These properties are already defined in Control class as IsVisible and ZIndex
    // Explicit interface implementation maps them to Control's properties
    bool ISlideElement.IsVisible 
    { 
        get => base.IsVisible; 
        set => base.IsVisible = value; 
    }
    int ISlideElement.ZIndex 
    { 
        get => base.ZIndex; 
        set => base.ZIndex = value; 
    }
}
