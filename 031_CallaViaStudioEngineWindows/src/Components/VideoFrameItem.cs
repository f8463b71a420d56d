/*
 * Carries one captured video frame through the engine, either as CPU bytes in Data or as a GPU
 * frame referenced by a shared surface index and lease, together with its capture time, optional
 * presentation span and camera timing.
 */
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components;

internal readonly struct VideoFrameItem
{
    public readonly byte[]? Data;
    public readonly long CaptureTimestampNs;
    public readonly bool IsNv12;
    public readonly bool IsGpuFrame;
    /// <summary>
    /// Set to -1 by the constructor when no shared surface index is given.
    /// </summary>
    public readonly int SharedSurfaceIndex;
    public readonly SharedSurfaceFrameLease SharedSurfaceLease;
    public readonly OutputFrameSpan? Presentation;
    public readonly CameraProgramTimingStamp CameraTiming;

    public VideoFrameItem(
        byte[]? data,
        long captureTimestampNs,
        bool isNv12 = false,
        bool isGpuFrame = false,
        int sharedSurfaceIndex = -1,
        SharedSurfaceFrameLease sharedSurfaceLease = default,
        OutputFrameSpan? presentation = null,
        CameraProgramTimingStamp cameraTiming = default)
    {
        Data = data;
        CaptureTimestampNs = captureTimestampNs;
        IsNv12 = isNv12;
        IsGpuFrame = isGpuFrame;
        SharedSurfaceIndex = sharedSurfaceIndex;
        SharedSurfaceLease = sharedSurfaceLease;
        Presentation = presentation;
        CameraTiming = cameraTiming;
    }
}
