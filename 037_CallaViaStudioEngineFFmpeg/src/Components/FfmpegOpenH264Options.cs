/*
 * Puts an allocated libopenh264 context into quality rate-control mode with frame skipping off,
 * using QP bounds within 12 to 51. Both the streaming and the recording options call it.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Components;

internal static unsafe class FfmpegOpenH264Options
{
    internal const int MinimumQp = 12;
    internal const int MaximumQp = 51;

    internal static void ConfigureQuality(
        global::FFmpeg.AutoGen.AVCodecContext* context,
        int minimumQp,
        int maximumQp)
    {
        // Also rejects a minimum above the maximum. For example, 20 and 18 throw even though both
        // are in range.
        if (minimumQp < MinimumQp || maximumQp > MaximumQp || minimumQp > maximumQp)
            throw new NotSupportedException(
                $"libopenh264 quality requires QP bounds from {MinimumQp} to {MaximumQp}; lower values are clamped by the native encoder.");
        if (context is null || context->priv_data is null)
            throw new InvalidOperationException("OpenH264 quality requires an allocated codec context.");

        SetOption(context, "rc_mode", "quality");
        SetOption(context, "allow_skip_frames", "0");
        // The bounds go in the generic qmin and qmax fields, not in private options.
        context->qmin = minimumQp;
        context->qmax = maximumQp;
    }

    private static void SetOption(global::FFmpeg.AutoGen.AVCodecContext* context, string name, string value)
    {
        int result = global::FFmpeg.AutoGen.ffmpeg.av_opt_set(context->priv_data, name, value, 0);
        if (result < 0)
            throw new InvalidOperationException($"OpenH264 option '{name}' failed with FFmpeg error {result}.");
    }
}
