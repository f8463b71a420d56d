/*
 * Carries raw Direct3D 11 device and context pointers with the adapter LUID and device epoch. It
 * can also hold the shared GPU publication snapshot and the rebuild binding they came from. The
 * factories fill these fields. AcquireDeviceLifetime leases that exact publication, and
 * VerifyDevicePublication checks that the publication has not been revoked since.
 */
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// 同一 DXGI adapter 上で Camera Capture がレンダラーへ受け渡す Direct3D 11 デバイスバインディング。
/// </summary>
public readonly record struct CameraD3D11DeviceBinding(
    nint DevicePointer,
    nint ContextPointer,
    long AdapterLuid,
    long DeviceEpoch)
{
    /// <summary>
    /// This is null when the binding is built from raw pointers. In that case AcquireDeviceLifetime
    /// returns null, unless RebuildBinding is set, which makes it throw.
    /// </summary>
    public GpuDeviceSnapshot? DevicePublication { get; init; }
    public GpuDeviceRebuildBinding? RebuildBinding { get; init; }

    public static CameraD3D11DeviceBinding FromSnapshot(GpuDeviceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return new CameraD3D11DeviceBinding(
            snapshot.DevicePointer,
            snapshot.ContextPointer,
            snapshot.AdapterLuid,
            snapshot.Epoch)
        {
            DevicePublication = snapshot
        };
    }

    public static CameraD3D11DeviceBinding FromRebuildBinding(
        GpuDeviceRebuildBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // The with expression keeps binding.Snapshot as DevicePublication, and both later checks
        // require this reference match.
        return FromSnapshot(binding.Snapshot) with { RebuildBinding = binding };
    }

    /// <summary>
    /// 現在のバインディングが参照する shared GPU publication の device lease を取得して返します。
    /// publication を持たない場合は lease 不要として null を返しますが、
    /// recovery binding だけがあり metadata が欠けている場合は例外を投げます。
    /// publication とポインタ・LUID・epoch が一致しない場合や lease を取得できない場合も例外を投げます。
    /// </summary>
    internal GpuDeviceLease? AcquireDeviceLifetime()
    {
        GpuDeviceLease? discarded = null;
        if (DevicePublication is not { } snapshot)
        {
            if (RebuildBinding is not null)
                throw new InvalidOperationException("Missing recovery device metadata.");
            return null;
        }

        // All four values must match the snapshot. Short-circuiting means TryAcquire runs only
        // after they do. With a rebuild binding, the lease comes from the snapshot while it is
        // still the provider's current publication, and from the binding otherwise.
        var leaseAcquired = IsAvailable
            && DevicePointer == snapshot.DevicePointer
            && ContextPointer == snapshot.ContextPointer
            && AdapterLuid == snapshot.AdapterLuid
            && DeviceEpoch == snapshot.Epoch
            && (RebuildBinding is { } binding
                ? ReferenceEquals(binding.Snapshot, snapshot)
                    && (ReferenceEquals(snapshot, GpuDeviceProvider.Current)
                        ? snapshot.TryAcquire(out discarded)
                        : binding.TryAcquire(out discarded))
                : snapshot.TryAcquire(out discarded));
        if (!leaseAcquired)
            throw new InvalidOperationException(
                "The camera binding cannot acquire its exact shared GPU publication.");

        return discarded;
    }

    internal void VerifyDevicePublication()
    {
        if (RebuildBinding is { } binding)
        {
            // The publication must still be the binding's snapshot, and it must be current at the
            // provider or for the binding.
            if (!ReferenceEquals(DevicePublication, binding.Snapshot)
                || (!ReferenceEquals(DevicePublication, GpuDeviceProvider.Current)
                    && !binding.IsCurrent))
                throw new InvalidOperationException(
                    "The camera recovery binding was revoked during initialization.");
            return;
        }

        if (DevicePublication is { } snapshot
            && !ReferenceEquals(snapshot, GpuDeviceProvider.Current))
            throw new InvalidOperationException(
                "The camera shared GPU publication was revoked during initialization.");
    }

    /// <summary>
    /// A default instance has zero pointers and epoch 0, so it is never available.
    /// </summary>
    public bool IsAvailable =>
        DevicePointer != 0 && ContextPointer != 0 && AdapterLuid != 0 && DeviceEpoch > 0;
}
