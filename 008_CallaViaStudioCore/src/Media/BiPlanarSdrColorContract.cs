/*
 * Decides whether a surface descriptor is in the supported standard-dynamic-range set for the NV12
 * and P010 layouts. Each colour property must match one of a fixed list of allowed values.
 */
namespace CallaVia.Studio.Core.Media;

public static class BiPlanarSdrColorContract
{
    public static bool IsSupported(VideoSurfaceDescriptor descriptor)
    {
        var color = descriptor.Color;
        // All conditions are joined with &&. Any primaries, transfer, matrix, range or chroma
        // siting value outside these lists makes the result false, as does a non-opaque alpha mode
        // or another pixel format.
        return descriptor.PixelFormat is VideoPixelFormat.Nv12 or VideoPixelFormat.P010
            && descriptor.AlphaMode == VideoAlphaMode.Opaque
            && color.Primaries is VideoColorPrimaries.Bt709 or VideoColorPrimaries.Bt470M or VideoColorPrimaries.Bt470Bg
            && color.Transfer is VideoTransferCharacteristic.Bt709 or VideoTransferCharacteristic.Bt470M
                or VideoTransferCharacteristic.Bt470Bg or VideoTransferCharacteristic.Bt601
            && color.Matrix is VideoMatrixCoefficients.Bt709 or VideoMatrixCoefficients.Bt470BgBt601 or VideoMatrixCoefficients.Bt2020Ncl
            && color.Range is VideoColorRange.Limited or VideoColorRange.Full
            && color.ChromaLocation is VideoChromaLocation.Left or VideoChromaLocation.Center;
    }
}
