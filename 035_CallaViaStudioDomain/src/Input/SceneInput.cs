/*
 * Enumerates how scene input is attributed and filtered: assignment status, device role, rejection
 * reason, target surface and pointer kind. The aliases share their targets' values.
 */
namespace CallaVia.Studio.Domain.Input;

public enum SceneInputAssignmentStatus
{
    Resolved,
    Unassigned,
    PhysicalIdentityUnavailable,
    ConfigurationConflict,
    Owned = Resolved,
}

public enum SceneInputDeviceRole
{
    Unknown,
    Mouse,
    TouchMonitor,
    Board,
    AliceVirtual,
    ExternalHandwriting,
    Physical,
    Display = TouchMonitor,
    HollyBoard = Board,
    System = Mouse,
    Touch = TouchMonitor,
    /// <summary>
    /// This Unassigned is a device role equal to Unknown. It is a separate value from
    /// SceneInputAssignmentStatus.Unassigned.
    /// </summary>
    Unassigned = Unknown,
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
    ConfigurationSaveInProgress,
    /// <summary>
    /// MissingBoardAssignment and MissingPhysicalIdentity equal the two physical-device reasons
    /// above, so a check on either name matches both.
    /// </summary>
    MissingBoardAssignment = UnassignedPhysicalDevice,
    MissingPhysicalIdentity = PhysicalDeviceIdentityUnavailable,
}

public enum SceneInputSurface
{
    SceneCanvas,
    ApplicationUi,
    Canvas = SceneCanvas,
    Workspace = ApplicationUi,
}

public enum ScenePointerKind
{
    Mouse,
    Touch,
    Pen,
    Unknown,
    None = Unknown,
}
