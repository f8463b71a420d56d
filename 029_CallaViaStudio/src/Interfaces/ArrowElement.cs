/*
 * Draws an arrow between two points as a straight line plus a filled triangular head, and
 * implements the base element's export, bounds, move, scale and hit-test operations for it. The
 * head length is computed with the same formula in DrawGeometry and GetBounds, so a change to one
 * needs the same change in the other. Move and Scale change both endpoints and then call
 * InvalidateVisual so the arrow is redrawn.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace CallaVia.Studio.Interfaces;

public class ArrowElement : GeometricElement
{
    public Point StartPoint { get; set; }
    public Point EndPoint { get; set; }

    public ArrowElement(Point startPoint, Point endPoint, IBrush brush, double thickness)
        : base(brush, thickness)
    {
        StartPoint = startPoint;
        EndPoint = endPoint;
    }

    /// <summary>
    /// X is divided by 1920 and Y by 1080, so a point at (960, 540) exports as {x = 0.5, y = 0.5}.
    /// The color is exported only for a SolidColorBrush; any other brush, or a null one, exports as
    /// opaque black "#FF000000".
    /// </summary>
    public override Dictionary<string, object> ExportProperties()
    {
        return new Dictionary<string, object>
        {
            ["startPoint"] = new { x = StartPoint.X / 1920, y = StartPoint.Y / 1080 },
            ["endPoint"] = new { x = EndPoint.X / 1920, y = EndPoint.Y / 1080 },
            ["color"] = (Brush as SolidColorBrush)?.Color.ToString() ?? "#FF000000",
            ["thickness"] = Thickness
        };
    }
    
    protected override void DrawGeometry(DrawingContext context, Pen? pen)
    {
        // Atan2 gives the line's direction in radians and still works for vertical lines, where
        // the X difference is zero.
        var angle = Math.Atan2(EndPoint.Y - StartPoint.Y, EndPoint.X - StartPoint.X);
        
        // Размер наконечника плюс ограничения по краям
        var arrowSize = Math.Max(15, Thickness * 5); 
        
        var distance = Avalonia.Vector.Distance(StartPoint, EndPoint);
        var maxSize = distance * 0.3; // Чтобы стрелка не закрывала всю линию, если она короткая
        // Example: Thickness 2 gives a wanted head of max(15, 10) = 15, but on a 40-unit line the
        // cap is 40 * 0.3 = 12, so the head is 12 long.
        var actualSize = Math.Min(arrowSize, maxSize);
        
        var arrowAngle = Math.PI / 6.0; // 30 градусов
        
        // Each barb point lies actualSize back from the tip, turned 30 degrees to one side of the
        // line's direction; arrowPoint2 uses the other side.
        var arrowPoint1 = new Point(
            EndPoint.X - actualSize * Math.Cos(angle - arrowAngle),
            EndPoint.Y - actualSize * Math.Sin(angle - arrowAngle)
        );
        
        var arrowPoint2 = new Point(
            EndPoint.X - actualSize * Math.Cos(angle + arrowAngle),
            EndPoint.Y - actualSize * Math.Sin(angle + arrowAngle)
        );
        
        // Укорачиваем основную линию, чтобы она не выезжала из-под наконечника 
        // (делаем линии встык, чтобы стыки смотрелись красиво)
        var lineEndPoint = new Point(
            EndPoint.X - actualSize * Math.Cos(angle) * 0.8,
            EndPoint.Y - actualSize * Math.Sin(angle) * 0.8
        );
        
        // The shaft ends 0.8 of the head length short of the tip, so its end is hidden under the
        // filled head.
        context.DrawLine(pen, StartPoint, lineEndPoint);
        
        var geometryGroup = new StreamGeometry();
        using (var geometryContext = geometryGroup.Open())
        {
            geometryContext.BeginFigure(EndPoint, true);
            geometryContext.LineTo(arrowPoint1);
            geometryContext.LineTo(arrowPoint2);
            geometryContext.LineTo(EndPoint);
        }
        
        // The triangle is filled with the pen's brush and has no outline, so the head stays solid
        // at any stroke thickness.
        context.DrawGeometry(pen.Brush, null, geometryGroup);
    }
    
    /// <summary>
    /// Example: Thickness 4 on a 100-unit arrow gives headSize min(max(15, 20), 30) = 20 and
    /// padding max(4, 10) = 10, so the box grows by 10 on every side.
    /// </summary>
    public override Rect GetBounds()
    {
        var minX = Math.Min(StartPoint.X, EndPoint.X);
        var minY = Math.Min(StartPoint.Y, EndPoint.Y);
        var maxX = Math.Max(StartPoint.X, EndPoint.X);
        var maxY = Math.Max(StartPoint.Y, EndPoint.Y);
        
        // Half the stroke plus 2 on each side, or half the head size when the head spreads wider.
        var headSize = Math.Min(Math.Max(15, Thickness * 5), Avalonia.Vector.Distance(StartPoint, EndPoint) * 0.3);
        var padding = Math.Max(Thickness / 2 + 2, headSize / 2);
        return new Rect(minX - padding, minY - padding, 
                       maxX - minX + padding * 2, maxY - minY + padding * 2);
    }
    
    public override void Move(Avalonia.Vector delta)
    {
        StartPoint = StartPoint + delta;
        EndPoint = EndPoint + delta;
        InvalidateVisual();
    }
    
    /// <summary>
    /// Each endpoint's offset from center is multiplied by scaleFactor; with center (0, 0) and
    /// factor 2, a start at (10, 5) moves to (20, 10), and a factor below 1 pulls it toward the
    /// center.
    /// </summary>
    public override void Scale(Point center, double scaleFactor)
    {
        var startVector = StartPoint - center;
        startVector *= scaleFactor;
        StartPoint = center + startVector;
        
        var endVector = EndPoint - center;
        endVector *= scaleFactor;
        EndPoint = center + endVector;
        InvalidateVisual();
    }
    
    public override bool HitTest(Point point)
    {
        const double tolerance = 5;
        var distance = DistanceToLine(point, StartPoint, EndPoint);
        // Any point within max(5, Thickness) of the segment counts as a hit, so thin arrows still
        // get a 5-unit grab margin.
        return distance <= Math.Max(tolerance, Thickness);
    }
}
