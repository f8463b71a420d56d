/*
 * Delegates for virtual camera frames: a GPU copy given a metadata commit action, a CPU writer
 * taking NV12 plane pointers, strides, timestamp and metadata, and canvas and timestamp providers.
 */
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.VirtualCamera;

public delegate bool VCamGpuCopyCallback(Action commitMetadata);

/// <summary>
/// Reasons combine as flags; NoFill, Decline and Exception alias the three bits.
/// </summary>
[Flags]
public enum VCamCpuFallbackReason
{
    None = 0,
    UnfilteredChannel = 1 << 0,
    FilteredFillReturnedFalse = 1 << 1,
    FilteredFillException = 1 << 2,
    NoFill = UnfilteredChannel,
    Decline = FilteredFillReturnedFalse,
    Exception = FilteredFillException
}

public delegate VCamCpuCanvasFrame VCamCpuCanvasFrameProvider();

public delegate bool VCamCpuFrameWriter(
    nint yPtr, int yStride,
    nint uvPtr, int uvStride,
    long ptsNs,
    Nv12FrameMetadata sourceMetadata);

public delegate long VCamCurrentPresentationTimestampProvider();
