/*
 * One pointer contact with its kind, resolved role, assignment status, device id and capture flag.
 */
namespace CallaVia.Studio.Domain.Input;

public readonly record struct ScenePointerSource(
    PointerContactKey Contact,
    ScenePointerKind Kind,
    SceneInputDeviceRole Role,
    SceneInputAssignmentStatus AssignmentStatus,
    string? PersistentDeviceId,
    bool IsReservedForDeviceAssignment = false);
