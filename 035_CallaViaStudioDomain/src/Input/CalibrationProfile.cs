namespace CallaVia.Studio.Domain.Input;

/// <summary>Physical orientation state derived from the device descriptor, never device names.</summary>
public enum CalibrationSurfaceRotation
{
    /// <summary>
    /// Unavailable is the zero value, used when the descriptor gives no orientation.
    /// </summary>
    Unavailable,
    Landscape,
    Portrait,
    LandscapeFlipped,
    PortraitFlipped,
    Unknown = Unavailable,
}

public enum CalibrationDescriptorAvailability
{
    Unavailable,
    Available,
    Known = Available,
}

public enum CalibrationVerificationStatus
{
    Unverified,
    TouchVerified,
    Verified,
    CoherentAndAcceptable,
    IncludesCameraDistortion,
    CameraSpaceVerified = Verified,
    TouchOnlyVerified = TouchVerified,
}

public enum TouchCalibrationDensity
{
    Quick,
    Normal,
    Fine,
}

/// <summary>A pure validity predicate; implementations must not depend on host/device/input state.</summary>
public interface ICalibrationTransform
{
    bool IsValid { get; }
    /// <summary>
    /// Only call Transform when IsValid is true; IsValid must depend on the transform alone.
    /// </summary>
    Point2D Transform(Point2D raw);
}

public interface ICalibrationSurfaceTransform : ICalibrationTransform
{
    /// <summary>
    /// Surface size is in logical units, so transformed points are in that space too.
    /// </summary>
    double SurfaceLogicalWidth { get; }
    double SurfaceLogicalHeight { get; }
}
