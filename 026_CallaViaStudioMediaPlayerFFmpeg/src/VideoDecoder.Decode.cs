using FFmpeg.AutoGen;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

public partial class VideoDecoder
{
    /// <summary>
    /// Drains every frame the packet yields, converts each to BGRA and hands it on with its
    /// presentation time in seconds; a frame with no timestamp is dropped.
    /// </summary>
    private unsafe void DecodePacket(AVPacket* packet, AVFrame* frame)
    {
        var codecCtx = _demuxer.VideoCodecCtx;
        if (codecCtx == null) return;
        if (ffmpeg.avcodec_send_packet(codecCtx, packet) < 0) return;

        var timeBase = ffmpeg.av_q2d(_demuxer.FormatContext->streams[_demuxer.VideoStreamIndex]->time_base);
        while (ffmpeg.avcodec_receive_frame(codecCtx, frame) >= 0)
        {
            long ts = frame->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE ? frame->best_effort_timestamp : frame->pts;
            if (ts != ffmpeg.AV_NOPTS_VALUE && frame->width > 0 && frame->height > 0)
            {
                var bitmap = ConvertFrameToBgra(frame, frame->width, frame->height);
                VideoFrameDecoded?.Invoke(new DecodedVideoFrame(bitmap, ts * timeBase));
            }
            ffmpeg.av_frame_unref(frame);
        }
    }
}
