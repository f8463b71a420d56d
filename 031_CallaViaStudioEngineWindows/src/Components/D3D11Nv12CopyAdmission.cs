/*
 * Decides whether a plane-view fallback reason still allows falling back to a compatibility copy.
 */
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.Engine.Windows.Components;

internal static class D3D11Nv12CopyAdmission
{
    /// <summary>
    /// Any reason not listed, None included, permits the copy; the listed binding, aliasing,
    /// readback-capability and device-epoch reasons forbid it.
    /// </summary>
    internal static bool CanUseCompatibilityCopy(D3D11BiPlanarPlaneViewFallbackReason reason) =>
        reason
            is not (D3D11BiPlanarPlaneViewFallbackReason.MissingStorageOrTargetBind
            or D3D11BiPlanarPlaneViewFallbackReason.DecoderSurfaceAlias
            or D3D11BiPlanarPlaneViewFallbackReason.ActiveResourceAlreadyHasSrv
            or D3D11BiPlanarPlaneViewFallbackReason.ActiveResourceAlreadyHasRtv
            or D3D11BiPlanarPlaneViewFallbackReason.ActiveResourceAlreadyHasUav
            or D3D11BiPlanarPlaneViewFallbackReason.SharedSurfaceSlotAlreadyHasBinding
            or D3D11BiPlanarPlaneViewFallbackReason.DriverReadbackCapabilityUnsupported
            or D3D11BiPlanarPlaneViewFallbackReason.DeviceEpochMismatch);
}
