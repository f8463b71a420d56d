namespace CallaVia.Studio.Engine.FFmpeg.Output;

using global::FFmpeg.AutoGen;
using CallaVia.Studio.Engine.FFmpeg.Components;

public abstract unsafe partial class AvcodecRecordingOutputBase
{
    /// <summary>
    /// Allocates and opens one encoder candidate of the requested family, with the platform's
    /// options, its hardware pool when it encodes hardware frames, and the colour contract.
    /// </summary>
    private void OpenVideoEncoderCandidate(string encoderName)
    {
        AVCodec* codec = ffmpeg.avcodec_find_encoder_by_name(encoderName);
        if (codec is null) throw new NotSupportedException($"Encoder '{encoderName}' is not available in this FFmpeg build.");
        if (FfmpegVideoCodecMap.MapRequired(codec->id, encoderName) != _requestedVideoCodec)
            throw new NotSupportedException($"Encoder '{encoderName}' does not implement the requested {_requestedVideoCodec} family.");
        _videoCodecCtx = ffmpeg.avcodec_alloc_context3(codec);
        if (_videoCodecCtx is null) throw new InvalidOperationException("avcodec_alloc_context3 failed");
        _videoCodecCtx->codec_id = codec->id;
        _videoCodecCtx->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
        _videoCodecCtx->width = _width;
        _videoCodecCtx->height = _height;
        _videoCodecCtx->time_base = new AVRational { num = 1, den = _frameRate };
        _videoCodecCtx->framerate = new AVRational { num = _frameRate, den = 1 };
        _videoCodecCtx->gop_size = checked(_frameRate * 2);
        _videoCodecCtx->max_b_frames = 0;
        if ((_formatCtx->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
            _videoCodecCtx->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;

        ConfigureEncoder(encoderName);
        if (_preparedFrames is not null && (!UseHwFrames || GetHwPixelFormat() != _preparedFrames.HardwareFormat))
            throw new NotSupportedException("Prepared Program frames require the exact encoder hardware transport.");
        if (UseHwFrames)
        {
            _softwarePixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;
            _videoCodecCtx->pix_fmt = GetHwPixelFormat();
            SetupHwFrames();
            if (_videoCodecCtx->hw_frames_ctx is null)
                throw new InvalidOperationException("Hardware encoder setup did not attach an owned frames context.");
        }
        else
        {
            if (_colorPlan.IsHdr) throw new NotSupportedException("HDR10 recording requires a hardware Main10 encoder.");
            _softwarePixelFormat = SoftwareYuvPixelFormatPolicy.Select(codec);
            _videoCodecCtx->pix_fmt = _softwarePixelFormat;
        }

        if (_colorPlan.Hdr10Output is { } hdr)
            FfmpegHdr10ColorContract.Create(_colorPlan.EncoderSurface, hdr.Metadata).Apply(_videoCodecCtx);
        else
            SoftwareYuvColorContract.SdrBt709Limited.Apply(_videoCodecCtx);
        CheckError(ffmpeg.avcodec_open2(_videoCodecCtx, codec, null), "avcodec_open2(" + encoderName + ")");
    }

    /// <summary>
    /// The software frame in the encoder's CPU format, the BGRA and (when the encoder does not take
    /// NV12) NV12 converters, and the hardware upload frame; then the packet and the GPU input.
    /// </summary>
    private void PrepareVideoEncodeBuffers()
    {
        _videoFrame = ffmpeg.av_frame_alloc();
        if (_videoFrame is null) throw new OutOfMemoryException("av_frame_alloc(video) failed.");
        _videoFrame->format = (int)_softwarePixelFormat;
        _videoFrame->width = _width;
        _videoFrame->height = _height;
        CheckError(ffmpeg.av_frame_get_buffer(_videoFrame, 0), "av_frame_get_buffer(video)");
        SoftwareYuvColorContract.SdrBt709Limited.Apply(_videoFrame);
        _swsCtx = CreateConverter(AVPixelFormat.AV_PIX_FMT_BGRA, "BGRA");
        if (_softwarePixelFormat != AVPixelFormat.AV_PIX_FMT_NV12)
            _nv12ToOutputSws = CreateConverter(AVPixelFormat.AV_PIX_FMT_NV12, "NV12");
        if (UseHwFrames)
        {
            _hwFrame = ffmpeg.av_frame_alloc();
            if (_hwFrame is null) throw new OutOfMemoryException("av_frame_alloc(hardware video) failed.");
        }
        PrepareNativeProgramInput();
    }

    private SwsContext* CreateConverter(AVPixelFormat source, string name)
    {
        SwsContext* context = ffmpeg.sws_getContext(_width, _height, source, _width, _height, _softwarePixelFormat,
            ffmpeg.SWS_POINT, null, null, null);
        if (context is null) throw new InvalidOperationException($"sws_getContext({name}) failed.");
        try { SoftwareYuvColorContract.SdrBt709Limited.ConfigureSws(context); }
        catch { ffmpeg.sws_freeContext(context); throw; }
        return context;
    }

    /// <summary>
    /// One audio stream per wired encoder slot, in track order, each with its packet scratch.
    /// </summary>
    private void SetupAudio()
    {
        for (int t = 0; t < _audioTrackCount; t++)
        {
            var encoder = _externalAudioEncoders[t];
            if (encoder is null) continue;
            AVStream* stream = ffmpeg.avformat_new_stream(_formatCtx, null);
            if (stream is null) throw new InvalidOperationException($"avformat_new_stream(audio {t}) failed.");
            stream->id = (int)_formatCtx->nb_streams - 1;
            encoder.CopyCodecParameters(stream->codecpar);
            stream->time_base = encoder.TimeBase;
            _audioStreamPtrs[t] = (nint)stream;
            AVPacket* packet = ffmpeg.av_packet_alloc();
            if (packet is null) throw new OutOfMemoryException($"av_packet_alloc(audio {t}) failed.");
            _audioPacketPtrs[t] = (nint)packet;
        }
    }

    /// <summary>
    /// A native Program frame must be the encoder's own format and geometry, and a hardware frame
    /// must come from the encoder's pool.
    /// </summary>
    private void ValidateProgramGpuFrame(AVFrame* frame)
    {
        if (frame is null || _videoCodecCtx is null)
            throw new InvalidOperationException("A native Program frame needs an open encoder.");
        if (frame->format != (int)_videoCodecCtx->pix_fmt || frame->width != _width || frame->height != _height)
            throw new InvalidOperationException("The native Program frame does not match the encoder format or geometry.");
        if (_videoCodecCtx->hw_frames_ctx is not null &&
            (frame->hw_frames_ctx is null || frame->hw_frames_ctx->data != _videoCodecCtx->hw_frames_ctx->data))
            throw new InvalidOperationException("The native Program frame does not belong to the encoder's hardware pool.");
    }

    /// <summary>
    /// Closes the output byte sink once per start: staged custom IO is flushed to disk (the
    /// context itself is released by Dispose), any other IO is closed by FFmpeg.
    /// </summary>
    private int CloseOutputIo()
    {
        if (Interlocked.Exchange(ref _outputIoCloseState, 1) != 0) return 0;
        if (_closeOutputIoOverride is { } closeOverride) return closeOverride();
        if (_formatCtx is null || _formatCtx->pb is null) return 0;
        if (_retainedOutputAvio is { } retained)
        {
            retained.FlushToDisk();
            int error = _formatCtx->pb->error;
            _formatCtx->pb = null;
            return error;
        }
        if ((_formatCtx->oformat->flags & ffmpeg.AVFMT_NOFILE) != 0) return 0;
        return ffmpeg.avio_closep(&_formatCtx->pb);
    }
}
