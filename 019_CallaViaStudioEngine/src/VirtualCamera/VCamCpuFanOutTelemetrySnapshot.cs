namespace CallaVia.Studio.Engine.VirtualCamera;

/// <summary>
/// Immutable snapshot of the VirtualCamera CPU fan-out surface counters.
///
/// The fallback path writes a single source frame to the sink and to the shared memory canvas
/// (downstream NDI / Spout / ScreenCapture consumers). The six counters distinguish the three
/// independently driven sub-paths so a leak that hits only one (e.g. the filtered fallback) is easy
/// to localize:
///
///   • CanvasReadbackRequestCount — async readback jobs started (the request gate passed)
///   • CanvasReadbackReadyCount   — jobs whose GPU work finished and whose 4-byte ReadPixels
///                                  returned (allocated the canvas pixel array)
///   • CanvasReadbackByteCount    — cumulative bytes allocated on the canvas lane (= Width*Height*4
///                                  per ready job, so it tracks the lane-specific allocation)
///   • FilteredFrameCount         — frames that took the shader path and were readbacked into the
///                                  shared canvas (the second CPU sink on top of the sink write)
///   • FilteredFallbackCount      — shader-path frames whose readback was skipped (gate closed /
///                                  device not ready / saturated counted into Request)
///   • CanvasFrameCount           — `CanvasFrame` events delivered to subscribers (after
///                                  inactivity gating, i.e. NOT including the throttled frames)
///
/// The snapshot is a value copy so a UI consumer can react to a delta without locking the engine.
/// </summary>
public readonly record struct VCamCpuFanOutTelemetrySnapshot(
    long CanvasReadbackRequestCount,
    long CanvasReadbackReadyCount,
    long CanvasReadbackByteCount,
    long FilteredFrameCount,
    long FilteredFallbackCount,
    long CanvasFrameCount);
