/*
 * Shared base for the shape classes shown here: an Avalonia control implementing
 * IAnimatableSlideElement that holds the pen brush, thickness, selection and capture flags, an id
 * and animation metadata, while subclasses supply geometry, bounds, move, scale, hit testing and
 * export. Render calls Draw, which paints an optional selection halo and then the shape, both
 * through the subclass's DrawGeometry with different pens. The Update methods let animation code
 * change brush, thickness, opacity and visibility in place, with brush, thickness and opacity
 * requesting a redraw only when the value actually changes.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Interfaces;

namespace CallaVia.Studio.Interfaces;

/// <summary>
/// Base class for geometric drawing elements using Avalonia.
/// </summary>
public abstract class GeometricElement : Control, IAnimatableSlideElement
{
    /// <summary>
    /// Never null: the AnimationMetadata setter replaces a null assignment with a fresh instance.
    /// </summary>
    private ElementAnimationMetadata _animationMetadata = new();
    /// <summary>
    /// Each instance starts with a new GUID string; the public Id setter can overwrite it.
    /// </summary>
    private string _id = Guid.NewGuid().ToString();

    public IBrush Brush { get; set; }
    public double Thickness { get; set; }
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

    protected GeometricElement(IBrush brush, double thickness)
    {
        Brush = brush;
        Thickness = thickness;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        Draw(context, IsSelected);
    }

    public void Draw(DrawingContext context, bool isSelected)
    {
        // The halo is skipped while InkCanvas.IsCapturingForRecording is set, so captured frames
        // show the shape without its selection marking.
        if (isSelected && !InkCanvas.IsCapturingForRecording)
        {
            // Draw selection highlight
            var highlightPen = new Pen(
                new SolidColorBrush(Color.Parse("#4D87CE"), 1.0),
                Thickness + 4,
                null,
                PenLineCap.Flat,
                PenLineJoin.Miter,
                10
            )
            {
                // The initializer overrides the Flat cap and Miter join passed to the constructor
                // with Round ones; the main pen below does the same.
                LineJoin = PenLineJoin.Round,
                LineCap = PenLineCap.Round
            };

            // Drawn before the real pen with a width of Thickness + 4, so the shape painted next
            // covers its middle and leaves a 2-unit rim on each side.
            DrawGeometry(context, highlightPen);
        }

        // Draw the actual geometry
        var pen = new Pen(
            Brush,
            Thickness,
            null,
            PenLineCap.Flat,
            PenLineJoin.Miter,
            10
        )
        {
            LineJoin = PenLineJoin.Round,
            LineCap = PenLineCap.Round
        };

        DrawGeometry(context, pen);
    }

    protected abstract void DrawGeometry(DrawingContext context, Pen pen);
    public abstract Rect GetBounds();

    /// <summary>
    /// The default selection test checks only the padded bounding box, so a selection touching an
    /// empty corner of a shape's bounds still selects it.
    /// </summary>
    public virtual bool Intersects(Rect selectionRect)
    {
        return GetBounds().Intersects(selectionRect);
    }

    public abstract void Move(Vector delta);
    public abstract void Scale(Point center, double scaleFactor);
    public abstract bool HitTest(Point point);

    public virtual void ImportProperties(Dictionary<string, object> properties)
    {
    }

    public abstract Dictionary<string, object> ExportProperties();

    /// <summary>
    /// Updates the geometry's brush color without recreating the geometry.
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
    /// Updates the geometry's thickness without recreating the geometry.
    /// This allows animations to change thickness dynamically.
    /// </summary>
    public void UpdateThickness(double newThickness)
    {
        // Changes of 0.01 or less are ignored: an animation stepping from 2.000 to 2.005 causes
        // neither an update nor a redraw.
        if (Math.Abs(newThickness - Thickness) > 0.01)
        {
            Thickness = newThickness;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Updates the geometry's opacity without recreating the geometry.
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
    /// Updates the geometry's visibility without recreating the geometry.
    /// This allows animations to show/hide elements dynamically.
    /// </summary>
    public void UpdateVisibility(bool isVisible)
    {
        IsVisible = isVisible;
    }

    /// <summary>
    /// Calculates distance from point to line segment.
    /// </summary>
    protected static double DistanceToLine(Point p, Point lineStart, Point lineEnd)
    {
        var dx = p.X - lineStart.X;
        var dy = p.Y - lineStart.Y;
        // Holds the squared segment length, which is exactly the divisor the projection below
        // needs, so no square root is taken here.
        var lineLength = (lineEnd.X - lineStart.X) * (lineEnd.X - lineStart.X) +
                         (lineEnd.Y - lineStart.Y) * (lineEnd.Y - lineStart.Y);

        // t is the projection of p onto the segment as a fraction of its length; a zero-length
        // segment leaves t at -1, so the start point becomes the nearest point.
        var t = -1.0;
        if (lineLength != 0)
        {
            t = dx * (lineEnd.X - lineStart.X) + dy * (lineEnd.Y - lineStart.Y);
            t /= lineLength;
        }

        double nearestX, nearestY;
        // Clamping t to the ends measures distance to the segment, not the infinite line: for
        // segment (0,0)-(10,0) and p (15,3), t is 1.5, the nearest point is (10,0) and the
        // distance is sqrt(25 + 9), about 5.83.
        if (t < 0)
        {
            nearestX = lineStart.X;
            nearestY = lineStart.Y;
        }
        else if (t > 1)
        {
            nearestX = lineEnd.X;
            nearestY = lineEnd.Y;
        }
        else
        {
            nearestX = lineStart.X + t * (lineEnd.X - lineStart.X);
            nearestY = lineStart.Y + t * (lineEnd.Y - lineStart.Y);
        }

        dx = p.X - nearestX;
        dy = p.Y - nearestY;

        return Math.Sqrt(dx * dx + dy * dy);
    }

    // ISlideElement interface implementation
    bool ISlideElement.IsVisible 
    { 
        // These explicit members forward to the Control's own IsVisible and ZIndex, so setting
        // either through ISlideElement changes what Avalonia renders.
        get => base.IsVisible; 
        set => base.IsVisible = value; 
    }
    int ISlideElement.ZIndex 
    { 
        get => base.ZIndex; 
        set => base.ZIndex = value; 
    }
}
