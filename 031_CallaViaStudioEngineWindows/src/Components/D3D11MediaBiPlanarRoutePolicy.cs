/*
 * Decides whether a decoded bi-planar video surface may use the shader path by checking its pixel
 * format, alpha, chroma siting, range and color signaling against a fixed set of accepted
 * combinations.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Windows.Components;

internal static class D3D11MediaBiPlanarRoutePolicy
{
    internal static bool IsShaderContractSupported(
        in VideoSurfaceDescriptor surfaceDescriptor,
        HdrToneMapParameters toneMapParameters,
        bool arrayView,
        bool linearHdrOutput = false)
    {
        // An unspecified descriptor is rejected before any format check.
        if (!surfaceDescriptor.IsSpecified)
        {
            return false;
        }

        // HDR10 stays explicit and high precision; SDR NV12 keeps its narrow legacy binding.
        if (surfaceDescriptor.PixelFormat == VideoPixelFormat.P010)
        {
            // P010 needs an array view, a supported HDR10 contract, and either linear HDR output
            // or specified tone-map parameters; the NV12 rules below never reach it.
            return arrayView &&
                Hdr10P010ColorContract.IsSupported(surfaceDescriptor) &&
                (linearHdrOutput || toneMapParameters.IsSpecified);
        }

        if (surfaceDescriptor.PixelFormat != VideoPixelFormat.Nv12 ||
            surfaceDescriptor.AlphaMode != VideoAlphaMode.Opaque ||
            surfaceDescriptor.Color.ChromaLocation != VideoChromaLocation.Left ||
            surfaceDescriptor.Color.Range is not (VideoColorRange.Limited or VideoColorRange.Full))
        {
            return false;
        }

        VideoColorDescriptor color = surfaceDescriptor.Color;
        // Only BT.709 throughout, or BT.601 primaries and matrix with BT.709 transfer, pass; for
        // NV12 the array view and tone-map arguments play no part.
        return (
                color.Primaries == VideoColorPrimaries.Bt709 &&
                color.Transfer == VideoTransferCharacteristic.Bt709 &&
                color.Matrix == VideoMatrixCoefficients.Bt709) ||
            (
                color.Primaries == VideoColorPrimaries.Bt601 &&
                color.Transfer == VideoTransferCharacteristic.Bt709 &&
                color.Matrix == VideoMatrixCoefficients.Bt601);
    }
}
