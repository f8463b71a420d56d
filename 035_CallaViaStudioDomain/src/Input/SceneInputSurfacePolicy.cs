/*
 * Like scene routing, decides whether a pointer may drive the scene, but it also takes the surface
 * the contact landed on and ignores calibration. Mice are identified by pointer kind. A board is
 * accepted only on the default surface, and in studio mode board input must also be active.
 */
namespace CallaVia.Studio.Domain.Input;

public static class SceneInputSurfacePolicy
{
    public static SceneInputRoutingDecision Evaluate(
        ScenePointerSource source,
        bool isStudioMode,
        bool isBoardInputActive,
        SceneInputSurface surface)
    {
        if (source.IsReservedForDeviceAssignment)
            return Reject(SceneInputRejectionReason.DeviceAssignmentCapture);

        if (source.AssignmentStatus == SceneInputAssignmentStatus.ConfigurationConflict)
            return Reject(SceneInputRejectionReason.ConfigurationConflict);

        // The check uses Kind, not Role, so a mouse pointer is accepted whatever role it carries.
        if (source.Kind == ScenePointerKind.Mouse) return Accept();

        if (source.Role == SceneInputDeviceRole.Board)
        {
            // On any non-default surface a board is rejected, even outside studio mode: inactive
            // input is reported first, otherwise the board is outside the scene.
            if (surface != default)
            {
                if (!isBoardInputActive)
                    return Reject(SceneInputRejectionReason.BoardInputInactive);
                return Reject(SceneInputRejectionReason.BoardOutsideScene);
            }

            if (isStudioMode && !isBoardInputActive)
                return Reject(SceneInputRejectionReason.BoardInputInactive);

            return Accept();
        }

        if (source.Role == SceneInputDeviceRole.TouchMonitor) return Accept();
        if (!isStudioMode) return Accept();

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
