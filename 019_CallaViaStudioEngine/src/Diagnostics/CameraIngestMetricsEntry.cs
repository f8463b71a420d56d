using CallaVia.Studio.Camera.Abstractions;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>One camera's point-in-time GPU-path snapshot, captured on the
/// caller's thread. <see cref="Failure"/> is set when the snapshot could not
/// be taken.</summary>
internal readonly record struct CameraIngestMetricsEntry(
    string DeviceKey,
    string DisplayName,
    CameraGpuPathSnapshot Snapshot,
    string? Failure);
