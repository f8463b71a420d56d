/*
 * Checks streaming settings and writes them into a Linux NVENC codec context. Validate limits
 * B-frames and, for non-NVENC encoders, refuses all customization through
 * StreamingEncoderOptions.ValidateUncustomized. Apply needs a context whose private options object
 * is allocated. It sets the preset, the profile and max_b_frames, then passes each parsed custom
 * parameter through a fixed allow-list. Every native write goes through Set, which turns a
 * negative FFmpeg result into an ArgumentException naming the key. The maxrate rule compares
 * against whatever bit_rate the context already holds.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

internal static unsafe class LinuxStreamingEncoderOptions
{
    internal static void Validate(StreamingSettings settings, bool isNvenc)
    {
        // B-frames are limited to the range 0 through 4, so 5 or -1 throws
        // ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfNegative(settings.MaxBFrames);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(settings.MaxBFrames, 4);
        // This runs for every encoder before the non-NVENC check, so B-frames combined with
        // reconnect or dynamic bitrate fail here first.
        if (settings.MaxBFrames > 0 &&
            (settings.AutoReconnect || settings.DynamicBitrate))
            throw new NotSupportedException(
                "Linux NVENC B-frames require AutoReconnect and DynamicBitrate to be disabled; " +
                "those paths require non-reordered timestamps.");
        // Non-NVENC encoders accept only the defaults, so any nonzero MaxBFrames, preset, custom
        // parameters or profile other than "high" is rejected.
        if (!isNvenc) StreamingEncoderOptions.ValidateUncustomized(settings);
    }

    internal static void Apply(AVCodecContext* context, StreamingSettings settings)
    {
        // Preset and profile are written to priv_data, so both pointers must be non-null before
        // any option is set.
        if (context == null || context->priv_data == null)
            throw new InvalidOperationException("Streaming options require an allocated NVENC codec context.");

        // A blank preset becomes "p5". Matching is exact and ordinal, so "P5" or " p5" is
        // rejected.
        var preset = string.IsNullOrWhiteSpace(settings.StreamingPreset) ? "p5" : settings.StreamingPreset;
        if (preset is not ("p1" or "p2" or "p3" or "p4" or "p5" or "p6" or "p7"))
            throw new NotSupportedException(
                "Linux NVENC streaming requires a preset from p1 through p7; legacy or numeric presets can override rate control.");
        Set(context->priv_data, "preset", preset);

        // The default "high" exists only for H.264, so other codecs remap it to "main". With HEVC,
        // an empty profile becomes "high" and then "main", which is valid, while "baseline"
        // throws.
        var profile = string.IsNullOrWhiteSpace(settings.EncoderProfile) ? "high" : settings.EncoderProfile;
        if (context->codec_id != AVCodecID.AV_CODEC_ID_H264 && profile == "high") profile = "main";
        var profileValid = context->codec_id == AVCodecID.AV_CODEC_ID_H264
            ? profile is "baseline" or "main" or "high"
            : profile == "main";
        if (!profileValid)
            throw new NotSupportedException("The selected profile is incompatible with the streaming NV12 codec contract.");

        // AV1 receives its profile as the numeric context field 0 rather than as a private string
        // option. It still had to pass the "main" check above.
        if (context->codec_id == AVCodecID.AV_CODEC_ID_AV1) context->profile = 0;
        else Set(context->priv_data, "profile", profile);

        context->max_b_frames = settings.MaxBFrames;
        // Parse has already rejected malformed and duplicate entries. Any key outside the cases
        // below throws NotSupportedException.
        foreach (var (key, value) in StreamingEncoderOptions.Parse(settings.CustomEncoderParams))
        {
            switch (key)
            {
                case "qp":
                    // qp is accepted only with CQP. Its value is read back from the native option
                    // so the check sees what the encoder actually stored.
                    if (settings.RateControl != StreamingRateControl.CQP)
                        throw new ArgumentException("Custom qp requires CQP rate control.");
                    Set(context->priv_data, key, value);
                    long nativeQp = -1;
                    Check(ffmpeg.av_opt_get_int(context->priv_data, key, 0, &nativeQp), key);
                    // For example, qp=0 reads back as 0, which is allowed for H.264 or HEVC but
                    // rejected for AV1.
                    if (nativeQp < 0 || context->codec_id == AVCodecID.AV_CODEC_ID_AV1 && nativeQp == 0)
                        throw new NotSupportedException(
                            "Custom qp must be nonnegative; AV1 NVENC requires a positive native QP.");
                    break;
                case "maxrate":
                    // maxrate is an option of the codec context itself, so it is set on the
                    // context and then lands in rc_max_rate. With bit_rate 6000000,
                    // maxrate=4000000 throws.
                    if (settings.RateControl != StreamingRateControl.VBR)
                        throw new ArgumentException("Custom maxrate requires VBR rate control.");
                    Set(context, key, value);
                    if (context->rc_max_rate < context->bit_rate)
                        throw new ArgumentException("Custom maxrate must be at least the target streaming bitrate, in bits per second.");
                    break;
                // These private NVENC options are passed through unchanged, and av_opt_set alone
                // decides whether each value is acceptable.
                case "spatial-aq" or "b_ref_mode" or "strict_gop" or "temporal-aq" or "aq-strength"
                    or "multipass" or "weighted_pred" or "nonref_p":
                    Set(context->priv_data, key, value);
                    break;
                default: throw new NotSupportedException($"Custom encoder option '{key}' is not supported by the Linux streaming contract.");
            }
        }
    }

    /// <summary>
    /// Search flags of 0 make av_opt_set look only at the given object, not its children.
    /// </summary>
    private static void Set(void* owner, string key, string value) =>
        Check(ffmpeg.av_opt_set(owner, key, value, 0), key);
    private static void Check(int result, string key)
    {
        // FFmpeg reports failure as a negative error code, and the code is kept in the message.
        if (result < 0)
            throw new ArgumentException($"Native encoder option '{key}' was rejected with FFmpeg error {result}.");
    }
}
