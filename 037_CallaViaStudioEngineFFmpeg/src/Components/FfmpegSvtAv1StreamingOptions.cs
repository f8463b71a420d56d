/*
 * Validates streaming settings for libsvtav1, then sets its private options and AVCodecContext
 * fields so that only CBR or CQP remain possible, with low-delay prediction, no B-frames and the
 * Main profile. The settings checks run first, then the context checks, then the option writes; an
 * exception at any step leaves the later fields unchanged. A custom qp is the only encoder
 * parameter accepted, and it is honoured only in CQP mode with libsvtav1 explicitly preferred.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>Selects mutually consistent SVT-AV1 rate options for streaming.</summary>
internal static class FfmpegSvtAv1StreamingOptions
{
    internal static unsafe void Configure(AVCodecContext* context, StreamingSettings settings, int bitrateKbps)
    {
        ArgumentNullException.ThrowIfNull(settings);
        StreamingRateOverrides.ValidateEncoder(settings, "libsvtav1", bitrateKbps);
        if (settings.RateControl == StreamingRateControl.Vbr) {
            throw new NotSupportedException("Encoder 'libsvtav1' does not support streaming rate control 'VBR' with non-reordered frames.");
        }
        if (settings.RateControl is not (StreamingRateControl.Cbr or StreamingRateControl.Cqp)) {
            throw new ArgumentOutOfRangeException(nameof(settings), "SVT-AV1 streaming requires CBR or CQP rate control.");
        }
        if (settings.MaxBFrames != 0 || !string.IsNullOrWhiteSpace(settings.StreamingPreset)) {
            throw new NotSupportedException("SVT-AV1 streaming requires zero B-frames and the default encoder preset.");
        }
        string? profile = settings.EncoderProfile;
        if (!string.IsNullOrWhiteSpace(profile) && profile is not ("high" or "main")) {
            throw new NotSupportedException("SVT-AV1 streaming supports only Main; the common high default maps to Main for AV1.");
        }
        // CQP uses the default quantizer 20 when neither CqpQuantizer nor a custom qp is given. A
        // custom qp overwrites it through the TryParse out argument.
        int quantizer = settings.CqpQuantizer ?? 20;
        foreach (var (key, value) in StreamingEncoderOptions.Parse(settings.CustomEncoderParams)) {
            if (key != "qp") {
                throw new NotSupportedException($"Custom encoder option '{key}' is not supported by SVT-AV1 streaming.");
            }
            // NumberStyles.None accepts only plain digits, so '+30', ' 30' or '-1' are rejected. A
            // value such as 64 parses but falls outside 1 to 63.
            if (settings.RateControl != StreamingRateControl.Cqp ||
                !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out quantizer) ||
                quantizer is < 1 or > 63) {
                throw new ArgumentException("Custom SVT-AV1 qp requires CQP and a decimal integer from 1 to 63.");
            }
            if (settings.PreferredEncoder != "libsvtav1") {
                throw new NotSupportedException("Custom SVT-AV1 qp requires explicit libsvtav1 selection; native QP scales cannot be preserved across encoder fallback.");
            }
        }
        bool cqp = settings.RateControl == StreamingRateControl.Cqp;
        // CBR needs a target from 1 to 100,000 kbps; in CQP the bitrate argument is not checked
        // and is not used.
        if (!cqp) {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bitrateKbps);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(bitrateKbps, 100_000);
        }
        if ((IntPtr)context == IntPtr.Zero || (IntPtr)context->codec == IntPtr.Zero || (IntPtr)context->priv_data == IntPtr.Zero ||
            !string.Equals(Marshal.PtrToStringUTF8((IntPtr)context->codec->name), "libsvtav1", StringComparison.Ordinal)) {
            throw new InvalidOperationException("SVT-AV1 streaming options require an allocated libsvtav1 context.");
        }

        // crf is written as 0 in both modes, and qp carries the quantizer only in CQP. The rc
        // value in svtav1-params, 0 or 2, then selects the mode.
        SetOption(context, "crf", "0");
        SetOption(context, "qp", cqp ? quantizer.ToString(CultureInfo.InvariantCulture) : "0");
        // pred-struct=1 selects lowdelay; it is not pure CRF because the
        // explicit qp option and typed FFmpeg fields pin the selected rate mode.
        SetOption(context, "svtav1-params", cqp ? "rc=0:pred-struct=1" : "rc=2:pred-struct=1");
        // Example: CBR at 4500 kbps gives bit_rate 4,500,000, while CQP leaves it at 0. The
        // remaining rate-buffer fields are cleared in both modes.
        context->bit_rate = cqp ? 0 : bitrateKbps * 1_000L;
        context->rc_min_rate = 0;
        context->rc_max_rate = 0;
        context->rc_buffer_size = 0;
        context->rc_initial_buffer_occupancy = 0;
        context->global_quality = 0;
        context->qmin = 1;
        context->qmax = 63;
        context->profile = 0; // FF_PROFILE_AV1_MAIN: 8-bit 4:2:0.
        context->max_b_frames = 0;
        context->flags |= int.MinValue; // AV_CODEC_FLAG_CLOSED_GOP (1U << 31).
        // AV_EF_EXPLODE.
        context->err_recognition |= 1 << 3;
    }

    /// <summary>
    /// Writes one libsvtav1 private option as a string and turns a negative FFmpeg return into an
    /// exception that names the option.
    /// </summary>
    private static unsafe void SetOption(AVCodecContext* context, string name, string value)
    {
        int result = ffmpeg.av_opt_set(context->priv_data, name, value, 0);
        if (result < 0) {
            throw new InvalidOperationException($"SVT-AV1 streaming option '{name}' failed with FFmpeg error {result}.");
        }
    }
}
