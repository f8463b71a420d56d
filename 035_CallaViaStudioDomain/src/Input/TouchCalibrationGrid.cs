/*
 * Learns a piecewise-bilinear correction from a grid of on-screen targets and the positions where
 * they were actually touched, then maps raw touches onto target coordinates. Both grids are
 * row-major, with point (col, row) at index row * cols + col. Compute checks them for finite
 * values, non-zero extent and one consistent, unfolded orientation before storing them. Transform
 * finds the raw point inside a touched cell by inverting that cell's bilinear map, then evaluates
 * the same (u, v) on the matching expected cell. Until a Compute call succeeds, IsValid is false
 * and Transform returns its input unchanged.
 */
namespace CallaVia.Studio.Domain.Input;

using System.Text.Json;

/// <summary>Touch screen calibration grid with bilinear mapping.</summary>
public sealed class TouchCalibrationGrid : ICalibrationSurfaceTransform
{
    public const int QuickColumns = 3;
    public const int QuickRows = 2;
    public const int ProductionColumns = 5;
    public const int ProductionRows = 4;
    public const int FineColumns = 7;
    public const int FineRows = 5;
    private int _cols, _rows;
    private double _cellW, _cellH;
    private double _minX, _minY;
    private double _surfaceLogicalWidth;
    private double _surfaceLogicalHeight;
    private Point2D[] _expected = [];
    private Point2D[] _touched = [];

    /// <summary>
    /// Maps a density to a grid size, giving 6, 20 or 35 calibration points respectively; any other
    /// enum value throws.
    /// </summary>
    public static (int Columns, int Rows) GetDimensions(TouchCalibrationDensity density) =>
        density switch
        {
            TouchCalibrationDensity.Quick => (QuickColumns, QuickRows),
            TouchCalibrationDensity.Normal => (ProductionColumns, ProductionRows),
            TouchCalibrationDensity.Fine => (FineColumns, FineRows),
            _ => throw new ArgumentOutOfRangeException(nameof(density), density,
                "Unsupported calibration density.")
        };

    /// <summary>
    /// False on a new instance because both arrays start empty; it becomes true only after Compute
    /// has stored matching arrays of cols * rows points and a positive cell size.
    /// </summary>
    public bool IsValid => _expected.Length >= 4 && _touched.Length >= 4
        && _cols >= 2 && _rows >= 2
        && _expected.Length == _cols * _rows
        && _touched.Length == _cols * _rows
        && double.IsFinite(_cellW) && _cellW > 0
        && double.IsFinite(_cellH) && _cellH > 0;
    public double SurfaceLogicalWidth => _surfaceLogicalWidth;
    public double SurfaceLogicalHeight => _surfaceLogicalHeight;

    /// <summary>
    /// Compute touch calibration from expected/touched point pairs.
    /// </summary>
    public void Compute(int cols, int rows, Point2D[] expected, Point2D[] touched)
    {
        if (cols < 2 || rows < 2) throw new ArgumentException("Grid must be at least 2×2");

        if (expected.Length != cols * rows || touched.Length != cols * rows)
            throw new ArgumentException($"Expected {cols * rows} points, got expected={expected.Length}, touched={touched.Length}");

        (double ExpectedMinX, double ExpectedMinY, double ExpectedMaxX, double ExpectedMaxY, double TouchedMinX, double TouchedMinY, double TouchedMaxX, double TouchedMaxY) bounds = (double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity, double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);
        // Gathers the bounding boxes of both point sets in one pass, rejecting NaN or infinite
        // coordinates before they can poison the minima and maxima.
        for (int index = 0; index < expected.Length; index++)
        {
            Point2D ExpectedPoint = expected[index];
            Point2D TouchedPoint = touched[index];
            if (!double.IsFinite(ExpectedPoint.X) || !double.IsFinite(ExpectedPoint.Y)
                || !double.IsFinite(TouchedPoint.X) || !double.IsFinite(TouchedPoint.Y))
                throw new ArgumentException($"Calibration point {index} contains a non-finite coordinate");
            bounds.ExpectedMinX = Math.Min(bounds.ExpectedMinX, ExpectedPoint.X);
            bounds.ExpectedMinY = Math.Min(bounds.ExpectedMinY, ExpectedPoint.Y);
            bounds.ExpectedMaxX = Math.Max(bounds.ExpectedMaxX, ExpectedPoint.X);
            bounds.ExpectedMaxY = Math.Max(bounds.ExpectedMaxY, ExpectedPoint.Y);
            bounds.TouchedMinX = Math.Min(bounds.TouchedMinX, TouchedPoint.X);
            bounds.TouchedMinY = Math.Min(bounds.TouchedMinY, TouchedPoint.Y);
            bounds.TouchedMaxX = Math.Max(bounds.TouchedMaxX, TouchedPoint.X);
            bounds.TouchedMaxY = Math.Max(bounds.TouchedMaxY, TouchedPoint.Y);
        }

        // A zero-width or zero-height span would make every cell degenerate and, for the touched
        // set, would give a zero cell size.
        if (bounds.ExpectedMaxX <= bounds.ExpectedMinX || bounds.ExpectedMaxY <= bounds.ExpectedMinY)
            throw new ArgumentException("Expected calibration grid must span both axes");
        if (bounds.TouchedMaxX <= bounds.TouchedMinX || bounds.TouchedMaxY <= bounds.TouchedMinY)
            throw new ArgumentException("Touched calibration grid must span both axes");

        // Topology is checked on both grids because the inverse mapping runs over touched cells
        // and the forward mapping runs over expected cells.
        ValidateTopology(cols, rows, expected, nameof(expected));
        ValidateTopology(cols, rows, touched, nameof(touched));

        // Average cell size of the touched grid, used only by Transform to guess a cell for points
        // outside the grid; for example, touched X from 10 to 410 with 5 columns gives 100.
        double cellWidth = (bounds.TouchedMaxX - bounds.TouchedMinX) / (cols - 1);
        double cellHeight = (bounds.TouchedMaxY - bounds.TouchedMinY) / (rows - 1);

        // Fields are assigned only after all validation, so a throwing call leaves any earlier
        // calibration in effect. The arrays are kept by reference rather than copied. The logical
        // surface size is cleared because this overload has no descriptor.
        _cols = cols; _rows = rows;
        _expected = expected; _touched = touched;
        _minX = bounds.TouchedMinX; _minY = bounds.TouchedMinY;
        _cellW = cellWidth; _cellH = cellHeight;
        _surfaceLogicalWidth = 0d;
        _surfaceLogicalHeight = 0d;
    }


    /// <summary>Verifies that the grid has a uniform, non-folded cell orientation.</summary>
    private static void ValidateTopology(int cols, int rows, Point2D[] points, string parameterName)
    {
        // Each cell's corner Jacobians yield +1 or -1; the first cell sets the sign, and any later
        // cell with the other sign means part of the grid is mirrored.
        int expectedSign = 0;
        for (int row = 0; row < rows - 1; row++)
        {
            for (int col = 0; col < cols - 1; col++)
            {
                Point2D a = points[row * cols + col];
                Point2D b = points[row * cols + col + 1];
                Point2D c = points[(row + 1) * cols + col];
                Point2D d = points[(row + 1) * cols + col + 1];
                int cellSign = ValidateCellTopology(a, b, d, c, row, col, parameterName);
                if (expectedSign == 0)
                    expectedSign = cellSign;
                else if (cellSign != expectedSign)
                    throw new ArgumentException($"{parameterName} calibration grid changes orientation at cell ({col}, {row})", parameterName);
            }
        }
    }

    /// <summary>
    /// Checks a grid that is still being filled in row-major order, returning a reason instead of
    /// throwing. A cell is checked only once its bottom-right index has arrived, which in row-major
    /// order means all four corners exist. For example, with 5 columns and 7 points, cell (0, 0)
    /// needs index 6 and is checked, while cell (1, 0) needs index 7 and is skipped. An empty list
    /// passes.
    /// </summary>
    public static bool TryValidatePartialTopology(int cols, int rows, IReadOnlyList<Point2D> points,
        out string rejectionReason)
    {
        ArgumentNullException.ThrowIfNull(points);
        // The count is compared as a long so that a large cols * rows cannot overflow into a
        // negative limit.
        if (cols < 2 || rows < 2 || points.Count > (long)cols * rows)
        {
            rejectionReason = "partial calibration dimensions or point count are invalid";
            return false;
        }
        for (int index = 0; index < points.Count; index++)
            if (!double.IsFinite(points[index].X) || !double.IsFinite(points[index].Y))
            {
                rejectionReason = $"partial calibration point {index} is non-finite";
                return false;
            }
        int sign = 0;
        try
        {
            for (int row = 0; row < rows - 1; row++)
                for (int col = 0; col < cols - 1; col++)
                {
                    int index = (row + 1) * cols + col + 1;
                    if (index >= points.Count)
                        continue;
                    int cellSign = ValidateCellTopology(points[row * cols + col], points[row * cols + col + 1],
                        points[index], points[(row + 1) * cols + col], row, col, "points");
                    if (sign == 0)
                        sign = cellSign;
                    else if (cellSign != sign)
                        throw new ArgumentException($"partial calibration grid changes orientation at cell ({col}, {row})", "points");
                }
        }
        catch (ArgumentException exception)
        {
            rejectionReason = exception.Message;
            return false;
        }
        rejectionReason = string.Empty;
        return true;
    }

    /// <summary>Validates the bilinear cell Jacobian at the four cell corners.</summary>
    private static int ValidateCellTopology(Point2D topLeft, Point2D topRight, Point2D bottomRight,
        Point2D bottomLeft, int row, int col, string parameterName)
    {
        // Writes the cell as P(u, v) = topLeft + u*e + v*f + u*v*q, with e = topRight - topLeft, f
        // = bottomLeft - topLeft and q the twist term. The Jacobian determinant (e + v*q) × (f +
        // u*q) has no u*v term, so it is bilinear over the cell.
        double constant = topRight.X - topLeft.X;
        double firstCross = topRight.Y - topLeft.Y;
        double verticalConstant = bottomLeft.X - topLeft.X;
        double verticalCross = bottomLeft.Y - topLeft.Y;
        double horizontalQuadratic = topLeft.X - topRight.X + bottomRight.X - bottomLeft.X;
        double verticalQuadratic = topLeft.Y - topRight.Y + bottomRight.Y - bottomLeft.Y;

        // Determinants at (u, v) = (0,0), (1,0), (0,1) and (1,1). A bilinear function on the unit
        // square is a weighted average of its corner values with non-negative weights, so equal
        // non-zero signs at all four corners prove the cell never folds or collapses. For the unit
        // square (0,0), (1,0), (1,1), (0,1), q is zero and all four values are 1.
        double at00 = constant * verticalCross - firstCross * verticalConstant;
        double at10 = constant * (verticalCross + verticalQuadratic) - firstCross * (verticalConstant + horizontalQuadratic);
        double at01 = (constant + horizontalQuadratic) * verticalCross
            - (firstCross + verticalQuadratic) * verticalConstant;
        double at11 = (constant + horizontalQuadratic) * (verticalCross + verticalQuadratic)
            - (firstCross + verticalQuadratic) * (verticalConstant + horizontalQuadratic);

        if (!double.IsFinite(at00) || !double.IsFinite(at10) || !double.IsFinite(at01) || !double.IsFinite(at11)
            || at00 == 0d || at10 == 0d || at01 == 0d || at11 == 0d)
            throw new ArgumentException($"{parameterName} calibration cell ({col}, {row}) has a non-finite or zero Jacobian", parameterName);

        bool positive = at00 > 0d;
        if ((at10 > 0d) != positive || (at01 > 0d) != positive || (at11 > 0d) != positive)
            throw new ArgumentException($"{parameterName} calibration cell ({col}, {row}) is folded", parameterName);
        return positive ? 1 : -1;
    }

    /// <summary>
    /// Compute touch calibration from the shared immutable calibration data, taking the logical
    /// surface extent from its surface descriptor when one is available.
    /// </summary>
    public void Compute(CalibrationData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Copies the shared calibration points into fresh arrays, so the stored grid does not
        // alias the data object.
        Point2D[] expected = data.Expected.Select(p => new Point2D(p.X, p.Y)).ToArray();
        Point2D[] touched = data.Touched.Select(p => new Point2D(p.X, p.Y)).ToArray();
        // Computes first, which clears the logical surface size, and only afterwards adopts the
        // descriptor's size when it is available, positive and finite; otherwise the size stays
        // zero.
        Compute(data.Cols, data.Rows, expected, touched);
        CalibrationSurfaceDescriptor? surface = data.Surface;
        if (surface is not null
            && surface.LogicalExtentAvailability == CalibrationDescriptorAvailability.Available
            && surface.LogicalWidth > 0d && surface.LogicalHeight > 0d
            && double.IsFinite(surface.LogicalWidth) && double.IsFinite(surface.LogicalHeight))
        {
            _surfaceLogicalWidth = surface.LogicalWidth;
            _surfaceLogicalHeight = surface.LogicalHeight;
        }
    }

    /// <summary>
    /// Transform touched screen coordinates to canvas coordinates using the inverse
    /// of the expected grid mapping (bilinear interpolation).
    /// This compensates for touch hardware imprecision where grid positions don't
    /// exactly match expected positions.
    /// </summary>
    /// <param name="raw">Touched screen position.</param>
    /// <returns>Canvas position after compensation.</returns>
    public Point2D Transform(Point2D raw)
    {
        if (!IsValid) return raw;

        // Find the cell containing the raw point
        // Grid point (col, row) has touched position _touched[row * _cols + col]
        int col = -1, row = -1;
        double u = 0, v = 0;

        // First find which cell by checking containment
        for (int r = 0; r < _rows - 1 && col < 0; r++)
        {
            for (int c = 0; c < _cols - 1; c++)
            {
                if (TryInvBilinear(raw,
                    _touched[r * _cols + c],
                    _touched[r * _cols + c + 1],
                    _touched[(r + 1) * _cols + c + 1],
                    _touched[(r + 1) * _cols + c],
                    out double su, out double sv))
                {
                    if (su >= -0.000001 && su <= 1.000001 && sv >= -0.000001 && sv <= 1.000001)
                    {
                        col = c; row = r; u = su; v = sv;
                        break;
                    }
                }
            }
        }

        // A point outside every cell is assigned a cell using the uniform touched cell size,
        // clamped to an edge cell. Its (u, v) may then fall outside 0..1, and the result
        // extrapolates that cell's mapping.
        if (col < 0)
        {
            // Outside grid — approximate using nearest cell
            double gc = _cellW > 0 ? (raw.X - _minX) / _cellW : 0;
            double gr = _cellH > 0 ? (raw.Y - _minY) / _cellH : 0;
            col = Math.Clamp((int)gc, 0, _cols - 2);
            row = Math.Clamp((int)gr, 0, _rows - 2);
            // A failed inversion here yields NaN coordinates, which Evaluate rejects and
            // CalculateError turns into positive infinity.
            if (!TryInvBilinear(raw,
                _touched[row * _cols + col],
                _touched[row * _cols + col + 1],
                _touched[(row + 1) * _cols + col + 1],
                _touched[(row + 1) * _cols + col],
                out u, out v))
                return new Point2D(double.NaN, double.NaN); // Degenerate touch cell
        }

        // Apply bilinear mapping using expected points
        var tl = _expected[row * _cols + col];
        var tr = _expected[row * _cols + col + 1];
        var bl = _expected[(row + 1) * _cols + col];
        var br = _expected[(row + 1) * _cols + col + 1];

        // Evaluates the expected cell at the same (u, v); for example, u = v = 0.5 gives the
        // average of its four expected corners.
        double x = tl.X * (1 - u) * (1 - v) + tr.X * u * (1 - v) + bl.X * (1 - u) * v + br.X * u * v;
        double y = tl.Y * (1 - u) * (1 - v) + tr.Y * u * (1 - v) + bl.Y * (1 - u) * v + br.Y * u * v;

        return new Point2D(x, y);
    }

    /// <summary>
    /// Invert bilinear mapping: find (u, v) such that P(u,v) = target.
    ///   B(u,v) = a + u*(b-a) + v*(d-a) + u*v*(a-b+c-d)
    /// Solved for v by quadratic: A*v² + B*v + C = 0, then u from v.
    /// </summary>
    private static bool TryInvBilinear(Point2D p, Point2D a, Point2D b, Point2D c, Point2D d,
        out double u, out double v)
    {
        u = 0; v = 0;

        // Starting from p - a = u*ab + v*ad + u*v*q, solving the x equation for u and substituting
        // into the y equation leaves A*v² + B*v + C = 0 with these coefficients.
        double ab_x = b.X - a.X, ab_y = b.Y - a.Y;
        double ad_x = d.X - a.X, ad_y = d.Y - a.Y;
        double q_x = a.X - b.X + c.X - d.X;
        double q_y = a.Y - b.Y + c.Y - d.Y;
        double dx = p.X - a.X, dy = p.Y - a.Y;

        double A = q_x * ad_y - q_y * ad_x;
        double B = ab_x * ad_y - ab_y * ad_x + (dx * q_y - dy * q_x);
        double C = dx * ab_y - dy * ab_x;

        // A near-zero A means the cell is close to a parallelogram and the equation is linear in
        // v. For the unit square and p = (0.25, 0.5): A = 0, B = 1 and C = -0.5, so v = 0.5 and u
        // = 0.25.
        if (Math.Abs(A) < 1e-9)
        {
            if (Math.Abs(B) < 1e-12) return false;
            v = -C / B;
            double dub = ab_x + q_x * v;
            // u comes from the x equation unless its denominator is near zero, in which case the y
            // equation is used.
            u = Math.Abs(dub) > 1e-12 ? (dx - ad_x * v) / dub : (dy - ad_y * v) / (ab_y + q_y * v);
            return true;
        }

        double disc = B * B - 4 * C * A;
        if (disc < 0) return false;
        double sqrtD = Math.Sqrt(disc);
        double v1 = (-B - sqrtD) / (2 * A);
        double den1 = ab_x + q_x * v1;
        double u1 = Math.Abs(den1) > 1e-12 ? (dx - ad_x * v1) / den1 : (dy - ad_y * v1) / (ab_y + q_y * v1);
        // The first root is kept only if it lies in the unit cell; otherwise the root nearer the
        // unit cell is returned, so the caller's range test decides containment.
        if (u1 >= -0.000001 && u1 <= 1.000001 && v1 >= -0.000001 && v1 <= 1.000001)
        {
            u = u1; v = v1; return true;
        }

        double v2 = (-B + sqrtD) / (2 * A);
        double den2 = ab_x + q_x * v2;
        double u2 = Math.Abs(den2) > 1e-12 ? (dx - ad_x * v2) / den2 : (dy - ad_y * v2) / (ab_y + q_y * v2);
        // When neither root lands in the cell, the root closer to it is returned. A NaN distance
        // loses to a real one, and ties go to the second root.
        double dist1 = DistanceOutsideUnitCell(u1, v1);
        double dist2 = DistanceOutsideUnitCell(u2, v2);
        if (dist1 < dist2 || (double.IsNaN(dist2) && !double.IsNaN(dist1)))
        {
            u = u1; v = v1; return true;
        }
        u = u2; v = v2; return true;
    }

    /// <summary>Squared distance of (u, v) from the unit cell; zero inside it.</summary>
    private static double DistanceOutsideUnitCell(double u, double v)
    {
        // For example, (1.5, -0.2) lies 0.5 and 0.2 outside the cell, giving 0.25 + 0.04 = 0.29.
        double du = Math.Max(Math.Max(-u, u - 1), 0);
        double dv = Math.Max(Math.Max(-v, v - 1), 0);
        return du * du + dv * dv;
    }

    /// <summary>Check accuracy of a test point against expected mapping.</summary>
    public double TestAccuracy(Point2D expectedPos, Point2D touchedPos)
    {
        // Returns the Euclidean distance, in expected-grid units, between the corrected touch and
        // the target. It is NaN when Transform cannot invert the fallback cell, and it measures
        // the raw point when the grid is not valid.
        var transformed = Transform(touchedPos);
        double dx = transformed.X - expectedPos.X;
        double dy = transformed.Y - expectedPos.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
