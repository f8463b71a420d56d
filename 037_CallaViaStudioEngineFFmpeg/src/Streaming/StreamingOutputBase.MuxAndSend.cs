using System.Globalization;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output.Streaming;

namespace CallaVia.Studio.Engine.FFmpeg.Streaming;

public abstract unsafe partial class StreamingOutputBase
{
    /// <summary>
    /// Opens the transport of one mux epoch and writes its header: HLS through the muxer-owned
    /// PUT callbacks with its header options, every other transport through one AVIO connection
    /// bounded by the connection timeout.
    /// </summary>
    private void OpenMuxOutput()
    {
        if (_formatCtx is null || _headerWritten)
            throw new InvalidOperationException("A streaming mux epoch opens once, on an allocated format context.");
        AVDictionary* options = null;
        try
        {
            int timeoutSeconds = _settings!.ConnectionTimeout;
            if (_transport.IsHls)
            {
                foreach (var (name, value) in HlsStreamingMuxerPolicy.CreateHeaderOptions(
                             _transport, _settings.KeyframeIntervalSec, timeoutSeconds))
                    SetAvioOption(&options, name, value);
            }
            else if ((_formatCtx->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
            {
                AVDictionary* ioOptions = null;
                try
                {
                    SetAvioOption(&ioOptions, "rw_timeout",
                        checked(timeoutSeconds * 1_000_000L).ToString(CultureInfo.InvariantCulture));
                    if (_transport.RequiresTlsPeerVerification) SetAvioOption(&ioOptions, "tls_verify", "1");
                    BeginNetworkOperation();
                    AVIOContext* io = null;
                    int opened = ffmpeg.avio_open2(&io, _streamUrl, ffmpeg.AVIO_FLAG_WRITE, &_formatCtx->interrupt_callback, &ioOptions);
                    _formatCtx->pb = io;
                    CheckStreamingIo(opened, "avio_open2");
                }
                finally { ffmpeg.av_dict_free(&ioOptions); }
            }
            BeginNetworkOperation();
            CheckStreamingIo(ffmpeg.avformat_write_header(_formatCtx, &options), "avformat_write_header");
            _headerWritten = true;
        }
        finally
        {
            ffmpeg.av_dict_free(&options);
            Interlocked.Exchange(ref _ioDeadlineTicks, 0);
        }
    }

    /// <summary>
    /// Releases the transport and format context of the current epoch, returning the first IO
    /// error; the stream snapshots stay, so reconnect can recreate the streams.
    /// </summary>
    private int CloseMuxEpoch()
    {
        int result = 0;
        if (_formatCtx is not null)
        {
            if (_hlsAvioOwner is null && _formatCtx->pb is not null && (_formatCtx->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
                result = ffmpeg.avio_closep(&_formatCtx->pb);
            ffmpeg.avformat_free_context(_formatCtx);
            _formatCtx = null;
        }
        _videoStream = null;
        _audioStream = null;
        _headerWritten = false;
        if (_hlsAvioOwner is { } hls)
        {
            int hlsResult = hls.CloseRemainingActiveIo();
            if (result >= 0) result = hlsResult;
            // An owner with unresolved uploads stays referenced by nothing but its own children.
            _hlsAvioOwner = null;
        }
        return result;
    }

    /// <summary>
    /// The dedicated sender: promotes due delayed packets, writes queued packets in order, and
    /// reconnects on a retryable transport failure. A failure that cannot be retried ends the
    /// output.
    /// </summary>
    private void SendPacketLoop()
    {
        Volatile.Write(ref _sendThreadId, Environment.CurrentManagedThreadId);
        try
        {
            while (true)
            {
                PumpDelayBuffer();
                StreamingPacketQueue? queue = Volatile.Read(ref _sendPackets);
                if (queue is not null && queue.TryDequeue(out StreamingPacketQueueItem item))
                {
                    SendQueuedPacket(item);
                    continue;
                }
                StreamingDelayBuffer? delay = Volatile.Read(ref _delayBuffer);
                bool delayedTail = delay is not null && !DelayedPacketsMustBeDiscarded() &&
                    delay.RemainingUntilLastDue(MonotonicClock.NowNs) > TimeSpan.Zero;
                if (Volatile.Read(ref _packetSenderComplete) != 0 && !delayedTail) break;
                _sendWake!.WaitOne(delay?.WaitTimeoutMs(MonotonicClock.NowNs, SendWaitQuantumMs) ?? SendWaitQuantumMs);
            }
        }
        catch (Exception failure)
        {
            LatchTerminalFailure(failure);
            Volatile.Write(ref _interruptRequested, 1);
        }
    }

    private void SendQueuedPacket(in StreamingPacketQueueItem item)
    {
        var packet = (AVPacket*)item.Packet;
        Volatile.Write(ref _sendInFlight, 1);
        try
        {
            Volatile.Read(ref _beforePacketSendForTesting)?.Invoke(item.Packet);
            if (DelayedPacketsMustBeDiscarded() ||
                !PreparePacketForMux(packet, item.IsVideo, out bool startsEpoch))
            {
                Interlocked.Increment(ref _sendDroppedPackets);
                return;
            }
            try
            {
                BeginNetworkOperation();
                int result = Volatile.Read(ref _writePacketForTesting) is { } write
                    ? write(item.Packet)
                    : ffmpeg.av_interleaved_write_frame(_formatCtx, packet);
                ObserveMuxWriteResult(result);
            }
            catch (StreamingIoFailure failure)
            {
                // The packet belonged to the failed epoch; a recovered epoch restarts at a fresh
                // keyframe, so it is dropped either way.
                Interlocked.Increment(ref _sendDroppedPackets);
                if (!TryReconnect(failure)) throw;
                return;
            }
            if (item.IsVideo)
            {
                Interlocked.Increment(ref _sentVideoPackets);
                _firstVideoPacketWritten = true;
            }
            else Interlocked.Increment(ref _sentAudioPackets);
            ObserveReconnectDelivery(startsEpoch);
        }
        finally
        {
            Volatile.Write(ref _sendInFlight, 0);
            ReleaseSendPacket(item.Packet);
        }
    }

    /// <summary>
    /// The software frame in the encoder's CPU format with its BGRA and NV12 converters, and the
    /// hardware upload frame; then the packet and the GPU input.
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
}
