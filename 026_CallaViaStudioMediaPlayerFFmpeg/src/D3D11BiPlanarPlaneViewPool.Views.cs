/*
 * Hands out per-array-slice Y and UV shader resource views over one pooled decoder texture,
 * building each slice's pair lazily under a lock. Each failure path returns a fallback descriptor
 * carrying a typed reason instead of throwing: a wrong texture or out-of-range slice, a remembered
 * earlier view-creation failure, or a pool whose native resources are disposed. A static helper
 * checks whether a texture belongs to a given device by comparing COM identity.
 */
using System.Diagnostics;
using Vortice.Direct3D11;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal sealed partial class D3D11BiPlanarPlaneViewPool
{
    /// <summary>
    /// Returns the slice's Y and UV views, creating them on first use; a failed creation is
    /// remembered so later frames fall back without retrying.
    /// </summary>
    internal D3D11BiPlanarPlaneViewDescriptor GetDescriptor(nint texturePointer, int arraySlice)
    {
        // Rejected before any lock is taken: a pointer other than the pool's texture, or a slice
        // outside 0 to length minus 1, so with 8 Y views slice 8 falls back.
        if (texturePointer != TexturePointer || arraySlice < 0 || arraySlice >= _yViews.Length)
        {
            return CreateFailure(_generation, _deviceEpoch, _pixelFormat,
                D3D11BiPlanarPlaneViewFallbackReason.ArraySliceUnresolved, _telemetry);
        }
        var failed = (D3D11BiPlanarPlaneViewFallbackReason)Volatile.Read(ref _viewFailureReason);
        if (failed != D3D11BiPlanarPlaneViewFallbackReason.None)
        {
            return CreateFailure(_generation, _deviceEpoch, _pixelFormat, failed, _telemetry);
        }

        lock (_viewCreationSync)
        {
            // Checked under the lock, so a pool disposed after the earlier checks still yields
            // ViewPoolUnavailable rather than touching released views.
            if (Volatile.Read(ref _nativeDisposed) != 0)
            {
                return CreateFailure(_generation, _deviceEpoch, _pixelFormat,
                    D3D11BiPlanarPlaneViewFallbackReason.ViewPoolUnavailable, _telemetry);
            }
            if (_yViews[arraySlice] is null || _uvViews[arraySlice] is null)
            {
                try
                {
                    var plan = D3D11BiPlanarArraySliceViewPlan.Create(_pixelFormat, arraySlice);
                    // The ??= keeps a view that already exists, so when only one of the pair is
                    // missing only that one is created.
                    _yViews[arraySlice] ??= _device.CreateShaderResourceView(_texture, plan.Y);
                    _uvViews[arraySlice] ??= _device.CreateShaderResourceView(_texture, plan.Uv);
                    _telemetry.RecordPlaneViewsCreated();
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning($"D3D11 bi-planar array-slice view creation failed: {ex.Message}");
                    // Stored as an int through Volatile so the unlocked check above sees it; from
                    // then on later calls on this pool fall back without retrying creation.
                    Volatile.Write(ref _viewFailureReason, (int)D3D11BiPlanarPlaneViewFallbackReason.ViewCreationFailed);
                    return CreateFailure(_generation, _deviceEpoch, _pixelFormat,
                        D3D11BiPlanarPlaneViewFallbackReason.ViewCreationFailed, _telemetry);
                }
            }

            return new D3D11BiPlanarPlaneViewDescriptor(
                _yViews[arraySlice]!.NativePointer,
                _uvViews[arraySlice]!.NativePointer,
                _textureWidth,
                _textureHeight,
                _pixelFormat,
                _generation,
                _deviceEpoch,
                D3D11BiPlanarPlaneViewRoute.DirectArraySlice,
                D3D11BiPlanarPlaneViewFallbackReason.None);
        }
    }

    /// <summary>True when the texture was created by the given device (same COM identity).</summary>
    private static bool IsTextureOwnedByDevice(nint texturePointer, nint devicePointer)
    {
        using var texture = OwnTexture2D(texturePointer);
        // The device returned by texture.Device is a separate COM reference, disposed here like
        // the texture wrapper; a null device counts as not owned.
        using var owner = texture.Device;
        return owner is not null && HaveSameComIdentity(owner.NativePointer, devicePointer);
    }
}
