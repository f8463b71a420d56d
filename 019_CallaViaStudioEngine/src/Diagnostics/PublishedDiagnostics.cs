/*
 * Contracts for reporting animated-image memory snapshots and per-device camera GPU-path snapshots
 * under a device key and display name.
 */
using CallaVia.Studio.Camera.Abstractions;

namespace CallaVia.Studio.Engine.Diagnostics;

internal interface IAnimatedImageMemorySource
{
    AnimatedImageMemoryDiagnostics SnapshotMemory();
}

public interface ICameraIngestMetricsSource
{
    string MetricsDeviceKey { get; }
    string MetricsDisplayName { get; }

    CameraGpuPathSnapshot GetGpuPathSnapshot();
}
