using System;
using System.Collections.Generic;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

/// <summary>
/// Акк AAC энкодер для batch экспорта. Сэмплы конвертятся из float PCM → AAC пакеты,
/// кормятся в MP4 muxer через AVIOContext.
/// </summary>
public sealed unsafe class BatchAacEncoder : IDisposable
{
    /// <summary>
    /// AAC packet with real AVPacket PTS/DTS.
    /// </summary>
    public readonly record struct AacPacket(byte[] Data, int Length, long Pts, long Dts);
    private AVCodecContext* _ctx;
    private AVFrame* _frame;
    private AVPacket* _pkt;
    private float[] _accumulator = Array.Empty<float>();
    private int _frameSize;
    private int _sampleRate;
    private int _channels;

    // Pull-based packet queue. SendSamples drains and enqueues — caller pulls via
    // TryGetPacket; no observer/event indirection; the calling pipeline owns ordering.
    private readonly Queue<AacPacket> _packets = new();

    // Ring buffer. AAC needs exactly _frameSize per call, so sub-frame remainders are
    // buffered until a full frame is available.
    // Sliding-index ring avoids the per-Add memmove a List<float>.RemoveRange would do.
    private int _ringHead;
    private int _ringCount;
    private long _curPts;
    private bool _useGlobalHeader = false;

    private bool _initialized;
    private bool _disposed;

    /// <summary>Enable global header (avcc) for AVIOContext streaming (MP4 without codec description)</summary>
    public void EnableGlobalHeader() => _useGlobalHeader = true;

    /// <summary>Инициализирует AAC энкодер.</summary>
    public void Initialize(int sampleRate, int channels, int bitrate)
    {
        _sampleRate = sampleRate;
        _channels = channels;

        AVCodec* codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_AAC);
        if (codec is null)
            throw new InvalidOperationException("AAC encoder not found in FFmpeg");

        _ctx = ffmpeg.avcodec_alloc_context3(codec);
        if (_ctx is null)
            throw new InvalidOperationException("Failed to allocate AAC codec context");

        _ctx->codec_type = AVMediaType.AVMEDIA_TYPE_AUDIO;
        _ctx->sample_rate = _sampleRate;
        _ctx->sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_FLTP; // planar float — mandatory for AAC
        AVChannelLayout ch;
        ch = default;
        ffmpeg.av_channel_layout_default(&ch, _channels);
        _ctx->ch_layout = ch;
        // A bitrate of zero or below falls back to 192000 bps.
        _ctx->bit_rate = bitrate > 0 ? bitrate : 192000;
        // A time base of one sample means PTS advances by _frameSize per frame, e.g. 1024 ticks at
        // 48000 Hz is about 21.3 ms.
        _ctx->time_base = new AVRational { num = 1, den = _sampleRate };

        // For MP4, need to write packets to the muxer which will use AVIOContext
        // Set flags for stream writing
        if (_useGlobalHeader)
            _ctx->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;

        int ret = ffmpeg.avcodec_open2(_ctx, codec, null);
        if (ret < 0)
            throw new InvalidOperationException($"Failed to open AAC encoder: {ret}");

        _frameSize = _ctx->frame_size;
        // Fallback for a context that reports no frame size after opening.
        if (_frameSize <= 0)
            _frameSize = 1024; // AAC fixed frame size

        _frame = ffmpeg.av_frame_alloc();
        _frame->format = (int)AVSampleFormat.AV_SAMPLE_FMT_FLTP;
        _frame->sample_rate = _sampleRate;
        _frame->ch_layout = ch;
        _frame->nb_samples = _frameSize;
        ret = ffmpeg.av_frame_get_buffer(_frame, 0);
        if (ret < 0)
            throw new InvalidOperationException($"Failed to allocate AAC frame buffer: {ret}");

        _pkt = ffmpeg.av_packet_alloc();
        // Accumulator is sized in frames × channels (interleaved). The ring grows lazily if a
        // single SendSamples call needs more room than currently free.
        _accumulator = new float[_frameSize * _channels * 4];
        _ringHead = 0;
        _ringCount = 0;
        _curPts = 0;
        _initialized = true;
    }

    public int FrameSize => _frameSize;
    public int Channels => _channels;
    public AVRational TimeBase => _ctx is null ? new AVRational { num = 1, den = _sampleRate } : _ctx->time_base;

    /// <summary>Copies AAC codec parameters into an AVCodecParameters struct (for muxer).</summary>
    public void CopyCodecParameters(AVCodecParameters* codecpar)
    {
        if (_ctx is null)
            throw new InvalidOperationException("Encoder not initialized");
        ffmpeg.avcodec_parameters_from_context(codecpar, _ctx);
    }

    /// <summary>
    /// Push interleaved float PCM samples. Sub-frame remainders are buffered in the internal
    /// ring so AAC always sees a full _frameSize without padding.
    /// </summary>
    public void SendSamples(ReadOnlySpan<float> interleaved)
    {
        if (!_initialized || _disposed || interleaved.Length == 0) return;

        BufferSamples(interleaved);

        int samplesPerFrame = _frameSize * _channels;
        // Encodes every complete frame in the ring; a remainder smaller than one frame waits for
        // the next call or for Flush.
        while (_ringCount >= samplesPerFrame)
        {
            EncodeOneFrame(_accumulator.AsSpan(_ringHead, samplesPerFrame));
            _ringHead += samplesPerFrame;
            _ringCount -= samplesPerFrame;
        }

        // Compact the ring once the consumed prefix exceeds half the accumulator. Without this
        // the float[] grows monotonically and stale slots at the head hold dead audio.
        if (_ringHead > _accumulator.Length / 2 && _ringCount > 0)
        {
            Array.Copy(_accumulator, _ringHead, _accumulator, 0, _ringCount);
            _ringHead = 0;
        }
        else if (_ringCount == 0)
        {
            _ringHead = 0;
        }
    }

    /// <summary>Append samples to the ring, growing the backing array if needed.</summary>
    private void BufferSamples(ReadOnlySpan<float> samples)
    {
        // New samples always go after the live region; when that would overrun, live samples move
        // to the start of an array twice the required size.
        int writeStart = _ringHead + _ringCount;
        int required = writeStart + samples.Length;
        if (required > _accumulator.Length)
        {
            float[] grown = new float[required * 2];
            if (_ringCount > 0)
                Array.Copy(_accumulator, _ringHead, grown, 0, _ringCount);
            _accumulator = grown;
            _ringHead = 0;
            writeStart = _ringCount;
        }
        samples.CopyTo(_accumulator.AsSpan(writeStart));
        _ringCount += samples.Length;
    }

    private void EncodeOneFrame(ReadOnlySpan<float> interleavedSamples)
    {
        // The encoder may still reference the frame buffer from the previous send, so it is made
        // writable before overwriting.
        ffmpeg.av_frame_make_writable(_frame);
        for (int ch = 0; ch < _channels; ch++)
        {
            float* dst = (float*)_frame->data[(uint)ch];
            if (dst is null) break;
            for (int i = 0; i < _frameSize; i++)
                dst[i] = interleavedSamples[i * _channels + ch];
        }
        // PTS counts samples, so it is assigned before the send and advances even if the send
        // fails.
        _frame->pts = _curPts;
        _curPts += _frameSize;

        int sendRet = ffmpeg.avcodec_send_frame(_ctx, _frame);
        if (sendRet < 0)
        {
            DiagnosticsLogger.Warn("Dubbing", $"AAC-энкод дубляжа: avcodec_send_frame ({sendRet}) — кадр потерян");
            return;
        }

        DrainPackets();
    }

    private void DrainPackets()
    {
        while (true)
        {
            int ret = ffmpeg.avcodec_receive_packet(_ctx, _pkt);
            if (ret < 0)
            {
                // EAGAIN means the encoder needs more input and EOF follows the final drain; both
                // end the loop normally.
                if (ret == FfmpegErrorCodes.Again || ret == ffmpeg.AVERROR_EOF) break;
                DiagnosticsLogger.Warn("Dubbing", $"AAC-энкод дубляжа: avcodec_receive_packet ({ret}) — пакеты потеряны");
                return;
            }
            int size = _pkt->size;
            // Packet data is copied into managed memory because the AVPacket is unreferenced and
            // reused on the next receive.
            byte[] managed = new byte[size];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)_pkt->data, managed, 0, size);
            _packets.Enqueue(new AacPacket(managed, size, _pkt->pts, _pkt->dts));
            ffmpeg.av_packet_unref(_pkt);
        }
    }

    /// <summary>
    /// Flush remaining ring samples through the AVCodec drain. Pads the trailing partial
    /// frame with zero samples, because AAC encoders require a full _frameSize input.
    /// </summary>
    public void Flush()
    {
        if (!_initialized || _disposed) return;

        if (_ringCount > 0)
        {
            int samplesPerFrame = _frameSize * _channels;
            // Compact so the trailing frame starts at _accumulator[0].
            if (_ringHead > 0)
            {
                Array.Copy(_accumulator, _ringHead, _accumulator, 0, _ringCount);
                _ringHead = 0;
            }
            // The trailing partial frame is zero-padded, so the output ends with up to one frame
            // of silence.
            if (_ringCount < samplesPerFrame)
            {
                // Pad to frame size so the encoder has something to chew on.
                if (samplesPerFrame > _accumulator.Length)
                {
                    float[] grown = new float[samplesPerFrame];
                    Array.Copy(_accumulator, grown, _ringCount);
                    _accumulator = grown;
                }
                Array.Clear(_accumulator, _ringCount, samplesPerFrame - _ringCount);
                _ringCount = samplesPerFrame;
            }
            EncodeOneFrame(_accumulator.AsSpan(0, samplesPerFrame));
            _ringHead = 0;
            _ringCount = 0;
        }

        // A null frame enters draining mode; after this the context accepts no more samples, so
        // Flush is for the end of the stream only.
        ffmpeg.avcodec_send_frame(_ctx, null);
        DrainPackets();
    }

    /// <summary>Number of encoded AAC packets waiting to be consumed.</summary>
    public int PendingCount => _packets.Count;

    /// <summary>Try to dequeue the next encoded AAC packet. Returns false when the queue is empty.</summary>
    public bool TryGetPacket(out AacPacket packet) => _packets.TryDequeue(out packet);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Packets not yet pulled are discarded on dispose.
        _packets.Clear();
        if (_frame is not null)
        {
            AVFrame* f = _frame;
            // The free functions take the pointer's address and null it, so local copies are
            // passed and the fields cleared afterwards.
            ffmpeg.av_frame_free(&f);
            _frame = null;
        }
        if (_pkt is not null)
        {
            AVPacket* p = _pkt;
            ffmpeg.av_packet_free(&p);
            _pkt = null;
        }
        if (_ctx is not null)
        {
            AVCodecContext* c = _ctx;
            ffmpeg.avcodec_free_context(&c);
            _ctx = null;
        }
    }
}
