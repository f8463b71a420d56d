/*
 * Builds a SkiaSharp RGB color space for SDR video from its primaries and transfer characteristic,
 * throwing InvalidOperationException for any value it does not map. BT.709 primaries reuse Skia's
 * sRGB gamut directly, while BT.2020 and DCI-P3 are converted from chromaticity coordinates that
 * share the D65 white point.
 */
using System;
using SkiaSharp;
using CallaVia.Studio.Core.Media;
using System.Diagnostics;

namespace CallaVia.Studio.MediaPlayer.Rendering;

internal static class VideoSkiaColorSpace
{
    internal static SKColorSpace CreateSdr(
        VideoColorPrimaries primaries,
        VideoTransferCharacteristic transfer)
    {
        SKColorSpaceXyz primarySpace;
        // BT.709 and sRGB share the same primaries, so the built-in sRGB gamut matrix serves
        // without any conversion.
        if (primaries == VideoColorPrimaries.Bt709)
        {
            primarySpace = SKColorSpaceXyz.Srgb;
        }
        else
        {
            SKColorSpacePrimaries sourcePrimaries = primaries switch
            {
                VideoColorPrimaries.Bt2020 => new(
                    0.708f, 0.292f,
                    0.170f, 0.797f,
                    0.131f, 0.046f,
                    0.3127f, 0.3290f),
                VideoColorPrimaries.DciP3 => new(
                    0.680f, 0.320f,
                    0.265f, 0.690f,
                    0.150f, 0.060f,
                    0.3127f, 0.3290f),
                _ => throw new InvalidOperationException("Unvalidated SDR source primaries.")
            };
            if (!sourcePrimaries.ToColorSpaceXyz(out primarySpace))
            {
                throw new InvalidOperationException("Cannot resolve SDR source primaries.");
            }
        }

        // BT.709 and BT.2020 share one curve in Skia's g, a, b, c, d form: a power of 1/0.45 above
        // an encoded breakpoint near 0.081, and a linear segment of slope 1/4.5 below it.
        SKColorSpaceTransferFn transferFunction = transfer switch
        {
            VideoTransferCharacteristic.Srgb => SKColorSpaceTransferFn.Srgb,
            VideoTransferCharacteristic.Linear => new(
                1f, 1f, 0f, 0f, 0f, 0f, 0f),
            VideoTransferCharacteristic.Bt709
            or VideoTransferCharacteristic.Bt2020 => new(
                2.2222223f,
                0.90967244f,
                0.09032757f,
                0.22222222f,
                0.08124286f,
                0f, 0f),
            _ => throw new InvalidOperationException("Unvalidated SDR source transfer function."),
        };

        // CreateRgb may return null; that is turned into an exception, so every path ends in
        // either a color space or a throw.
        return SKColorSpace.CreateRgb(
            transferFunction,
            primarySpace) ?? throw new InvalidOperationException(
                "Cannot create the SDR source color space.");
    }

    [Conditional("DEBUG_VERBOSE")]
    private static void TraceCreation()
    {
    }
}
