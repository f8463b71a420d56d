/*
 * Configures a software encoder for recording. A positive bitrate only sets bit_rate; otherwise it
 * applies constant quality for libopenh264, libkvazaar or libsvtav1 and clears the rate-control
 * fields. Any other encoder without a bitrate is refused.
 */
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

internal static unsafe class FfmpegSoftwareRecordingOptions
{
    internal static void Configure(
        global::FFmpeg.AutoGen.AVCodecContext* context,
        string encoderName,
        int quality,
        int bitrateKbps)
    {
        // quality is range-checked only when no bitrate is given.
        if (bitrateKbps <= 0)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(quality);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(quality, 51);
        }
        if (context is null || context->codec is null || context->priv_data is null)
            throw new InvalidOperationException("Software recording requires an allocated codec context.");
        // The encoder name must equal the allocated codec's name, compared by ordinal.
        if (!string.Equals(
            encoderName,
            Marshal.PtrToStringUTF8((nint)context->codec->name),
            StringComparison.Ordinal))
            throw new ArgumentException("The encoder name does not match the allocated recording codec.", nameof(encoderName));

        if (bitrateKbps > 0)
        {
            context->bit_rate = bitrateKbps * 1000L;
        }
        else
        {
            switch (encoderName)
            {
                case "libopenh264":
                    // Both bounds equal quality, so a quality below 12 throws
                    // NotSupportedException from ConfigureQuality.
                    FfmpegOpenH264Options.ConfigureQuality(context, quality, quality);
                    break;
                case "libkvazaar":
                    SetOption(context, "kvazaar-params", "qp=" + quality.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case "libsvtav1":
                    // Zero is refused because, per the message, the wrapper treats CRF 0 as unset.
                    if (quality == 0)
                        throw new NotSupportedException(
                            "libsvtav1 recording quality must be 1 to 51; the FFmpeg wrapper treats CRF zero as unset.");
                    SetOption(context, "crf", quality.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    break;
                // Any other encoder needs a positive bitrate.
                default:
                    throw new NotSupportedException(
                        $"Software encoder '{encoderName}' does not implement constant-quality recording; select an explicit bitrate.");
            }
            // Constant quality has no bitrate target, so all generic rate fields are cleared.
            context->bit_rate = 0;
            context->rc_min_rate = 0;
            context->rc_max_rate = 0;
            context->rc_buffer_size = 0;
            context->rc_initial_buffer_occupancy = 0;
            context->global_quality = 0;
        }
    }

    private static void SetOption(global::FFmpeg.AutoGen.AVCodecContext* context, string name, string value)
    {
        int result = global::FFmpeg.AutoGen.ffmpeg.av_opt_set(context->priv_data, name, value, 0);
        if (result < 0)
            throw new InvalidOperationException(
                $"Software recording option '{name}={value}' failed with FFmpeg error {result}.");
    }
}
