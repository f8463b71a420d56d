/*
 * Decides whether a pointer may drive the scene, checking assignment capture and conflicts before
 * role. Mice and touch monitors are accepted. Boards need active board input in studio mode and a
 * valid calibration. Other devices pass outside studio mode, but in studio mode they are rejected
 * with their status as the reason.
 */
namespace CallaVia.Studio.Domain.Input;

public static class SceneInputRoutingPolicy
{
    public static SceneInputRoutingDecision Evaluate(
        ScenePointerSource source,
        bool isStudioMode,
        bool isBoardInputActive,
        bool isBoardCalibrationValid)
    {
        if (source.IsReservedForDeviceAssignment)
            return Reject(SceneInputRejectionReason.DeviceAssignmentCapture);

        if (source.AssignmentStatus == SceneInputAssignmentStatus.ConfigurationConflict)
            return Reject(SceneInputRejectionReason.ConfigurationConflict);

        if (source.Role == SceneInputDeviceRole.Mouse) return Accept();

        if (source.Role == SceneInputDeviceRole.Board)
        {
            // Outside studio mode an inactive board passes this check, which leaves calibration as
            // its only gate.
            if (isStudioMode && !isBoardInputActive)
                return Reject(SceneInputRejectionReason.BoardInputInactive);

            if (!isBoardCalibrationValid)
                return Reject(SceneInputRejectionReason.BoardCalibrationUnavailable);

            return Accept();
        }

        if (source.Role == SceneInputDeviceRole.TouchMonitor) return Accept();
        if (!isStudioMode) return Accept();

        // Reached only in studio mode, for roles other than Mouse, Board and TouchMonitor;
        // Resolved falls to the default arm and is reported as unassigned.
        return source.AssignmentStatus switch
        {
            SceneInputAssignmentStatus.PhysicalIdentityUnavailable => Reject(SceneInputRejectionReason.PhysicalDeviceIdentityUnavailable),
            SceneInputAssignmentStatus.Unassigned => Reject(SceneInputRejectionReason.UnassignedPhysicalDevice),
            SceneInputAssignmentStatus.ConfigurationConflict => Reject(SceneInputRejectionReason.ConfigurationConflict),
            _ => Reject(SceneInputRejectionReason.UnassignedPhysicalDevice)
        };
    }

    private static SceneInputRoutingDecision Accept() => new(true, SceneInputRejectionReason.None);

    private static SceneInputRoutingDecision Reject(SceneInputRejectionReason reason) => new(false, reason);
}
