using FFmpeg.AutoGen;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Converts decoded audio to the interleaved 16-bit stereo 44100 Hz PCM that the OpenAL and SDL2
/// players queue (4 bytes per sample frame).
/// </summary>
internal static unsafe class Stereo16Resampler
{
    internal const int SampleRate = 44100;
    internal const int Channels = 2;

    internal static SwrContext* Create(AVCodecContext* codecCtx)
    {
        AVChannelLayout outLayout = default;
        ffmpeg.av_channel_layout_default(&outLayout, Channels);
        AVChannelLayout inLayout = codecCtx->ch_layout;
        // Some decoders leave the layout unspecified; the default layout for the channel count
        // stands in for it.
        if (inLayout.order == AVChannelOrder.AV_CHANNEL_ORDER_UNSPEC)
            ffmpeg.av_channel_layout_default(&inLayout, Math.Max(1, inLayout.nb_channels));

        SwrContext* swr = null;
        int ret = ffmpeg.swr_alloc_set_opts2(&swr,
            &outLayout, AVSampleFormat.AV_SAMPLE_FMT_S16, SampleRate,
            &inLayout, codecCtx->sample_fmt, codecCtx->sample_rate, 0, null);
        if (ret < 0 || swr == null || ffmpeg.swr_init(swr) < 0)
        {
            ffmpeg.swr_free(&swr);
            throw new InvalidOperationException($"Could not set up the audio resampler (error {ret}).");
        }
        return swr;
    }

    internal static byte[]? Convert(SwrContext* swr, AVFrame* frame)
    {
        if (swr == null) return null;
        int maxSamples = (int)ffmpeg.av_rescale_rnd(
            ffmpeg.swr_get_delay(swr, frame->sample_rate) + frame->nb_samples,
            SampleRate, frame->sample_rate, AVRounding.AV_ROUND_UP);
        if (maxSamples <= 0) return null;

        var buffer = new byte[maxSamples * Channels * sizeof(short)];
        int converted;
        fixed (byte* output = buffer)
        {
            byte* outPlane = output;
            converted = ffmpeg.swr_convert(swr, &outPlane, maxSamples, frame->extended_data, frame->nb_samples);
        }
        if (converted <= 0) return null;
        int length = converted * Channels * sizeof(short);
        return length == buffer.Length ? buffer : buffer.AsSpan(0, length).ToArray();
    }
}
