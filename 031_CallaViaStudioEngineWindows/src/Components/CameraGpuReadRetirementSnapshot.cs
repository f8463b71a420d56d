/*
 * Two immutable positional record structs carry state as plain values that compare field by field.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// All thirteen values are set through the constructor; with-expressions give changed copies.
/// </summary>
internal readonly record struct CameraGpuReadRetirementSnapshot(
    int Pending,
    int Reserved,
    long Submitted,
    long Completed,
    long CapacityRejections,
    int HighWater,
    bool Terminal,
    long SourceRetentionRejections,
    CameraGpuReadRejection LastRejection,
    CallaVia.Studio.Camera.Abstractions.CameraD3D11FrameRetentionFailure LastRetentionFailure,
    long RejectedFrameVersion,
    CallaVia.Studio.Camera.Abstractions.CameraD3D11FrameLeaseIdentity RejectedIdentity,
    int RetainedFrames);

/// <summary>
/// Pairs a slot number with a long token; equality needs both to match.
/// </summary>
internal readonly record struct CameraGpuReadReservation(int Slot, long Token);
