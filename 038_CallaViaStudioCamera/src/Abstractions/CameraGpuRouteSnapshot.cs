namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// 映像 decoder と consumer 間の GPU route・fallback 理由・adapter・device epoch の snapshot。
/// </summary>
public readonly record struct CameraGpuRouteSnapshot(
    CameraEncodedBackend Backend,
    CameraGpuRoute Route,
    CameraGpuFallbackReason FallbackReason,
    long DecoderAdapterLuid,
    long ConsumerAdapterLuid,
    long DeviceEpoch);
