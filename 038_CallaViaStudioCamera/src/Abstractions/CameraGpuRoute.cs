/*
 * Reduces the decoder and consumer D3D11 bindings to one reportable route by running checks in a
 * fixed order: availability, adapter LUID, device and context pointers, then device epoch. The
 * first failing check decides the snapshot, and only when all pass is the route
 * SameDeviceHardware. Every snapshot carries both adapter LUIDs and the decoder's epoch.
 */
namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// 把解码端和目标端的 D3D11 设备绑定归约为可上报的路线。
/// </summary>
public static class CameraGpuRoutePolicy
{
    public static CameraGpuRouteSnapshot Classify(
        CameraEncodedBackend backend,
        in CameraD3D11DeviceBinding decoder,
        in CameraD3D11DeviceBinding consumer)
    {
        // A missing decoder device is tested first, so it yields the CPU fallback rather than a
        // rejection even when the consumer is also unavailable.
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

        // The decoder is available but the consumer is not, so the route is rejected with the same
        // reason instead of falling back.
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

        // Checked after the LUID test, so an adapter mismatch is reported ahead of a pointer
        // mismatch.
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

        // The epoch is compared only once both bindings point at the same device and context.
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

        return new CameraGpuRouteSnapshot(
            backend,
            CameraGpuRoute.SameDeviceHardware,
            CameraGpuFallbackReason.None,
            decoder.AdapterLuid,
            consumer.AdapterLuid,
            decoder.DeviceEpoch);
    }
}
