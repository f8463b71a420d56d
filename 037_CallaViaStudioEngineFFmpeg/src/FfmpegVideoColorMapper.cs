/*
 * Converts the domain video color description into the five FFmpeg color fields and back again.
 * Map and MapFromNative use mirror tables: each supported domain value pairs with exactly one
 * FFmpeg constant, so a value that maps out maps back to the same member. Any value outside the
 * tables throws FfmpegVideoContractException. Outbound failures are tagged Mapping and inbound
 * ones NativeMapping, and the field name and value are appended to the message. Neither method
 * keeps state, and every switch runs before a result is built, so a failure never yields partial
 * output.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.FFmpeg;

internal static class FfmpegVideoColorMapper
{
    /// <summary>
    /// Rejects an unspecified descriptor before reading any member, then translates each of the
    /// five members on its own. One supported member never makes up for an unsupported one.
    /// </summary>
    public static FfmpegVideoColorFields Map(VideoColorDescriptor descriptor)
    {
        if (!descriptor.IsSpecified)
        {
            throw CreateMappingException(
                nameof(descriptor),
                descriptor,
                "Video color descriptor is unspecified.");
        }

        // Only the four listed primaries are accepted; any other VideoColorPrimaries value falls
        // to the discard arm and throws.
        AVColorPrimaries primaries = descriptor.Primaries switch
        {
            VideoColorPrimaries.Bt709 => AVColorPrimaries.AVCOL_PRI_BT709,
            VideoColorPrimaries.Bt2020 => AVColorPrimaries.AVCOL_PRI_BT2020,
            VideoColorPrimaries.Bt601Smpte170M => AVColorPrimaries.AVCOL_PRI_SMPTE170M,
            VideoColorPrimaries.Bt601Bt470Bg => AVColorPrimaries.AVCOL_PRI_BT470BG,
            _ => throw CreateMappingException(
                nameof(descriptor.Primaries),
                descriptor.Primaries,
                "Unsupported video color primaries.")
        };

        AVColorTransferCharacteristic transfer = descriptor.Transfer switch
        {
            VideoTransferCharacteristic.Bt709 => AVColorTransferCharacteristic.AVCOL_TRC_BT709,
            VideoTransferCharacteristic.Smpte2084Pq => AVColorTransferCharacteristic.AVCOL_TRC_SMPTEST2084,
            VideoTransferCharacteristic.AribStdB67Hlg => AVColorTransferCharacteristic.AVCOL_TRC_ARIB_STD_B67,
            VideoTransferCharacteristic.Srgb => AVColorTransferCharacteristic.AVCOL_TRC_IEC61966_2_1,
            VideoTransferCharacteristic.Linear => AVColorTransferCharacteristic.AVCOL_TRC_LINEAR,
            VideoTransferCharacteristic.Bt601Smpte170M => AVColorTransferCharacteristic.AVCOL_TRC_SMPTE170M,
            VideoTransferCharacteristic.Gamma28 => AVColorTransferCharacteristic.AVCOL_TRC_GAMMA28,
            _ => throw CreateMappingException(
                nameof(descriptor.Transfer),
                descriptor.Transfer,
                "Unsupported video transfer characteristic.")
        };

        // Identity pairs with AVCOL_SPC_RGB, FFmpeg's constant for RGB samples with no matrix
        // applied; of the BT.2020 variants, only NCL has a mapping.
        AVColorSpace matrix = descriptor.Matrix switch
        {
            VideoMatrixCoefficients.Identity => AVColorSpace.AVCOL_SPC_RGB,
            VideoMatrixCoefficients.Bt709Ncl => AVColorSpace.AVCOL_SPC_BT709,
            VideoMatrixCoefficients.Bt2020Ncl => AVColorSpace.AVCOL_SPC_BT2020_NCL,
            VideoMatrixCoefficients.Bt601Smpte170M => AVColorSpace.AVCOL_SPC_SMPTE170M,
            VideoMatrixCoefficients.Bt601Bt470Bg => AVColorSpace.AVCOL_SPC_BT470BG,
            _ => throw CreateMappingException(
                nameof(descriptor.Matrix),
                descriptor.Matrix,
                "Unsupported video matrix coefficients.")
        };

        // Limited maps to FFmpeg's MPEG range and Full to its JPEG range, FFmpeg's names for
        // studio-swing and full-swing levels.
        AVColorRange range = descriptor.Range switch
        {
            VideoColorRange.Limited => AVColorRange.AVCOL_RANGE_MPEG,
            VideoColorRange.Full => AVColorRange.AVCOL_RANGE_JPEG,
            _ => throw CreateMappingException(
                nameof(descriptor.Range),
                descriptor.Range,
                "Unsupported video color range.")
        };

        // Chroma location is the only member where Unspecified is accepted; it passes through as
        // AVCHROMA_LOC_UNSPECIFIED instead of throwing.
        AVChromaLocation chromaLocation = descriptor.ChromaLocation switch
        {
            VideoChromaLocation.Unspecified => AVChromaLocation.AVCHROMA_LOC_UNSPECIFIED,
            VideoChromaLocation.Left => AVChromaLocation.AVCHROMA_LOC_LEFT,
            VideoChromaLocation.Center => AVChromaLocation.AVCHROMA_LOC_CENTER,
            _ => throw CreateMappingException(
                nameof(descriptor.ChromaLocation),
                descriptor.ChromaLocation,
                "Unsupported video chroma location.")
        };

        return new FfmpegVideoColorFields(
            primaries,
            transfer,
            matrix,
            range,
            chromaLocation);
    }

    /// <summary>
    /// Checks each FFmpeg field against Map's tables in reverse, then lets
    /// VideoColorDescriptor.Create judge the combination. FFmpeg's unspecified primaries, transfer,
    /// matrix and range have no arm here, so streams that leave them unset are rejected rather than
    /// guessed.
    /// </summary>
    public static VideoColorDescriptor MapFromNative(FfmpegVideoColorFields fields)
    {
        VideoColorPrimaries primaries = fields.Primaries switch
        {
            AVColorPrimaries.AVCOL_PRI_BT709 => VideoColorPrimaries.Bt709,
            AVColorPrimaries.AVCOL_PRI_BT2020 => VideoColorPrimaries.Bt2020,
            AVColorPrimaries.AVCOL_PRI_SMPTE170M => VideoColorPrimaries.Bt601Smpte170M,
            AVColorPrimaries.AVCOL_PRI_BT470BG => VideoColorPrimaries.Bt601Bt470Bg,
            _ => throw CreateNativeMappingException(
                nameof(fields.Primaries),
                fields.Primaries,
                "Unsupported FFmpeg color primaries.")
        };

        VideoTransferCharacteristic transfer = fields.Transfer switch
        {
            AVColorTransferCharacteristic.AVCOL_TRC_BT709 => VideoTransferCharacteristic.Bt709,
            AVColorTransferCharacteristic.AVCOL_TRC_SMPTEST2084 => VideoTransferCharacteristic.Smpte2084Pq,
            AVColorTransferCharacteristic.AVCOL_TRC_ARIB_STD_B67 => VideoTransferCharacteristic.AribStdB67Hlg,
            AVColorTransferCharacteristic.AVCOL_TRC_IEC61966_2_1 => VideoTransferCharacteristic.Srgb,
            AVColorTransferCharacteristic.AVCOL_TRC_LINEAR => VideoTransferCharacteristic.Linear,
            AVColorTransferCharacteristic.AVCOL_TRC_SMPTE170M => VideoTransferCharacteristic.Bt601Smpte170M,
            AVColorTransferCharacteristic.AVCOL_TRC_GAMMA28 => VideoTransferCharacteristic.Gamma28,
            _ => throw CreateNativeMappingException(
                nameof(fields.Transfer),
                fields.Transfer,
                "Unsupported FFmpeg transfer characteristic.")
        };

        VideoMatrixCoefficients matrix = fields.Matrix switch
        {
            AVColorSpace.AVCOL_SPC_RGB => VideoMatrixCoefficients.Identity,
            AVColorSpace.AVCOL_SPC_BT709 => VideoMatrixCoefficients.Bt709Ncl,
            AVColorSpace.AVCOL_SPC_BT2020_NCL => VideoMatrixCoefficients.Bt2020Ncl,
            AVColorSpace.AVCOL_SPC_SMPTE170M => VideoMatrixCoefficients.Bt601Smpte170M,
            AVColorSpace.AVCOL_SPC_BT470BG => VideoMatrixCoefficients.Bt601Bt470Bg,
            _ => throw CreateNativeMappingException(
                nameof(fields.Matrix),
                fields.Matrix,
                "Unsupported FFmpeg matrix coefficients.")
        };

        VideoColorRange range = fields.Range switch
        {
            AVColorRange.AVCOL_RANGE_MPEG => VideoColorRange.Limited,
            AVColorRange.AVCOL_RANGE_JPEG => VideoColorRange.Full,
            _ => throw CreateNativeMappingException(
                nameof(fields.Range),
                fields.Range,
                "Unsupported FFmpeg color range.")
        };

        VideoChromaLocation chromaLocation = fields.ChromaLocation switch
        {
            AVChromaLocation.AVCHROMA_LOC_UNSPECIFIED => VideoChromaLocation.Unspecified,
            AVChromaLocation.AVCHROMA_LOC_LEFT => VideoChromaLocation.Left,
            AVChromaLocation.AVCHROMA_LOC_CENTER => VideoChromaLocation.Center,
            _ => throw CreateNativeMappingException(
                nameof(fields.ChromaLocation),
                fields.ChromaLocation,
                "Unsupported FFmpeg chroma location.")
        };

        // Create can reject a set of members that are each valid. Its ArgumentException becomes
        // the inner exception, so callers catch one exception type tagged NativeMapping and still
        // keep the original cause.
        try
        {
            return VideoColorDescriptor.Create(
                primaries,
                transfer,
                matrix,
                range,
                chromaLocation);
        }
        catch (ArgumentException exception)
        {
            throw CreateNativeMappingException(
                nameof(fields),
                fields,
                "FFmpeg video color fields form an inconsistent domain descriptor.",
                exception);
        }
    }

    /// <summary>
    /// Builds the outbound error. The message ends with the field and value, for example
    /// "Unsupported video color range. Field 'Range', value '7'.", and a null value prints as the
    /// word null.
    /// </summary>
    private static FfmpegVideoContractException CreateMappingException(
        string field,
        object? value,
        string message)
    {
        return new FfmpegVideoContractException(
            FfmpegVideoContractOperation.Mapping,
            $"{message} Field '{field}', value '{value ?? "null"}'.");
    }

    /// <summary>
    /// Same message layout as CreateMappingException, but tagged NativeMapping and able to chain
    /// the cause thrown by Create.
    /// </summary>
    private static FfmpegVideoContractException CreateNativeMappingException(
        string field,
        object? value,
        string message,
        Exception? innerException = null)
    {
        return new FfmpegVideoContractException(
            FfmpegVideoContractOperation.NativeMapping,
            $"{message} Field '{field}', value '{value ?? "null"}'.",
            innerException: innerException);
    }
}
