/*
 * Accepts a surface description only when it is HDR10 in P010: opaque, BT.2020 primaries with the
 * non-constant-luminance matrix, PQ transfer, limited range, and left or center chroma siting.
 */
namespace CallaVia.Studio.Core.Media;

public static class Hdr10P010ColorContract
{
    public static bool IsSupported(in VideoSurfaceDescriptor descriptor)
    {
        bool valid = descriptor.PixelFormat == VideoPixelFormat.P010
                     && descriptor.AlphaMode == VideoAlphaMode.Opaque
                     && descriptor.Color.Primaries == VideoColorPrimaries.Bt2020
                     && descriptor.Color.Transfer == VideoTransferCharacteristic.Pq
                     && descriptor.Color.Matrix == VideoMatrixCoefficients.Bt2020NonConstantLuminance
                     && descriptor.Color.Range == VideoColorRange.Limited;
        // Any other chroma location fails even when every other field matches.
        return valid && descriptor.Color.ChromaLocation is VideoChromaLocation.Left or VideoChromaLocation.Center;
    }
}
