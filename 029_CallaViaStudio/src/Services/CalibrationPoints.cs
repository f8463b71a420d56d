using System.Drawing;

namespace CallaVia.Studio.Services;

/// <summary>
/// Represents points for skew calibration of a quadrilateral
/// </summary>
public record CalibrationPoints(Point TopLeft, Point TopRight, Point BottomLeft, Point BottomRight);
