using System.Diagnostics;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

public sealed partial class Float32AudioDecoder
{
    /// <summary>
    /// Opens a decoder for the demuxer's audio stream. With no audio stream, or a codec that cannot
    /// be opened, the context stays null and IsOperational reports false.
    /// </summary>
    private unsafe void InitializeCodec()
    {
        var format = _demuxer.FormatContext;
        if (format is null || _demuxer.AudioStreamIndex < 0) return;

        var stream = format->streams[_demuxer.AudioStreamIndex];
        _audioTimeBase = ffmpeg.av_q2d(stream->time_base);
        var codec = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
        if (codec is null)
        {
            Trace.TraceWarning($"No audio decoder for codec {stream->codecpar->codec_id}.");
            return;
        }

        var codecCtx = ffmpeg.avcodec_alloc_context3(codec);
        int ret = ffmpeg.avcodec_parameters_to_context(codecCtx, stream->codecpar);
        if (ret >= 0)
        {
            codecCtx->pkt_timebase = stream->time_base;
            ret = ffmpeg.avcodec_open2(codecCtx, codec, null);
        }
        if (ret < 0)
        {
            ffmpeg.avcodec_free_context(&codecCtx);
            Trace.TraceWarning($"Audio decoder {stream->codecpar->codec_id} failed to open: {ret}.");
            return;
        }
        _codecCtx = codecCtx;
    }
}
