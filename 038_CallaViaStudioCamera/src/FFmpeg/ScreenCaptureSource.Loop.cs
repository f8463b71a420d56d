using FFmpeg.AutoGen;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Camera.FFmpeg;

public unsafe partial class ScreenCaptureSource
{
    /// <summary>
    /// Opens the platform grabber, decodes its video stream and hands out BGRA frames until the
    /// token is cancelled or the input ends; native resources are freed on every exit.
    /// </summary>
    private void CaptureLoop(CancellationToken token)
    {
        AVFormatContext* formatCtx = ffmpeg.avformat_alloc_context();
        AVCodecContext* codecCtx = null;
        AVFrame* frame = null;
        AVFrame* bgraFrame = null;
        AVPacket* packet = null;
        SwsContext* swsCtx = null;
        AVDictionary* options = null;
        try
        {
            if (formatCtx == null) throw new OutOfMemoryException("Could not allocate the screen capture input.");
            formatCtx->interrupt_callback.callback = _interruptDelegate;
            ffmpeg.avdevice_register_all();
            var input = ffmpeg.av_find_input_format(_inputFormat);
            if (input == null) throw new NotSupportedException($"FFmpeg has no '{_inputFormat}' input device.");
            SetOptions(&options);
            var open = ffmpeg.avformat_open_input(&formatCtx, _inputSource, input, &options);
            ThrowIfError(open, $"Failed to open {_inputFormat} '{_inputSource}'");
            ThrowIfError(ffmpeg.avformat_find_stream_info(formatCtx, null), "Failed to read capture stream info");

            AVCodec* decoder = null;
            var streamIndex = ffmpeg.av_find_best_stream(formatCtx, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &decoder, 0);
            ThrowIfError(streamIndex, "No video stream in screen capture input");
            var stream = formatCtx->streams[streamIndex];
            codecCtx = ffmpeg.avcodec_alloc_context3(decoder);
            ThrowIfError(ffmpeg.avcodec_parameters_to_context(codecCtx, stream->codecpar), "Failed to copy capture codec parameters");
            ThrowIfError(ffmpeg.avcodec_open2(codecCtx, decoder, null), "Failed to open capture decoder");

            Width = codecCtx->width;
            Height = codecCtx->height;
            FrameRate = stream->avg_frame_rate.den == 0 ? 0 : ffmpeg.av_q2d(stream->avg_frame_rate);

            frame = ffmpeg.av_frame_alloc();
            bgraFrame = ffmpeg.av_frame_alloc();
            packet = ffmpeg.av_packet_alloc();
            if (frame == null || bgraFrame == null || packet == null)
                throw new OutOfMemoryException("Could not allocate screen capture frames.");
            bgraFrame->format = (int)AVPixelFormat.AV_PIX_FMT_BGRA;
            bgraFrame->width = Width;
            bgraFrame->height = Height;
            ThrowIfError(ffmpeg.av_frame_get_buffer(bgraFrame, 32), "Failed to allocate the BGRA frame");
            swsCtx = ffmpeg.sws_getContext(Width, Height, codecCtx->pix_fmt, Width, Height,
                AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
            if (swsCtx == null) throw new InvalidOperationException("Could not create the screen capture scaler.");

            while (!token.IsCancellationRequested)
            {
                var read = ffmpeg.av_read_frame(formatCtx, packet);
                if (read == FfmpegErrorCodes.Again) continue;
                if (read == ffmpeg.AVERROR_EOF || (read < 0 && token.IsCancellationRequested)) break;
                ThrowIfError(read, "Failed to read screen capture packet");
                try
                {
                    if (packet->stream_index != streamIndex) continue;
                    ThrowIfError(ffmpeg.avcodec_send_packet(codecCtx, packet), "Failed to decode screen capture packet");
                    DrainDecodedFrames(codecCtx, frame, bgraFrame, swsCtx);
                }
                finally
                {
                    ffmpeg.av_packet_unref(packet);
                }
            }
        }
        finally
        {
            ffmpeg.av_dict_free(&options);
            if (swsCtx != null) ffmpeg.sws_freeContext(swsCtx);
            if (packet != null) ffmpeg.av_packet_free(&packet);
            if (bgraFrame != null) ffmpeg.av_frame_free(&bgraFrame);
            if (frame != null) ffmpeg.av_frame_free(&frame);
            if (codecCtx != null) ffmpeg.avcodec_free_context(&codecCtx);
            if (formatCtx != null) ffmpeg.avformat_close_input(&formatCtx);
        }
    }

}
