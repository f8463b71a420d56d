/*
 * Records an element's geometry when constructed, so later code can read the pre-drag values
 * whatever the drag does to the element. Every element gets its bounds, rotation, pivot and, for
 * text properties, a layout snapshot. The other fields are filled according to the resize behavior
 * the element type registry reports: stroke data for point-based elements, line endpoints,
 * arrowheads and callout sizes for endpoint-based ones, and plain bounds otherwise. Fields
 * belonging to a branch that did not run keep their defaults of null or zero.
 */
using Avalonia;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Captures an element's state before a drag begins so every move is computed
/// from the original geometry (incremental deltas would accumulate float
/// rounding).
/// </summary>
public sealed class ElementSnapshot
{
    public SceneElement Element { get; }
    public double[]? StrokePoints { get; }
    public double[]? StrokeEraseContourPoints { get; }
    public Point? StartPoint { get; }
    public Point? EndPoint { get; }
    public Point? CurveControlPoint { get; }
    public double CalloutWidth { get; }
    public double CalloutHeight { get; }
    public double CalloutOffsetX { get; }
    public double CalloutOffsetY { get; }
    public Rect2D? OriginalBounds { get; }
    public float StrokeThickness { get; }
    public float GeometricThickness { get; }
    public float GeometricOutlineThickness { get; }
    public double GeometricPadding { get; }
    public double? StartArrowheadLength { get; }
    public double? EndArrowheadLength { get; }
    public double? FixedStartArrowheadLength { get; }
    public double? FixedEndArrowheadLength { get; }
    public double? ArrowheadPadding { get; }
    public double? FixedArrowheadPadding { get; }
    public Rect2D OriginalElementBounds { get; }
    public float Rotation { get; }
    public Point2D Pivot { get; }
    public TextProperties.LayoutSnapshot? TextLayout { get; }

    public ElementSnapshot(SceneElement element)
    {
        Element = element;
        OriginalElementBounds = element.Bounds;
        Rotation = element.Rotation;
        Pivot = element.Pivot;
        // Null when the properties are not TextProperties, so callers must check it before
        // restoring a layout.
        TextLayout = (element.Properties as TextProperties)?.CaptureLayoutSnapshot();

        // Only one branch runs. For example, an element with the Points behavior has a null
        // StartPoint and a zero GeometricThickness.
        switch (ElementTypeRegistry.Instance.GetResizeBehavior(element.Type))
        {
            case ResizeBehavior.Points:
                {
                    var stroke = element.GetProperties<StrokeProperties>();
                    StrokeThickness = stroke.Thickness;
                    // ToArray copies the points, so later edits to the stroke do not reach the
                    // snapshot.
                    StrokePoints = stroke.Points.ToArray();
                    double[] contourPoints = [];
                    int[] ranges = [];
                    int pointCount = 0;
                    int rangeCount = 0;
                    // The buffers are passed by ref so the call can supply its own arrays, and
                    // pointCount reports how much of them holds data. Only the first pointCount
                    // contour values are kept, and the ranges are dropped.
                    stroke.CopyEraseContours(ref contourPoints, ref ranges,
                        out pointCount, out rangeCount);
                    StrokeEraseContourPoints =
                        contourPoints.AsSpan(0, pointCount).ToArray();
                    break;
                }
            case ResizeBehavior.Endpoints:
                {
                    var geometric = element.GetProperties<GeometricProperties>();
                    GeometricThickness = geometric.Thickness;
                    GeometricOutlineThickness = geometric.LineOutlineThickness;
                    GeometricPadding =
                        geometric.ComputeGeometryPadding(element.Type);
                    StartArrowheadLength = geometric.StartArrowheadLength;
                    EndArrowheadLength = geometric.EndArrowheadLength;
                    ArrowheadPadding = geometric.ArrowheadPadding;
                    // Arrow elements, and lines with an open or closed arrow at either end, take
                    // their fixed arrowhead lengths and padding from the property object's
                    // computed values. Other lines copy the stored values unchanged.
                    bool fixedArrow =
                        element.Type == ElementType.Arrow
                        || geometric.StartEnding
                            is GeometricLineEnding.ArrowClosed
                                or GeometricLineEnding.ArrowOpen
                        || geometric.EndEnding
                            is GeometricLineEnding.ArrowClosed
                                or GeometricLineEnding.ArrowOpen;
                    FixedStartArrowheadLength = fixedArrow
                        ? geometric.GetArrowheadLength(true)
                        : StartArrowheadLength;
                    FixedEndArrowheadLength = fixedArrow
                        ? geometric.GetArrowheadLength(false)
                        : EndArrowheadLength;
                    FixedArrowheadPadding = fixedArrow
                        ? geometric.ComputeArrowheadPadding(element.Type)
                        : ArrowheadPadding;
                    StartPoint = new Point(geometric.StartX, geometric.StartY);
                    EndPoint = new Point(geometric.EndX, geometric.EndY);
                    // Null for a straight line, so consumers can tell a curve from a line without
                    // reading HasCurve again.
                    CurveControlPoint = geometric.HasCurve
                        ? new Point(
                            geometric.CurveControlPoint.X,
                            geometric.CurveControlPoint.Y)
                        : null;
                    CalloutWidth = geometric.CalloutWidth;
                    CalloutHeight = geometric.CalloutHeight;
                    CalloutOffsetX = geometric.CalloutOffsetX;
                    CalloutOffsetY = geometric.CalloutOffsetY;
                    break;
                }
            default:
                // Resize behaviors other than Points and Endpoints keep only their bounds, which
                // duplicate OriginalElementBounds.
                OriginalBounds = element.Bounds;
                break;
        }
    }
}
