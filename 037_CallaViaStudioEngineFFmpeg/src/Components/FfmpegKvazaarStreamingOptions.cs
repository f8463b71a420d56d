/*
 * Checks streaming settings for libkvazaar and writes them into an allocated codec context. It
 * accepts VBR with a bitrate or CQP with a fixed qp, and requires zero B-frames, the default
 * preset and the wrapper's low-delay private option. The context is set to HEVC Main with closed
 * GOPs. Every check runs before the first write to the context.
 */
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

internal static unsafe class FfmpegKvazaarStreamingOptions
{
    internal static void Configure(
        global::FFmpeg.AutoGen.AVCodecContext* context,
        StreamingSettings settings,
        int bitrateKbps)
    {
        ArgumentNullException.ThrowIfNull(settings);
        StreamingRateOverrides.ValidateEncoder(settings, "libkvazaar", bitrateKbps);
        if (settings.RateControl == StreamingRateControl.CBR)
            throw new NotSupportedException(
                "Encoder 'libkvazaar' does not implement streaming rate control 'CBR'; its native target is average-rate VBR, not CBR/VBV.");
        if (settings.RateControl is not (StreamingRateControl.VBR or StreamingRateControl.CQP))
            throw new ArgumentOutOfRangeException(nameof(settings),
                "Kvazaar streaming requires VBR or CQP rate control.");
        if (settings.MaxBFrames != 0 || !string.IsNullOrWhiteSpace(settings.StreamingPreset))
            throw new NotSupportedException(
                "Kvazaar streaming requires zero B-frames and its default encoder preset.");
        // An empty profile, "high" or "main" is accepted, and all three are written as HEVC Main
        // below.
        if (!string.IsNullOrWhiteSpace(settings.EncoderProfile) &&
            settings.EncoderProfile is not ("high" or "main"))
            throw new NotSupportedException(
                "Kvazaar streaming supports Main; the common high default maps to HEVC Main.");
        // Defaults to 20 unless CqpQuantizer is set. A custom qp replaces it, and if qp appears
        // more than once the last one wins.
        int qp = settings.CqpQuantizer ?? 20;
        foreach (var (name, value) in StreamingEncoderOptions.Parse(settings.CustomEncoderParams))
        {
            if (name is not "qp")
                throw new NotSupportedException(
                    $"Custom encoder option '{name}' is not supported by Kvazaar streaming.");
            // NumberStyles.None rejects signs, spaces and separators, so only plain digits from 0
            // to 51 pass, and only under CQP.
            if (settings.RateControl != StreamingRateControl.CQP ||
                !int.TryParse(value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out qp) ||
                qp is < 0 or > 51)
                throw new ArgumentException(
                    "Custom Kvazaar qp requires CQP and a decimal integer from 0 to 51.");
            // A custom qp also needs libkvazaar as the preferred encoder.
            if (settings.PreferredEncoder != "libkvazaar")
                throw new NotSupportedException(
                    "Custom Kvazaar qp requires explicit libkvazaar selection; native QP cannot cross an encoder fallback boundary.");
        }

        bool constantQuantizer = settings.RateControl == StreamingRateControl.CQP;
        if (!constantQuantizer)
        {
            // The upper bound of 2147483 kbps is 2,147,483,000 bps, the largest thousand multiple
            // below int.MaxValue.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bitrateKbps);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(bitrateKbps, 2147483);
        }

        // The codec name must be exactly libkvazaar, compared by ordinal.
        if (context is null || context->codec is null || context->priv_data is null ||
            !string.Equals(
                Marshal.PtrToStringUTF8((nint)context->codec->name), "libkvazaar", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "Kvazaar streaming options require an allocated libkvazaar context.");
        // av_opt_find returns null when the private option does not exist.
        if (global::FFmpeg.AutoGen.ffmpeg.av_opt_find(
                context->priv_data, "callavia-low-delay", null, 0, 0) is null)
            throw new NotSupportedException(
                $"Encoder 'libkvazaar' rate control '{settings.RateControl}' requires the low-delay/forced-IDR native extension; the loaded stock wrapper cannot honor this contract.");
        // The caller must set a positive gop_size before calling this.
        if (context->gop_size <= 0)
            throw new ArgumentException("Kvazaar streaming requires a positive keyframe interval.");
        // qp is written in VBR as well, from CqpQuantizer or the default 20.
        SetOption(context, "kvazaar-params", "qp=" + qp.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        SetOption(context, "callavia-low-delay", "1");
        // CQP has no bitrate target, so bit_rate is 0. The fields below clear any VBV, quality and
        // B-frame values already on the context.
        context->bit_rate = constantQuantizer ? 0 : bitrateKbps * 1000L;
        context->rc_min_rate = 0;
        context->rc_max_rate = 0;
        context->rc_buffer_size = 0;
        context->rc_initial_buffer_occupancy = 0;
        context->global_quality = 0;
        context->max_b_frames = 0;
        context->profile = global::FFmpeg.AutoGen.ffmpeg.FF_PROFILE_HEVC_MAIN;
        context->flags |= unchecked((int)global::FFmpeg.AutoGen.ffmpeg.AV_CODEC_FLAG_CLOSED_GOP);
    }

    private static void SetOption(global::FFmpeg.AutoGen.AVCodecContext* context, string name, string value)
    {
        int result = global::FFmpeg.AutoGen.ffmpeg.av_opt_set(context->priv_data, name, value, 0);
        if (result < 0)
            throw new InvalidOperationException(
                $"Kvazaar streaming option '{name}' failed with FFmpeg error {result}.");
    }
}
