namespace CallaVia.Studio.Controls;

/// <summary>
/// Pure presentation policy for the calibration workspace's live video range.
/// It is intentionally independent from Avalonia so tests can exercise every
/// readiness transition without creating a window or a real D3D11 device.
/// </summary>
internal static class CalibrationGpuPreviewReadinessPolicy
{
    /// <summary>
    /// Failure outranks everything; otherwise a rendered frame gives Ready, no frame while idle
    /// gives Starting, and any other state waits for a frame.
    /// </summary>
    internal static CalibrationGpuPreviewReadiness Resolve(
        bool frameAvailable,
        bool renderedFrame,
        bool previouslyRendered,
        bool capturing,
        bool failed)
    {
        // A failure invalidates permission to reveal the surface after the
        // next layout/resume pass. Likewise, a surface that no longer has a
        // frame must not keep presenting its last GPU image from the past.
        if (failed || (!frameAvailable && previouslyRendered))
            return CalibrationGpuPreviewReadiness.Unavailable;

        if (frameAvailable && renderedFrame)
            return CalibrationGpuPreviewReadiness.Ready;

        // With a frame present but not yet rendered, or while capturing without a frame, the
        // result is WaitingForFrame.
        return !frameAvailable && !capturing
            ? CalibrationGpuPreviewReadiness.Starting
            : CalibrationGpuPreviewReadiness.WaitingForFrame;
    }
}
