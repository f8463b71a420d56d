/*
 * Writes NVENC private options and AVCodecContext rate fields for streaming, after checking that
 * the context is allocated and that its codec is one of the three NVENC encoders. A CQP quantizer
 * is written through the native qp option after the constant-QP helper runs. A peak bitrate
 * switches the private rc option to vbr and sets the target and maximum rates in bits per second.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>Applies NVENC rate properties unavailable through legacy private-data key/value AVOptions.</summary>
internal static class FfmpegStreamingRateOverrides
{
    internal static unsafe void ApplyNvenc(AVCodecContext* context, StreamingSettings settings, int bitrateKbps)
    {
        if ((IntPtr)context == IntPtr.Zero || (IntPtr)context->codec == IntPtr.Zero || (IntPtr)context->priv_data == IntPtr.Zero) {
            throw new InvalidOperationException("Typed NVENC options require an allocated encoder context.");
        }

        // A null codec name becomes an empty string, so it fails the NVENC name check below unless
        // the encoder validation rejects it first.
        string encoder = Marshal.PtrToStringUTF8((IntPtr)context->codec->name) ?? "";
        StreamingRateOverrides.ValidateEncoder(settings, encoder, bitrateKbps);
        if (encoder is not ("h264_nvenc" or "hevc_nvenc" or "av1_nvenc")) {
            throw new NotSupportedException("Typed NVENC options require an NVENC encoder.");
        }

        if (settings.CqpQuantizer is { } quantizer) {
            FfmpegNvencConstantQp.Configure(context, 20);
            int result = ffmpeg.av_opt_set_int(context->priv_data, "qp", quantizer, 0);
            if (result < 0) {
                throw new InvalidOperationException($"Native NVENC QP was rejected: {result}.");
            }
        }

        if (settings.MaximumBitrateKbps is { } peak) {
            int result = ffmpeg.av_opt_set(context->priv_data, "rc", "vbr", 0);
            if (result < 0) {
                throw new InvalidOperationException($"Native NVENC VBR was rejected: {result}.");
            }
            // Typed properties must own the final AVCodecContext envelope.
            context->bit_rate = bitrateKbps * 1_000L;
            // Example: a 6000 kbps target with an 8000 kbps peak gives bit_rate 6,000,000 and
            // rc_max_rate 8,000,000, and the minimum rate is cleared to 0.
            context->rc_min_rate = 0;
            context->rc_max_rate = peak * 1_000L;
        }
    }
}
