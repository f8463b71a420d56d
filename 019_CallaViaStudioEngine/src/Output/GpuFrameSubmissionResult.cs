/*
 * Wraps a GpuFrameSubmissionStatus in an immutable result whose only state is that status, with
 * one factory for each named status.
 */
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Outcome of attempting to hand one GPU-owned frame to an encoder
/// session.
/// </summary>
public readonly record struct GpuFrameSubmissionResult
{
    public GpuFrameSubmissionStatus Status { get; }

    public bool IsAccepted => Status == GpuFrameSubmissionStatus.Accepted;

    private GpuFrameSubmissionResult(GpuFrameSubmissionStatus status)
    {
        Status = status;
    }

    public static GpuFrameSubmissionResult Accepted() => new(GpuFrameSubmissionStatus.Accepted);

    public static GpuFrameSubmissionResult NotReady() => new(GpuFrameSubmissionStatus.NotReady);

    public static GpuFrameSubmissionResult Backpressure() => new(GpuFrameSubmissionStatus.Backpressure);

    public static GpuFrameSubmissionResult SurfaceUnavailable() => new(GpuFrameSubmissionStatus.SurfaceUnavailable);

    public static GpuFrameSubmissionResult DeviceUnavailable() => new(GpuFrameSubmissionStatus.DeviceUnavailable);

    /// <summary>
    /// Accepts any status value, including one with no named member; GpuFrameSubmissionTracker
    /// treats such a value as terminal.
    /// </summary>
    public static GpuFrameSubmissionResult FromStatus(GpuFrameSubmissionStatus status)
        => new(status);
}
