/*
 * Decides whether a pointer may be used for scene calibration. It checks, in order, capture for
 * device assignment, then identity status, then that the role is Board, and the first failing
 * check gives the rejection reason.
 */
namespace CallaVia.Studio.Domain.Input;

public static class SceneCalibrationInputPolicy
{
    public static SceneInputRoutingDecision Evaluate(ScenePointerSource source)
    {
        if (source.IsReservedForDeviceAssignment)
            return Reject(SceneInputRejectionReason.DeviceAssignmentCapture);

        // Any status not listed, including values outside the enum, maps to ConfigurationConflict,
        // so an unknown state is rejected, not accepted.
        var identityStatus = source.AssignmentStatus switch
        {
            SceneInputAssignmentStatus.Resolved => SceneInputRejectionReason.None,
            SceneInputAssignmentStatus.Unassigned => SceneInputRejectionReason.UnassignedPhysicalDevice,
            SceneInputAssignmentStatus.PhysicalIdentityUnavailable => SceneInputRejectionReason.PhysicalDeviceIdentityUnavailable,
            SceneInputAssignmentStatus.ConfigurationConflict => SceneInputRejectionReason.ConfigurationConflict,
            _ => SceneInputRejectionReason.ConfigurationConflict
        };
        if (identityStatus != SceneInputRejectionReason.None)
            return Reject(identityStatus);

        // A resolved mouse or touch monitor is still rejected here, since only the board role may
        // calibrate.
        if (source.Role != SceneInputDeviceRole.Board)
            return Reject(SceneInputRejectionReason.CalibrationRequiresBoardDevice);

        return Accept();
    }

    private static SceneInputRoutingDecision Accept() => new(true, SceneInputRejectionReason.None);

    private static SceneInputRoutingDecision Reject(SceneInputRejectionReason reason) => new(false, reason);
}
