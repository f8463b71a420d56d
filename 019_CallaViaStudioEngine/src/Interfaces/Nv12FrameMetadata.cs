using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Immutable metadata accompanying an NV12 frame.
/// </summary>
public readonly record struct Nv12FrameMetadata(
    long Generation,
    long TimestampNs,
    VideoSurfaceDescriptor SurfaceDescriptor = default,
    ProgramFrameSpan? ProgramSpan = null,
    CameraProgramTimingStamp CameraTiming = default);
