/*
 * Pairs a pointer's resolved role with the status telling how it was reached.
 */
namespace CallaVia.Studio.Domain.Input;

public readonly record struct SceneInputDeviceRoleResolution(
    SceneInputDeviceRole Role,
    SceneInputAssignmentStatus Status);
