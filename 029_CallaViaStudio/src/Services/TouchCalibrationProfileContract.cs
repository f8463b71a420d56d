/*
 * Decides whether a stored touch calibration profile can still be used, reporting a short reason
 * for the first check that fails. The main check requires exact version numbers, a complete
 * surface descriptor, a board device identity, a consistent grid of finite points that
 * TouchCalibrationGrid accepts, and, when present, a verification record whose metrics recompute
 * to the stored values. Separate helpers rescale a profile's points onto another surface before
 * building a grid, and compare a stored descriptor with the current one field by field.
 */
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Services;

internal static class TouchCalibrationProfileContract
{
    /// <summary>
    /// Runs the same checks as TryValidateCurrentProfile, discarding the reason.
    /// </summary>
    public static bool IsCurrentProfile(CalibrationData? data) =>
        TryValidateCurrentProfile(data, out _);

    public static bool TryValidateCurrentProfile(CalibrationData? data, out string rejectionReason)
    {
        if (data is null)
        {
            rejectionReason = "profile is missing";
            return false;
        }

        // Only schema 3, algorithm 1 and coordinate space 2 pass; the message lists all three
        // values found.
        if (data.SchemaVersion != 3
            || data.AlgorithmVersion != 1
            || data.CoordinateSpaceVersion != 2)
        {
            rejectionReason = $"unsupported versions {data.SchemaVersion}/{data.AlgorithmVersion}/{data.CoordinateSpaceVersion}";
            return false;
        }

        if (!TryValidateDescriptor(data.Surface, out rejectionReason))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(data.BoardInputDeviceId))
        {
            rejectionReason = "board input device identity is missing";
            return false;
        }

        // The legacy monitor ID is optional, but when set it must equal the descriptor's monitor
        // path, ignoring case.
        if (!string.IsNullOrWhiteSpace(data.MonitorId)
            && !string.Equals(data.MonitorId, data.Surface.MonitorPath, StringComparison.OrdinalIgnoreCase))
        {
            rejectionReason = "legacy monitor identity conflicts with descriptor path";
            return false;
        }

        if (data.Cols < 2 || data.Rows < 2)
        {
            rejectionReason = "grid dimensions are smaller than 2x2";
            return false;
        }

        int pointCount;
        try
        {
            // Checked multiplication turns an overflowing product such as 50000 × 50000 into a
            // rejection instead of a wrapped count.
            pointCount = checked(data.Cols * data.Rows);
        }
        catch (OverflowException)
        {
            rejectionReason = "grid point count overflows";
            return false;
        }
        // Both arrays must hold exactly Cols × Rows points; a 3 × 4 grid needs 12 expected and 12
        // touched.
        if (pointCount < 4
            || data.Expected is null
            || data.Touched is null
            || data.Expected.Length != pointCount
            || data.Touched.Length != pointCount)
        {
            rejectionReason = "grid point count does not match dimensions";
            return false;
        }

        if (!AreFinite(data.Expected) || !AreFinite(data.Touched))
        {
            rejectionReason = "grid contains a non-finite coordinate";
            return false;
        }

        try
        {
            // The grid is computed only as a geometry check and then discarded; an
            // ArgumentException from it rejects the profile.
            new TouchCalibrationGrid().Compute(data);
        }
        catch (ArgumentException)
        {
            rejectionReason = "calibration grid geometry is invalid";
            return false;
        }

        if (!TryValidateVerification(data, out rejectionReason))
        {
            return false;
        }

        rejectionReason = string.Empty;
        return true;
    }

    private static bool TryValidateVerification(CalibrationData data, out string rejectionReason)
    {
        var verification = data.Verification;
        // A profile without a verification record passes this stage.
        if (verification is null)
        {
            rejectionReason = string.Empty;
            return true;
        }

        if (verification.Status is not (
            CalibrationVerificationStatus.CoherentAndAcceptable or
            CalibrationVerificationStatus.IncludesCameraDistortion))
        {
            rejectionReason = "verification status is not complete";
            return false;
        }

        // Camera-distortion verification must name the camera it was measured with.
        if (verification.Status == CalibrationVerificationStatus.IncludesCameraDistortion
            && string.IsNullOrWhiteSpace(verification.CameraDeviceId))
        {
            rejectionReason = "camera-space verification has no camera identity";
            return false;
        }

        // Verification uses exactly five expected and five touched points.
        if (verification.Expected is null || verification.Touched is null
            || verification.Expected.Length != 5
            || verification.Touched.Length != 5)
        {
            rejectionReason = "verification point count is invalid";
            return false;
        }

        if (!AreFinite(verification.Expected)
            || !AreFinite(verification.Touched)
            || !IsFiniteNonNegative(verification.MeanErrorDip)
            || !IsFiniteNonNegative(verification.P95ErrorDip)
            || !IsFiniteNonNegative(verification.MaximumErrorDip))
        {
            rejectionReason = "verification contains a non-finite or negative value";
            return false;
        }

        try
        {
            var grid = new TouchCalibrationGrid();
            grid.Compute(data);
            // The grid is rebuilt from the raw control points and the verification points are
            // re-evaluated against it.
            var recomputed = TouchCalibrationVerification.Evaluate(grid, verification.Expected, verification.Touched);
            if (!recomputed.IsAcceptable)
            {
                rejectionReason = "verification residual exceeds the touch target";
                return false;
            }
            // Each stored metric must lie within 0.001 of the recomputed one: stored 1.2345
            // against 1.2350 differs by 0.0005 and passes, against 1.2360 by 0.0015 and fails.
            if (Math.Abs(recomputed.MeanErrorDip - verification.MeanErrorDip) > 0.001
                || Math.Abs(recomputed.P95ErrorDip - verification.P95ErrorDip) > 0.001
                || Math.Abs(recomputed.MaximumErrorDip - verification.MaximumErrorDip) > 0.001)
            {
                rejectionReason = "stored verification metrics do not match raw control points";
                return false;
            }
        }
        catch (ArgumentException exception)
        {
            rejectionReason = "verification cannot be recomputed: " + exception.Message;
            return false;
        }

        rejectionReason = string.Empty;
        return true;
    }

    public static TouchCalibrationGrid CreateGridForSurface(CalibrationData data, CalibrationSurfaceDescriptor currentSurface)
    {
        // Only the current descriptor is checked here; data itself must already have non-null
        // point arrays and non-zero original surface extents, since both are used directly.
        if (!TryValidateDescriptor(currentSurface, out var rejection))
        {
            throw new ArgumentException(rejection, nameof(currentSurface));
        }

        var original = data.Surface;
        // Only grid size, surface and points carry over. Expected points scale by the logical size
        // ratio alone: X 960 on width 1280 becomes 1440 on width 1920. Touched points are shifted
        // by the pixel origin before scaling: X 2880 on a surface at X 1920, width 1920, becomes
        // 1920 on one at X 0, width 3840.
        var transformed = new CalibrationData
        {
            Cols = data.Cols,
            Rows = data.Rows,
            Surface = currentSurface,
            Expected = Array.ConvertAll(data.Expected!, point => new CalibrationPoint(
                point.X / original.LogicalWidth * currentSurface.LogicalWidth,
                point.Y / original.LogicalHeight * currentSurface.LogicalHeight)),
            Touched = Array.ConvertAll(data.Touched!, point => new CalibrationPoint(
                currentSurface.PixelX + (point.X - original.PixelX) / original.PixelWidth * currentSurface.PixelWidth,
                currentSurface.PixelY + (point.Y - original.PixelY) / original.PixelHeight * currentSurface.PixelHeight))
        };
        var grid = new TouchCalibrationGrid();
        grid.Compute(transformed);
        return grid;
    }

    public static bool MatchesCurrentSurface(
        CalibrationSurfaceDescriptor? expected,
        CalibrationSurfaceDescriptor current,
        out string rejectionReason)
    {
        // The prefix tells which of the two descriptors failed validation.
        if (!TryValidateDescriptor(expected, out rejectionReason))
        {
            rejectionReason = "stored descriptor is invalid: " + rejectionReason;
            return false;
        }
        if (!TryValidateDescriptor(current, out rejectionReason))
        {
            rejectionReason = "current descriptor is unavailable: " + rejectionReason;
            return false;
        }

        if (!string.Equals(expected!.MonitorPath, current.MonitorPath, StringComparison.OrdinalIgnoreCase))
        {
            rejectionReason = "monitor path changed";
            return false;
        }
        // Pixel bounds and their availability must match exactly, so a moved or resized monitor is
        // rejected.
        if (expected.PixelExtentAvailability != current.PixelExtentAvailability
            || expected.PixelWidth != current.PixelWidth
            || expected.PixelHeight != current.PixelHeight
            || expected.PixelX != current.PixelX
            || expected.PixelY != current.PixelY)
        {
            rejectionReason = "pixel desktop bounds changed";
            return false;
        }

        // Logical extent and render scale use exact double equality, with no tolerance.
        if (expected.LogicalExtentAvailability != current.LogicalExtentAvailability
            || !expected.LogicalWidth.Equals(current.LogicalWidth)
            || !expected.LogicalHeight.Equals(current.LogicalHeight))
        {
            rejectionReason = "logical extent changed";
            return false;
        }
        if (expected.RenderScaleAvailability != current.RenderScaleAvailability
            || !expected.RenderScale.Equals(current.RenderScale))
        {
            rejectionReason = "render scale changed";
            return false;
        }
        // Checks run in a fixed order, so only the first mismatch is reported.
        if (expected.Rotation != current.Rotation)
        {
            rejectionReason = "surface rotation changed";
            return false;
        }
        rejectionReason = string.Empty;
        return true;
    }

    private static bool TryValidateDescriptor(CalibrationSurfaceDescriptor? descriptor, out string rejectionReason)
    {
        if (descriptor is null || string.IsNullOrWhiteSpace(descriptor.MonitorPath))
        {
            rejectionReason = "strong monitor path is missing";
            return false;
        }
        // Each extent and the render scale must be flagged Available as well as positive.
        if (descriptor.PixelExtentAvailability != CalibrationDescriptorAvailability.Available
            || descriptor.PixelWidth <= 0 || descriptor.PixelHeight <= 0)
        {
            rejectionReason = "pixel extent is unavailable or invalid";
            return false;
        }
        if (descriptor.LogicalExtentAvailability != CalibrationDescriptorAvailability.Available
            || !IsFinitePositive(descriptor.LogicalWidth) || !IsFinitePositive(descriptor.LogicalHeight))
        {
            rejectionReason = "logical extent is unavailable or invalid";
            return false;
        }
        if (descriptor.RenderScaleAvailability != CalibrationDescriptorAvailability.Available
            || !IsFinitePositive(descriptor.RenderScale))
        {
            rejectionReason = "render scale is unavailable or invalid";
            return false;
        }
        // Rotation must be a defined enum value other than Unavailable.
        if (descriptor.Rotation == CalibrationSurfaceRotation.Unavailable
            || !Enum.IsDefined(descriptor.Rotation))
        {
            rejectionReason = "surface rotation is unavailable or unknown";
            return false;
        }
        rejectionReason = string.Empty;
        return true;
    }

    private static bool AreFinite(CalibrationPoint[] points)
    {
        // An empty array counts as finite.
        for (var index = 0; index < points.Length; index++)
        {
            if (!double.IsFinite(points[index].X) || !double.IsFinite(points[index].Y))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsFinitePositive(double value) => double.IsFinite(value) && value > 0.0;

    /// <summary>
    /// Zero is allowed, so a perfect error metric of 0 passes.
    /// </summary>
    private static bool IsFiniteNonNegative(double value) => double.IsFinite(value) && value >= 0.0;
}
