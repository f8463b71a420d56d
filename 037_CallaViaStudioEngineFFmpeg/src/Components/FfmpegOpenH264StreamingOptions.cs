/*
 * Checks streaming settings for libopenh264 and writes them into an allocated context. VBR gets a
 * bitrate and the full QP range of 12 to 51; CQP pins both QP bounds to one value. It also
 * requires zero B-frames and no preset, and maps the profile.
 */
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

internal static unsafe class FfmpegOpenH264StreamingOptions
{
    internal static void Configure(
        global::FFmpeg.AutoGen.AVCodecContext* context,
        StreamingSettings settings,
        int bitrateKbps)
    {
        ArgumentNullException.ThrowIfNull(settings);
        StreamingRateOverrides.ValidateEncoder(settings, "libopenh264", bitrateKbps);
        if (settings.RateControl is not (StreamingRateControl.VBR or StreamingRateControl.CQP))
            throw new ArgumentOutOfRangeException(nameof(settings),
                "OpenH264 startup options require VBR or CQP rate control.");
        if (settings.MaxBFrames != 0 || !string.IsNullOrWhiteSpace(settings.StreamingPreset))
            throw new NotSupportedException("OpenH264 streaming requires zero B-frames and does not support streaming presets.");
        // An empty profile becomes "high", and "baseline" is written as "constrained_baseline".
        string profile = string.IsNullOrWhiteSpace(settings.EncoderProfile) ? "high" : settings.EncoderProfile;
        profile = profile switch
        {
            "high" or "main" => profile,
            "baseline" => "constrained_baseline",
            _ => throw new NotSupportedException("OpenH264 streaming supports only high, main or baseline profiles.")
        };

        // Defaults to 20. A CqpQuantizer outside 12 to 51 is not rejected here but later by
        // ConfigureQuality, which throws NotSupportedException.
        int qp = settings.CqpQuantizer ?? 20;
        foreach (var (name, value) in StreamingEncoderOptions.Parse(settings.CustomEncoderParams))
        {
            if (name is not "qp")
                throw new NotSupportedException(
                    $"Custom encoder option '{name}' is not supported by OpenH264 streaming.");
            // A custom qp needs CQP and plain digits from 12 to 51; if qp appears more than once,
            // the last one wins.
            if (settings.RateControl != StreamingRateControl.CQP ||
                !int.TryParse(value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out qp) ||
                qp is < FfmpegOpenH264Options.MinimumQp or > FfmpegOpenH264Options.MaximumQp)
                throw new ArgumentException(
                    $"Custom OpenH264 qp requires CQP and a decimal integer from {FfmpegOpenH264Options.MinimumQp} to {FfmpegOpenH264Options.MaximumQp}.");
        }

        bool constantQuantizer = settings.RateControl == StreamingRateControl.CQP;
        if (!constantQuantizer)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bitrateKbps);
            // 2147483 kbps times 1000 still stays below int.MaxValue.
            ArgumentOutOfRangeException.ThrowIfGreaterThan(bitrateKbps, 2147483);
        }
        if (context is null || context->codec is null || context->priv_data is null ||
            !string.Equals(
                Marshal.PtrToStringUTF8((nint)context->codec->name), "libopenh264", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "OpenH264 streaming options require an allocated libopenh264 context.");
        // CQP sets both bounds to qp, for example 25 and 25, while VBR sets 12 and 51.
        FfmpegOpenH264Options.ConfigureQuality(context,
            constantQuantizer ? qp : FfmpegOpenH264Options.MinimumQp,
            constantQuantizer ? qp : FfmpegOpenH264Options.MaximumQp);
        SetOption(context, "profile", profile);
        // CQP has no bitrate target. The remaining fields clear VBV, quality and B-frame values.
        context->bit_rate = constantQuantizer ? 0 : bitrateKbps * 1000L;
        context->rc_min_rate = 0;
        context->rc_max_rate = 0;
        context->rc_buffer_size = 0;
        context->rc_initial_buffer_occupancy = 0;
        context->global_quality = 0;
        context->max_b_frames = 0;
    }

    private static void SetOption(global::FFmpeg.AutoGen.AVCodecContext* context, string name, string value)
    {
        int result = global::FFmpeg.AutoGen.ffmpeg.av_opt_set(context->priv_data, name, value, 0);
        if (result < 0)
            throw new InvalidOperationException($"OpenH264 streaming option '{name}' failed with FFmpeg error {result}.");
    }
}
