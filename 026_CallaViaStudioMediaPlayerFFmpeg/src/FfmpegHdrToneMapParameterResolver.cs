/*
 * Reads HDR10 peak-luminance side data from a decoded FFmpeg frame and turns it into tone-mapping
 * parameters. The pointer overload of TryResolveInputPeakNits pulls out the content light and
 * mastering display values. The scalar overload applies the acceptance rules, so those rules can
 * run without a frame. ResolveRetainedSourceParameters adds strict checks: it rejects truncated
 * side data that the pointer overload would treat as absent, and it turns invalid peaks into
 * exceptions.
 */
using FFmpeg.AutoGen;

using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Resolves HDR10 tone-mapping parameters from a decoded frame's peak-luminance metadata.
/// </summary>
/// <remarks>
/// The content light level (MaxCLL) is preferred; the mastering display's maximum luminance is the fallback.
/// Peaks outside (0, 10000] nits are rejected. The output peak is a fixed 300-nit SDR target.
/// </remarks>
internal static class FfmpegHdrToneMapParameterResolver
{
    internal const float SdrOutputPeakNits = 300f;
    /// <summary>
    /// Upper bound for an accepted source peak; 10000 nits is also the highest luminance PQ can
    /// encode.
    /// </summary>
    internal const float PqPreviewFallbackPeakNits = 10000f;

    /// <summary>
    /// Validates a retained HDR10 frame's side data and returns its tone-map parameters, or default when the frame
    /// carries no peak metadata.
    /// </summary>
    internal static unsafe HdrToneMapParameters ResolveRetainedSourceParameters(AVFrame* source)
    {
        // A null frame is an error here, while the Try path reports the same case as invalid
        // metadata.
        if (source is null)
        {
            throw new SoftwareVideoConversionException(
                SoftwareVideoRejectionReason.HdrMetadataInvalid,
                "Retained HDR10 source metadata requires a live frame.");
        }

        // Both blocks are size-checked before any read. A short block therefore throws here
        // instead of being skipped by TryResolveInputPeakNits.
        ValidateSideData(
            source,
            AVFrameSideDataType.AV_FRAME_DATA_CONTENT_LIGHT_LEVEL,
            sizeof(AVContentLightMetadata));
        ValidateSideData(
            source,
            AVFrameSideDataType.AV_FRAME_DATA_MASTERING_DISPLAY_METADATA,
            sizeof(AVMasteringDisplayMetadata));
        if (TryResolveInputPeakNits(source, out float inputPeakNits, out FfmpegHdrToneMapFallbackReason reason))
        {
            return HdrToneMapParameters.Create(inputPeakNits, SdrOutputPeakNits);
        }
        // A frame with neither block yields default parameters instead of failing. So does a frame
        // with no content light data whose mastering block has has_luminance cleared.
        if (reason == FfmpegHdrToneMapFallbackReason.SourcePeakMetadataMissing)
        {
            return default;
        }
        throw new SoftwareVideoConversionException(
            SoftwareVideoRejectionReason.HdrMetadataInvalid,
            "Retained HDR10 source peak metadata is invalid.");
    }

    private static unsafe void ValidateSideData(AVFrame* source, AVFrameSideDataType type, int minimumSize)
    {
        AVFrameSideData* sideData = ffmpeg.av_frame_get_side_data(source, type);
        if (sideData is not null && (sideData->data is null || sideData->size < (ulong)minimumSize))
        {
            // Side data that is present but truncated or without payload is rejected rather than treated as absent.
            throw new SoftwareVideoConversionException(
                SoftwareVideoRejectionReason.HdrMetadataInvalid,
                "HDR10 source metadata is truncated or lacks its payload.");
        }
    }

    /// <summary>
    /// Extracts MaxCLL and the mastering display's max_luminance rational when each block is
    /// present and large enough. A short or payload-less block is treated as absent, and the scalar
    /// overload alone decides validity.
    /// </summary>
    internal static unsafe bool TryResolveInputPeakNits(
        AVFrame* frame,
        out float inputPeakNits,
        out FfmpegHdrToneMapFallbackReason reason)
    {
        (inputPeakNits, reason) = (0, FfmpegHdrToneMapFallbackReason.None);
        // A null frame reports Invalid, not Missing, so callers don't take it as a frame without
        // metadata.
        if (frame is null)
        {
            reason = FfmpegHdrToneMapFallbackReason.SourcePeakMetadataInvalid;
            return false;
        }

        bool hasContentLightMetadata = false;
        uint maxContentLightLevelNits = 0;
        AVFrameSideData* contentLightSideData = ffmpeg.av_frame_get_side_data(
            frame,
            AVFrameSideDataType.AV_FRAME_DATA_CONTENT_LIGHT_LEVEL);
        if (contentLightSideData is not null &&
            contentLightSideData->data is not null &&
            contentLightSideData->size >= (ulong)sizeof(AVContentLightMetadata))
        {
            AVContentLightMetadata* metadata = (AVContentLightMetadata*)contentLightSideData->data;
            hasContentLightMetadata = true;
            maxContentLightLevelNits = metadata->MaxCLL;
        }

        bool hasMasteringLuminance = false;
        int masteringPeakNumerator = 0;
        int masteringPeakDenominator = 0;
        AVFrameSideData* masteringSideData = ffmpeg.av_frame_get_side_data(
            frame,
            AVFrameSideDataType.AV_FRAME_DATA_MASTERING_DISPLAY_METADATA);
        if (masteringSideData is not null &&
            masteringSideData->data is not null &&
            masteringSideData->size >= (ulong)sizeof(AVMasteringDisplayMetadata))
        {
            AVMasteringDisplayMetadata* metadata = (AVMasteringDisplayMetadata*)masteringSideData->data;
            // has_luminance gates the use of max_luminance; min_luminance and the chromaticity
            // fields are never read.
            hasMasteringLuminance = metadata->has_luminance != 0;
            masteringPeakNumerator = metadata->max_luminance.num;
            masteringPeakDenominator = metadata->max_luminance.den;
        }

        return TryResolveInputPeakNits(
            hasContentLightMetadata,
            maxContentLightLevelNits,
            hasMasteringLuminance,
            masteringPeakNumerator,
            masteringPeakDenominator,
            out inputPeakNits,
            out reason);
    }

    /// <summary>
    /// Tries MaxCLL first, then the mastering peak, and each must lie in (0, 10000] nits. Example:
    /// MaxCLL 0 is rejected, then max_luminance 10000000/10000 gives 1000.0 nits, which is
    /// accepted.
    /// </summary>
    internal static bool TryResolveInputPeakNits(
        bool hasContentLightMetadata,
        uint maxContentLightLevelNits,
        bool hasMasteringLuminance,
        int masteringPeakNumerator,
        int masteringPeakDenominator,
        out float inputPeakNits,
        out FfmpegHdrToneMapFallbackReason reason)
    {
        inputPeakNits = 0;
        reason = FfmpegHdrToneMapFallbackReason.None;

        if (hasContentLightMetadata && TryAcceptPeak(maxContentLightLevelNits, out inputPeakNits))
        {
            return true;
        }
        // A zero or negative denominator skips the mastering peak entirely. The result is then
        // Invalid, because has_luminance was set.
        if (hasMasteringLuminance && masteringPeakDenominator > 0)
        {
            // The division is done in double before the range check. For example, 4000/1 gives
            // 4000 nits, while -1000/1 fails the greater-than-zero test.
            double masteringPeakNits = (double)masteringPeakNumerator / masteringPeakDenominator;
            if (double.IsFinite(masteringPeakNits) &&
                masteringPeakNits > 0 &&
                masteringPeakNits <= PqPreviewFallbackPeakNits)
            {
                inputPeakNits = (float)masteringPeakNits;
                return true;
            }
        }

        // Invalid when a source was present but none passed, for example MaxCLL 12000 with no
        // mastering luminance. Missing only when neither source was present.
        reason = hasContentLightMetadata || hasMasteringLuminance
            ? FfmpegHdrToneMapFallbackReason.SourcePeakMetadataInvalid
            : FfmpegHdrToneMapFallbackReason.SourcePeakMetadataMissing;
        return false;
    }

    /// <summary>
    /// Accepts an integer MaxCLL in (0, 10000]. On rejection the output is reset to 0, and the
    /// caller moves on to the mastering peak.
    /// </summary>
    private static bool TryAcceptPeak(uint peakNits, out float acceptedPeakNits)
    {
        if (peakNits > 0 && peakNits <= PqPreviewFallbackPeakNits)
        {
            acceptedPeakNits = peakNits;
            return true;
        }
        acceptedPeakNits = 0;
        return false;
    }
}
