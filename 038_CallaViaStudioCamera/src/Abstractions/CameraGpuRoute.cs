namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// GPU 相机链路的实际选择。软件 CPU 兼容路径只能显式报告，不能冒充
/// same-device 硬件路线。
/// </summary>
public enum CameraGpuRoute
{
    SameDeviceHardware,
    SoftwareCpuFallback,
    Rejected
}

/// <summary>
/// 相机 GPU 兼容路径的稳定原因；当只有不透明 FFmpeg/D3D11 返回码可用时使用。
/// </summary>
public enum CameraGpuFallbackReason
{
    None,
    SharedDeviceUnavailable,
    AdapterMismatch,
    DeviceIdentityMismatch,
    DeviceEpochMismatch,
    SetupFailed,
    TransferFailed
}

/// <summary>
/// 一个编码后端实际选择的 GPU 路由快照。
/// </summary>
public readonly record struct CameraGpuRouteSnapshot
{
    public CameraGpuRouteSnapshot(
        CameraEncodedBackend backend,
        CameraGpuRoute route,
        CameraGpuFallbackReason fallbackReason,
        long decoderAdapterLuid,
        long rendererAdapterLuid,
        ulong decoderDeviceEpoch)
    {
        Backend = backend;
        Route = route;
        FallbackReason = fallbackReason;
        DecoderAdapterLuid = decoderAdapterLuid;
        RendererAdapterLuid = rendererAdapterLuid;
        DecoderDeviceEpoch = decoderDeviceEpoch;
    }

    public CameraEncodedBackend Backend { get; init; }
    public CameraGpuRoute Route { get; init; }
    public CameraGpuFallbackReason FallbackReason { get; init; }
    public long DecoderAdapterLuid { get; init; }
    public long RendererAdapterLuid { get; init; }
    public ulong DecoderDeviceEpoch { get; init; }

    /// <summary>
    /// 只有显式共享 D3D11 设备上的硬件解码会上报该路线。
    /// </summary>
    public bool IsSameDeviceHardware
        => Route == CameraGpuRoute.SameDeviceHardware &&
           FallbackReason == CameraGpuFallbackReason.None;
}

/// <summary>
/// 把解码端和目标端的 D3D11 设备绑定归约为可上报的路线。
/// </summary>
public static class CameraGpuRoutePolicy
{
    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so a binding that differs in several
    /// ways reports only the earliest reason: availability, then adapter, then device identity,
    /// then epoch.
    /// </summary>
    public static CameraGpuRouteSnapshot Classify(
        CameraEncodedBackend backend,
        in CameraD3D11DeviceBinding decoder,
        in CameraD3D11DeviceBinding consumer)
    {
        // An unavailable decoder device still leaves a CPU path, so this is the only case reported
        // as software fallback rather than rejected.
        if (!decoder.IsAvailable)
        {
            return new CameraGpuRouteSnapshot(
                backend,
                CameraGpuRoute.SoftwareCpuFallback,
                CameraGpuFallbackReason.SharedDeviceUnavailable,
                decoder.AdapterLuid,
                consumer.AdapterLuid,
                decoder.DeviceEpoch);
        }

        // A missing consumer device is rejected even though the decoder has one, because there is
        // nothing to share the decoded textures with.
        if (!consumer.IsAvailable)
        {
            return new CameraGpuRouteSnapshot(
                backend,
                CameraGpuRoute.Rejected,
                CameraGpuFallbackReason.SharedDeviceUnavailable,
                decoder.AdapterLuid,
                consumer.AdapterLuid,
                decoder.DeviceEpoch);
        }

        if (decoder.AdapterLuid != consumer.AdapterLuid)
        {
            return new CameraGpuRouteSnapshot(
                backend,
                CameraGpuRoute.Rejected,
                CameraGpuFallbackReason.AdapterMismatch,
                decoder.AdapterLuid,
                consumer.AdapterLuid,
                decoder.DeviceEpoch);
        }

        // Same adapter is not enough; both the device and its immediate context must be the
        // identical objects for textures to be drawn without a copy.
        if (decoder.DevicePointer != consumer.DevicePointer ||
            decoder.ContextPointer != consumer.ContextPointer)
        {
            return new CameraGpuRouteSnapshot(
                backend,
                CameraGpuRoute.Rejected,
                CameraGpuFallbackReason.DeviceIdentityMismatch,
                decoder.AdapterLuid,
                consumer.AdapterLuid,
                decoder.DeviceEpoch);
        }

        // Matching pointers can still belong to a recreated device, so the epoch must also agree
        // before the route counts as shared.
        if (decoder.DeviceEpoch != consumer.DeviceEpoch)
        {
            return new CameraGpuRouteSnapshot(
                backend,
                CameraGpuRoute.Rejected,
                CameraGpuFallbackReason.DeviceEpochMismatch,
                decoder.AdapterLuid,
                consumer.AdapterLuid,
                decoder.DeviceEpoch);
        }

        // Both LUIDs and the decoder epoch are carried in every outcome, including rejections, so
        // a report can show which side diverged.
        return new CameraGpuRouteSnapshot(
            backend,
            CameraGpuRoute.SameDeviceHardware,
            CameraGpuFallbackReason.None,
            decoder.AdapterLuid,
            consumer.AdapterLuid,
            decoder.DeviceEpoch);
    }
}
