/*
 * Switches an allocated NVENC context to constant QP by setting the private rc and qp options,
 * then zeroing the generic rate-control fields.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>
/// Configures NVENC's native constant-QP rate-control path immediately before
/// avcodec_open2 binds its private priv_class option values.
/// </summary>
internal static unsafe class FfmpegNvencConstantQp
{
    internal static void Configure(AVCodecContext* context, int quality)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(quality);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(quality, 51);
        if (context is null || context->priv_data is null)
            throw new InvalidOperationException("NVENC constant quality requires an allocated codec context.");
        // Only the codec id is checked, not the encoder name.
        bool isNvenc = context->codec_id is AVCodecID.AV_CODEC_ID_H264
            or AVCodecID.AV_CODEC_ID_HEVC or AVCodecID.AV_CODEC_ID_AV1;
        if (!isNvenc)
            throw new NotSupportedException($"NVENC constant quality is not supported for {context->codec_id}.");
        // AV1 accepts 1 to 51, while H.264 and HEVC accept 0 to 51.
        if (context->codec_id == AVCodecID.AV_CODEC_ID_AV1 && quality == 0)
            throw new NotSupportedException("AV1 NVENC quality 0 is not qualified by this adapter; select a quality from 1 to 51.");

        CheckError(ffmpeg.av_opt_set(context->priv_data, "rc", "constqp", 0), "rc=constqp");
        // AV1 quality is multiplied by 4, so 30 becomes qp 120 and 51 becomes 204; other codecs
        // pass quality unchanged.
        int nativeQp = context->codec_id == AVCodecID.AV_CODEC_ID_AV1 ? quality * 4 : quality;
        CheckError(ffmpeg.av_opt_set_int(context->priv_data, "qp", nativeQp, 0), "qp");

        context->bit_rate = 0;
        context->rc_min_rate = 0;
        context->rc_max_rate = 0;
        context->rc_buffer_size = 0;
        context->rc_initial_buffer_occupancy = 0;
        context->global_quality = 0;
        context->i_quant_factor = 0;
        context->b_quant_factor = 0;
    }

    private static void CheckError(int result, string option)
    {
        if (result < 0)
            throw new InvalidOperationException($"NVENC option '{option}' failed with FFmpeg error {result}.");
    }
}
