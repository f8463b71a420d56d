/*
 * Maps a pointer to a scene role by matching its persistent device id against the assigned board
 * and touch monitor ids. A missing id or a double match yields Unknown with a status saying why,
 * and an id that matches neither yields Unassigned.
 */
namespace CallaVia.Studio.Domain.Input;

public static class SceneInputDeviceRoleResolver
{
    public static SceneInputDeviceRoleResolution Resolve(
        ScenePointerKind pointerKind,
        string? persistentDeviceId,
        string? assignedBoardDeviceId,
        string? assignedTouchMonitorDeviceId)
    {
        // A mouse is resolved without consulting device assignments,
        // so board assignment cannot make a mouse own the scene.
        if (pointerKind == ScenePointerKind.Mouse)
            return new SceneInputDeviceRoleResolution(SceneInputDeviceRole.Mouse, SceneInputAssignmentStatus.Resolved);

        // Without a persistent id no assignment can match, so the identity is reported as
        // unavailable, not unassigned.
        if (string.IsNullOrWhiteSpace(persistentDeviceId))
            return new SceneInputDeviceRoleResolution(SceneInputDeviceRole.Unknown, SceneInputAssignmentStatus.PhysicalIdentityUnavailable);

        var isBoard = DeviceIdsEqual(persistentDeviceId, assignedBoardDeviceId);
        var isTouchMonitor = DeviceIdsEqual(persistentDeviceId, assignedTouchMonitorDeviceId);
        // If the same id, e.g. "dev-7", is assigned as both board and touch monitor, the role
        // cannot be settled and is flagged as a conflict.
        if (isBoard && isTouchMonitor)
            return new SceneInputDeviceRoleResolution(SceneInputDeviceRole.Unknown, SceneInputAssignmentStatus.ConfigurationConflict);

        if (isBoard)
            return new SceneInputDeviceRoleResolution(SceneInputDeviceRole.Board, SceneInputAssignmentStatus.Resolved);
        if (isTouchMonitor)
            return new SceneInputDeviceRoleResolution(SceneInputDeviceRole.TouchMonitor, SceneInputAssignmentStatus.Resolved);

        return new SceneInputDeviceRoleResolution(SceneInputDeviceRole.Unknown, SceneInputAssignmentStatus.Unassigned);
    }

    /// <summary>
    /// An empty or whitespace assignment never matches, and the comparison ignores case.
    /// </summary>
    private static bool DeviceIdsEqual(string? persistentDeviceId, string? assignedDeviceId) =>
        !string.IsNullOrWhiteSpace(assignedDeviceId) &&
        string.Equals(persistentDeviceId, assignedDeviceId, StringComparison.OrdinalIgnoreCase);
}
