/*
 * Turns recording or streaming requests for h264_vaapi, hevc_vaapi and av1_vaapi into one rate
 * mode, target and maximum bitrate, quantizer and profile, then writes them into the codec
 * context. Both entry points resolve the codec from the encoder name, validate their inputs and
 * converge on Apply. Apply checks that the context belongs to that encoder before setting the
 * rc_mode option and the typed fields. Recording chooses CBR when a bitrate is given and CQP
 * otherwise; streaming follows the requested mode and accepts custom qp and maxrate overrides.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>
/// Selects a mutually consistent VAAPI rate-control envelope.
/// </summary>
internal static class FfmpegVaapiEncoderOptions
{
    internal static unsafe void ConfigureRecording(AVCodecContext* context, string encoderName, int quality, int bitrateKbps, OutputColorPlan? colorPlan = null)
    {
        AVCodecID codec = ResolveCodec(encoderName);
        // HDR recording is limited to HEVC and forces profile value 2. Otherwise the profile comes
        // from the high default.
        bool hdr = colorPlan?.IsHdr ?? false;
        if (hdr && codec != AVCodecID.AV_CODEC_ID_HEVC) {
            throw new NotSupportedException("VAAPI HDR10 recording requires HEVC Main10.");
        }
        int qp = 0;
        if (bitrateKbps <= 0) {
            ArgumentOutOfRangeException.ThrowIfNegative(quality);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(quality, 51);
            if (quality == 0) {
                throw new NotSupportedException("VAAPI recording quality zero cannot be represented by the pinned FFmpeg wrapper; select 1 to 51 or an explicit bitrate.");
            }
            // Quality is on a 1 to 51 scale, and AV1 multiplies it by 5. So 51 becomes 255, the
            // AV1 qmax set in Apply, and 20 becomes 100.
            qp = codec == AVCodecID.AV_CODEC_ID_AV1 ? quality * 5 : quality;
        }
        // With a positive bitrate, quality is not checked and the target also serves as the
        // maximum. Example: 8000 kbps gives 8,000,000 for both.
        long bitrate = bitrateKbps > 0 ? ResolveBitrate(bitrateKbps) : 0;
        Apply(context, encoderName, codec,
            bitrate > 0 ? StreamingRateControl.Cbr : StreamingRateControl.Cqp,
            bitrate, bitrate, qp, hdr ? 2 : ResolveProfile(codec, "high"));
    }

    internal static unsafe void ConfigureStreaming(AVCodecContext* context, string encoderName, StreamingSettings settings, int bitrateKbps)
    {
        ArgumentNullException.ThrowIfNull(settings);
        StreamingRateOverrides.ValidateEncoder(settings, encoderName, bitrateKbps);
        AVCodecID codec = ResolveCodec(encoderName);
        if (!Enum.IsDefined(settings.RateControl)) {
            throw new ArgumentOutOfRangeException(nameof(settings), "Unknown VAAPI streaming rate mode.");
        }
        if (settings.MaxBFrames != 0 || !string.IsNullOrWhiteSpace(settings.StreamingPreset)) {
            throw new NotSupportedException("VAAPI streaming requires zero B-frames and the default encoder preset.");
        }
        int profile = ResolveProfile(codec, settings.EncoderProfile);
        bool cqp = settings.RateControl == StreamingRateControl.Cqp;
        // CQP has no target, and CBR caps the maximum at the target. VBR starts with no maximum
        // until a configured peak or a custom maxrate supplies one.
        long bitrate = cqp ? 0 : ResolveBitrate(bitrateKbps);
        long maximum = settings.RateControl == StreamingRateControl.Cbr ? bitrate : 0;
        int qp = cqp ? (codec == AVCodecID.AV_CODEC_ID_AV1 ? 100 : 20) : 0;
        // A CqpQuantizer from the settings replaces the default 20 (or 100 for AV1) in every mode,
        // and a custom qp below can replace it again.
        qp = settings.CqpQuantizer ?? qp;
        if (settings.MaximumBitrateKbps is { } configuredPeak) {
            maximum = (long)configuredPeak * 1_000;
        }
        foreach (var (key, value) in StreamingEncoderOptions.Parse(settings.CustomEncoderParams)) {
            int maximumQp = codec == AVCodecID.AV_CODEC_ID_AV1 ? 255 : 51;
            switch (key) {
                case "qp":
                    // The parsed value is written straight into qp. NumberStyles.None accepts only
                    // unsigned digits, and the upper bound matches the qmax that Apply sets.
                    if (!cqp || !int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out qp) ||
                        qp is < 1 || qp > maximumQp) {
                        throw new ArgumentException($"VAAPI custom qp requires CQP and a decimal integer from 1 to {maximumQp}.");
                    }
                    if (settings.PreferredEncoder != encoderName) {
                        throw new NotSupportedException("Custom VAAPI qp requires explicit selection of its encoder; native QP cannot be reinterpreted across fallback.");
                    }
                    break;
                case "maxrate": {
                    // maxrate is read in bits per second, not kbps, and replaces any peak from the
                    // settings. It must be at least the target: a 6,000,000 target rejects
                    // 5,000,000.
                    if (settings.RateControl != StreamingRateControl.Vbr ||
                        !long.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out maximum) ||
                        maximum < bitrate || maximum > int.MaxValue) {
                        throw new ArgumentException("VAAPI custom maxrate requires VBR and an integer bitrate in bits per second between the target and Int32.MaxValue.");
                    }
                    break;
                }
                default:
                    throw new NotSupportedException($"Custom encoder option '{key}' is not supported by VAAPI streaming.");
            }
        }
        Apply(context, encoderName, codec, settings.RateControl, bitrate, maximum, qp, profile);
    }

    private static long ResolveBitrate(int bitrateKbps)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bitrateKbps);
        // Checked arithmetic throws OverflowException for a target above Int32.MaxValue bits per
        // second, about 2,147,483 kbps, instead of producing a wrapped value.
        return checked(bitrateKbps * 1_000);
    }

    private static AVCodecID ResolveCodec(string encoderName) => encoderName switch {
        "h264_vaapi" => AVCodecID.AV_CODEC_ID_H264,
        "hevc_vaapi" => AVCodecID.AV_CODEC_ID_HEVC,
        "av1_vaapi" => AVCodecID.AV_CODEC_ID_AV1,
        _ => throw new NotSupportedException($"Encoder '{encoderName}' is not a supported VAAPI encoder.")
    };

    /// <summary>
    /// A blank profile means high. H.264 maps its three names to FFmpeg profile constants, while
    /// HEVC and AV1 accept only high or main and both map to Main.
    /// </summary>
    private static int ResolveProfile(AVCodecID codec, string? profile)
    {
        profile = string.IsNullOrWhiteSpace(profile) ? "high" : profile;
        if (codec == AVCodecID.AV_CODEC_ID_H264) {
            return profile switch {
                "high" => 100, // FF_PROFILE_H264_HIGH
                "main" => 77, // FF_PROFILE_H264_MAIN
                "baseline" => 578, // FF_PROFILE_H264_CONSTRAINED_BASELINE
                _ => throw new NotSupportedException("VAAPI H.264 streaming supports baseline, main or high profile.")
            };
        }
        if (profile is not ("high" or "main")) {
            throw new NotSupportedException("VAAPI HEVC/AV1 NV12 output supports only Main; the common high default maps to Main.");
        }
        // FF_PROFILE_HEVC_MAIN / FF_PROFILE_AV1_MAIN.
        return codec == AVCodecID.AV_CODEC_ID_AV1 ? 0 : 1;
    }

    private static unsafe void Apply(AVCodecContext* context, string encoderName, AVCodecID codec, StreamingRateControl mode, long bitrate, long maximum, int qp, int profile)
    {
        // Requires both the codec id and the codec name of the context to match the resolved
        // encoder before any option is written into its private data.
        if ((IntPtr)context == IntPtr.Zero || (IntPtr)context->codec == IntPtr.Zero || (IntPtr)context->priv_data == IntPtr.Zero ||
            context->codec_id != codec || !string.Equals(Marshal.PtrToStringUTF8((IntPtr)context->codec->name), encoderName, StringComparison.Ordinal)) {
            throw new InvalidOperationException("VAAPI options require an allocated context of the selected VAAPI encoder.");
        }

        string rateMode = mode switch {
            StreamingRateControl.Cbr => "CBR",
            StreamingRateControl.Vbr => "VBR",
            StreamingRateControl.Cqp => "CQP",
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
        // AV1 exposes no qp private option.
        SetOption(context, "rc_mode", rateMode);
        if (codec != AVCodecID.AV_CODEC_ID_AV1) {
            // For H.264 and HEVC the private qp is zeroed, and the quantizer travels in
            // global_quality instead.
            SetOption(context, "qp", "0");
        }

        context->bit_rate = bitrate;
        context->rc_min_rate = 0;
        context->rc_max_rate = maximum;
        context->rc_buffer_size = 0;
        // The initial buffer occupancy uses the maximum when one is set and the target otherwise.
        // In CQP both are 0, so occupancy is 0; the checked cast throws if the value exceeds
        // Int32.MaxValue.
        context->rc_initial_buffer_occupancy = checked((int)(maximum > 0 ? maximum : bitrate));
        context->global_quality = qp;
        context->flags &= ~(1 << 1); // AV_CODEC_FLAG_QSCALE
        context->qmin = 1;
        context->qmax = codec == AVCodecID.AV_CODEC_ID_AV1 ? 255 : 51;
        context->profile = profile;
        context->max_b_frames = 0;
    }

    private static unsafe void SetOption(AVCodecContext* context, string key, string value)
    {
        int result = ffmpeg.av_opt_set(context->priv_data, key, value, 0);
        if (result < 0) {
            throw new InvalidOperationException($"VAAPI option '{key}' failed with FFmpeg error {result}.");
        }
    }
}
