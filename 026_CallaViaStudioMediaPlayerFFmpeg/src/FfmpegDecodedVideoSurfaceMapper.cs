/*
 * Translates an FFmpeg decoded frame's pixel format and color fields into one of a fixed set of
 * core-media surface descriptors, or reports why the frame must fall back. TryMap converts each
 * field through its own Try helper in a fixed order and stops at the first field that has no
 * mapping. It then checks the mapped values as a whole: P010 must form the HDR10 contract, and
 * NV12 must match one of six SDR combinations resolved by TryResolveNv12Descriptor. Every
 * descriptor it returns is either a static field here or a member of VideoSurfaceDescriptor.
 */
using FFmpeg.AutoGen;

using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal static class FfmpegDecodedVideoSurfaceMapper
{
    /// <summary>
    /// HDR10 descriptor for center chroma siting. Left siting uses
    /// VideoSurfaceDescriptor.Hdr10P010Bt2020PqLimited instead, as chosen at the end of TryMap's
    /// P010 branch.
    /// </summary>
    private static readonly VideoSurfaceDescriptor Hdr10P010Bt2020PqLimitedCenter = VideoSurfaceDescriptor.Create(
        VideoPixelFormat.P010,
        VideoColorDescriptor.Create(
            VideoColorPrimaries.Bt2020,
            VideoTransferCharacteristic.Pq,
            VideoMatrixCoefficients.Bt2020NonConstant,
            VideoColorRange.Limited,
            VideoChromaLocation.Center),
        VideoAlphaMode.None);

    /// <summary>
    /// NV12 SDR descriptors for the combinations TryResolveNv12Descriptor accepts besides
    /// VideoSurfaceDescriptor.SdrNv12Bt709Limited. CreateNv12Descriptor fixes the NV12 format, left
    /// chroma siting and no alpha, so these fields differ only in primaries, transfer, matrix and
    /// range.
    /// </summary>
    private static readonly VideoSurfaceDescriptor SdrNv12Bt709Full = CreateNv12Descriptor(
        VideoColorPrimaries.Bt709,
        VideoTransferCharacteristic.Bt709,
        VideoMatrixCoefficients.Bt709,
        VideoColorRange.Full);

    private static readonly VideoSurfaceDescriptor SdrNv12Bt601NtscLimited = CreateNv12Descriptor(
        VideoColorPrimaries.Bt601Ntsc,
        VideoTransferCharacteristic.Bt601,
        VideoMatrixCoefficients.Bt601,
        VideoColorRange.Limited);

    private static readonly VideoSurfaceDescriptor SdrNv12Bt601NtscFull = CreateNv12Descriptor(
        VideoColorPrimaries.Bt601Ntsc,
        VideoTransferCharacteristic.Bt601,
        VideoMatrixCoefficients.Bt601,
        VideoColorRange.Full);

    /// <summary>
    /// PAL variants pair Bt601Pal primaries with the Bt601Pal transfer and matrix; no accepted
    /// combination mixes PAL values with NTSC ones.
    /// </summary>
    private static readonly VideoSurfaceDescriptor SdrNv12Bt601PalLimited = CreateNv12Descriptor(
        VideoColorPrimaries.Bt601Pal,
        VideoTransferCharacteristic.Bt601Pal,
        VideoMatrixCoefficients.Bt601Pal,
        VideoColorRange.Limited);

    private static readonly VideoSurfaceDescriptor SdrNv12Bt601PalFull = CreateNv12Descriptor(
        VideoColorPrimaries.Bt601Pal,
        VideoTransferCharacteristic.Bt601Pal,
        VideoMatrixCoefficients.Bt601Pal,
        VideoColorRange.Full);

    /// <summary>
    /// Returns true with a descriptor only when every field maps and the combination is a supported
    /// surface. On false, the descriptor is default and reason names the first failing check, in
    /// this order: pixel format, primaries, transfer, matrix, range, chroma, then the combined
    /// contract.
    /// </summary>
    internal static bool TryMap(
        AVPixelFormat pixelFormat,
        FfmpegDecodedVideoColorFields fields,
        out VideoSurfaceDescriptor descriptor,
        out FfmpegDecodedVideoSurfaceFallbackReason reason)
    {
        // Both outputs are set up front, so every early return leaves a default descriptor and
        // only the reason it assigns.
        descriptor = default;
        reason = FfmpegDecodedVideoSurfaceFallbackReason.None;

        // Only NV12 and little-endian P010 are recognized; every other FFmpeg format, including
        // big-endian P010, becomes Unknown.
        VideoPixelFormat videoPixelFormat = pixelFormat switch
        {
            AVPixelFormat.AV_PIX_FMT_NV12 => VideoPixelFormat.Nv12,
            AVPixelFormat.AV_PIX_FMT_P010LE => VideoPixelFormat.P010,
            _ => VideoPixelFormat.Unknown
        };
        if (videoPixelFormat == VideoPixelFormat.Unknown)
        {
            reason = FfmpegDecodedVideoSurfaceFallbackReason.PixelFormatUnsupported;
            return false;
        }
        // The helpers send unlisted values, such as FFmpeg's unspecified enums, to Unknown. A
        // frame tagged AVCOL_PRI_UNSPECIFIED therefore stops here with ColorPrimariesUnsupported,
        // even when its pixel format is fine.
        if (!TryMapPrimaries(fields.Primaries, out VideoColorPrimaries primaries))
        {
            reason = FfmpegDecodedVideoSurfaceFallbackReason.ColorPrimariesUnsupported;
            return false;
        }
        if (!TryMapTransfer(fields.Transfer, out VideoTransferCharacteristic transfer))
        {
            reason = FfmpegDecodedVideoSurfaceFallbackReason.TransferUnsupported;
            return false;
        }
        if (!TryMapMatrix(fields.Matrix, out VideoMatrixCoefficients matrix))
        {
            reason = FfmpegDecodedVideoSurfaceFallbackReason.MatrixUnsupported;
            return false;
        }
        if (!TryMapRange(fields.Range, out VideoColorRange range))
        {
            reason = FfmpegDecodedVideoSurfaceFallbackReason.RangeUnsupported;
            return false;
        }
        if (!TryMapChroma(fields.ChromaLocation, out VideoChromaLocation chromaLocation))
        {
            reason = FfmpegDecodedVideoSurfaceFallbackReason.ChromaLocationUnsupported;
            return false;
        }

        if (videoPixelFormat == VideoPixelFormat.P010)
        {
            // P010 is accepted only as HDR10: BT.2020 primaries and matrix, PQ transfer, limited range,
            // with left or center chroma siting. Anything else falls back.
            bool hdrContractMismatch = primaries != VideoColorPrimaries.Bt2020 ||
                transfer != VideoTransferCharacteristic.Pq ||
                matrix != VideoMatrixCoefficients.Bt2020NonConstant ||
                range != VideoColorRange.Limited ||
                (chromaLocation != VideoChromaLocation.Left && chromaLocation != VideoChromaLocation.Center);
            if (hdrContractMismatch)
            {
                reason = FfmpegDecodedVideoSurfaceFallbackReason.SurfaceContractInconsistent;
                return false;
            }
            // Center siting selects the descriptor defined in this class, and left siting selects
            // the one from the core media types.
            descriptor = chromaLocation == VideoChromaLocation.Center
                ? Hdr10P010Bt2020PqLimitedCenter
                : VideoSurfaceDescriptor.Hdr10P010Bt2020PqLimited;
            return true;
        }

        // NV12 requires left chroma siting and one of the supported SDR primaries/transfer/matrix/range combinations.
        if (chromaLocation != VideoChromaLocation.Left || !TryResolveNv12Descriptor(primaries, transfer, matrix, range, out descriptor))
        {
            // This path is reached in two ways: the left-siting test short-circuits before
            // resolution, or the tuple matches no arm. For example, BT.709 primaries with an
            // SMPTE170M transfer map field by field but fail here. HLG content also ends here,
            // because Hlg maps in TryMapTransfer but neither branch accepts it.
            reason = FfmpegDecodedVideoSurfaceFallbackReason.SurfaceContractInconsistent;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Picks the prebuilt descriptor for an exact primaries, transfer, matrix and range tuple. Any
    /// other tuple yields a default descriptor, and success is read back from its IsSpecified flag.
    /// </summary>
    private static bool TryResolveNv12Descriptor(
        VideoColorPrimaries primaries,
        VideoTransferCharacteristic transfer,
        VideoMatrixCoefficients matrix,
        VideoColorRange range,
        out VideoSurfaceDescriptor descriptor)
    {
        descriptor = (primaries, transfer, matrix, range) switch
        {
            (VideoColorPrimaries.Bt709, VideoTransferCharacteristic.Bt709, VideoMatrixCoefficients.Bt709, VideoColorRange.Limited) =>
                VideoSurfaceDescriptor.SdrNv12Bt709Limited,
            (VideoColorPrimaries.Bt709, VideoTransferCharacteristic.Bt709, VideoMatrixCoefficients.Bt709, VideoColorRange.Full) =>
                SdrNv12Bt709Full,
            (VideoColorPrimaries.Bt601Ntsc, VideoTransferCharacteristic.Bt601, VideoMatrixCoefficients.Bt601, VideoColorRange.Limited) =>
                SdrNv12Bt601NtscLimited,
            (VideoColorPrimaries.Bt601Ntsc, VideoTransferCharacteristic.Bt601, VideoMatrixCoefficients.Bt601, VideoColorRange.Full) =>
                SdrNv12Bt601NtscFull,
            (VideoColorPrimaries.Bt601Pal, VideoTransferCharacteristic.Bt601Pal, VideoMatrixCoefficients.Bt601Pal, VideoColorRange.Limited) =>
                SdrNv12Bt601PalLimited,
            (VideoColorPrimaries.Bt601Pal, VideoTransferCharacteristic.Bt601Pal, VideoMatrixCoefficients.Bt601Pal, VideoColorRange.Full) =>
                SdrNv12Bt601PalFull,
            _ => default
        };

        return descriptor.IsSpecified;
    }

    /// <summary>
    /// Shared builder for the static NV12 fields, so left siting and no alpha are set in one place.
    /// </summary>
    private static VideoSurfaceDescriptor CreateNv12Descriptor(
        VideoColorPrimaries primaries,
        VideoTransferCharacteristic transfer,
        VideoMatrixCoefficients matrix,
        VideoColorRange range) =>
        VideoSurfaceDescriptor.Create(
            VideoPixelFormat.Nv12,
            VideoColorDescriptor.Create(primaries, transfer, matrix, range, VideoChromaLocation.Left),
            VideoAlphaMode.None);

    /// <summary>
    /// Each TryMap helper converts one FFmpeg color enum through a switch with an Unknown default
    /// arm, and succeeds only when the result is not Unknown. SMPTE170M stands for NTSC and BT470BG
    /// for PAL, both for primaries and for the matrix.
    /// </summary>
    private static bool TryMapPrimaries(AVColorPrimaries value, out VideoColorPrimaries result)
    {
        result = value switch
        {
            AVColorPrimaries.AVCOL_PRI_BT709 => VideoColorPrimaries.Bt709,
            AVColorPrimaries.AVCOL_PRI_SMPTE170M => VideoColorPrimaries.Bt601Ntsc,
            AVColorPrimaries.AVCOL_PRI_BT470BG => VideoColorPrimaries.Bt601Pal,
            AVColorPrimaries.AVCOL_PRI_BT2020 => VideoColorPrimaries.Bt2020,
            _ => VideoColorPrimaries.Unknown
        };

        return result != VideoColorPrimaries.Unknown;
    }

    private static bool TryMapTransfer(AVColorTransferCharacteristic value, out VideoTransferCharacteristic result)
    {
        // GAMMA28 is the transfer paired with PAL and SMPTE170M the one paired with NTSC.
        // TryResolveNv12Descriptor requires exactly these pairings.
        result = value switch
        {
            AVColorTransferCharacteristic.AVCOL_TRC_SMPTE170M => VideoTransferCharacteristic.Bt601,
            AVColorTransferCharacteristic.AVCOL_TRC_GAMMA28 => VideoTransferCharacteristic.Bt601Pal,
            AVColorTransferCharacteristic.AVCOL_TRC_BT709 => VideoTransferCharacteristic.Bt709,
            AVColorTransferCharacteristic.AVCOL_TRC_SMPTE2084 => VideoTransferCharacteristic.Pq,
            AVColorTransferCharacteristic.AVCOL_TRC_ARIB_STD_B67 => VideoTransferCharacteristic.Hlg,
            _ => VideoTransferCharacteristic.Unknown
        };

        return result != VideoTransferCharacteristic.Unknown;
    }

    private static bool TryMapMatrix(AVColorSpace value, out VideoMatrixCoefficients result)
    {
        result = value switch
        {
            AVColorSpace.AVCOL_SPC_BT709 => VideoMatrixCoefficients.Bt709,
            AVColorSpace.AVCOL_SPC_SMPTE170M => VideoMatrixCoefficients.Bt601,
            AVColorSpace.AVCOL_SPC_BT470BG => VideoMatrixCoefficients.Bt601Pal,
            AVColorSpace.AVCOL_SPC_BT2020_NCL => VideoMatrixCoefficients.Bt2020NonConstant,
            _ => VideoMatrixCoefficients.Unknown
        };

        return result != VideoMatrixCoefficients.Unknown;
    }

    private static bool TryMapRange(AVColorRange value, out VideoColorRange result)
    {
        // MPEG range maps to limited and JPEG range to full; an unspecified range fails with
        // RangeUnsupported.
        result = value switch
        {
            AVColorRange.AVCOL_RANGE_MPEG => VideoColorRange.Limited,
            AVColorRange.AVCOL_RANGE_JPEG => VideoColorRange.Full,
            _ => VideoColorRange.Unknown
        };

        return result != VideoColorRange.Unknown;
    }

    private static bool TryMapChroma(AVChromaLocation value, out VideoChromaLocation result)
    {
        // Only left and center siting are mapped. Top-left and every other FFmpeg location fail
        // with ChromaLocationUnsupported before the format-specific checks run.
        result = value switch
        {
            AVChromaLocation.AVCHROMA_LOC_LEFT => VideoChromaLocation.Left,
            AVChromaLocation.AVCHROMA_LOC_CENTER => VideoChromaLocation.Center,
            _ => VideoChromaLocation.Unknown
        };

        return result != VideoChromaLocation.Unknown;
    }
}
