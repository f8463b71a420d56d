namespace CallaVia.Studio.Domain.Input;

public enum SceneInputAssignmentStatus
{
    Resolved,
    Unassigned,
    /// <summary>
    /// Distinct from Unassigned: the device cannot be identified, so no assignment can be matched.
    /// </summary>
    PhysicalIdentityUnavailable,
    ConfigurationConflict,
}

public enum SceneInputDeviceRole
{
    Unknown,
    Mouse,
    TouchMonitor,
    Board,
}

public enum SceneInputRejectionReason
{
    None,
    BoardInputInactive,
    BoardOutsideScene,
    BoardCalibrationUnavailable,
    UnassignedPhysicalDevice,
    PhysicalDeviceIdentityUnavailable,
    ConfigurationConflict,
    DeviceAssignmentCapture,
    CalibrationRequiresBoardDevice,
}

public enum SceneInputSurface
{
    SceneCanvas,
    ApplicationUi,
}

public enum ScenePointerKind
{
    Mouse,
    Touch,
    Pen,
}
