/*
 * Encodes a run of CPU-side BGRA frames into an H.264 MP4 through FFmpeg's libopenh264 encoder,
 * writing to an empty file the caller supplies. The constructor builds the native pipeline (muxer,
 * codec, stream, frame, packet, swscale converter and custom AVIO writer) and writes the MP4
 * header. If any step fails, it disposes whatever was already built. Frames then go to
 * EncodeCpuFrame with consecutive indices from zero: each is converted to YUV420P and handed to
 * AvcodecVideoIoMachine, which calls PublishPacket for produced packets and FrameAccepted for
 * accepted frames. Complete drains the encoder and writes the trailer, and any failure sets
 * _faulted so that later EncodeCpuFrame or Complete calls throw.
 */
using System;
using System.IO;
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.FFmpeg.Components;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

public sealed class FfmpegBatchVideoEncoder : IDisposable
{
    private unsafe AVFormatContext* _format;
    private unsafe AVCodecContext* _codec;
    private unsafe AVStream* _stream;
    private unsafe AVFrame* _frame;
    private unsafe AVPacket* _packet;
    private unsafe SwsContext* _converter;
    private RetainedFileAvioContext? _io;
    /// <summary>
    /// These method-group delegates are created once in the constructor, so each frame reuses them
    /// instead of allocating new ones per SendFrame call.
    /// </summary>
    private readonly Action _publish;
    private readonly Action _accepted;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Counts the frames the encoder has accepted, and is also the index the next EncodeCpuFrame
    /// call must pass.
    /// </summary>
    private long _frames;
    private bool _finished;
    /// <summary>
    /// Any failure while encoding or completing sets this, and together with _finished it makes
    /// EnsureActive reject further work.
    /// </summary>
    private bool _faulted;
    private bool _disposed;

    public unsafe FfmpegBatchVideoEncoder(FileStream output, int width, int height, int fps)
    {
        ArgumentNullException.ThrowIfNull(output);
        // The file must be readable, writable, seekable and empty at position zero, so a stream
        // that already holds data or was opened write-only is rejected before any native
        // allocation.
        if (!output.CanRead || !output.CanWrite || !output.CanSeek || output.Position != 0 || output.Length != 0)
        {
            throw new ArgumentException(
                "Batch video requires a retained empty readable/writable seekable output file.",
                nameof(output));
        }

        // Width and height must be even because YUV420P stores chroma at half resolution in both
        // directions; 1920x1080 at 60 fps is the largest accepted setup.
        if (width < 16 || width > 1920
            || height < 16 || height > 1080
            || (width & 1) != 0 || (height & 1) != 0
            || fps < 1 || fps > 60)
        {
            throw new ArgumentOutOfRangeException(nameof(width),
                "Video requires even dimensions 16..1920 by 16..1080 and fps 1..60.");
        }

        _width = width;
        _height = height;
        _publish = PublishPacket;
        _accepted = FrameAccepted;
        try
        {
            FFmpegInit.Initialise();
            AVFormatContext* format = null;
            Check(ffmpeg.avformat_alloc_output_context2(&format, null, "mp4", null), "allocate MP4 muxer");
            _format = format;
            if (_format == null || _format->oformat == null)
            {
                throw new InvalidOperationException("MP4 muxer is unavailable.");
            }

            AVCodec* encoder = ffmpeg.avcodec_find_encoder_by_name("libopenh264");
            if (encoder == null)
            {
                throw new NotSupportedException("Packaged libopenh264 encoder is unavailable.");
            }

            _codec = ffmpeg.avcodec_alloc_context3(encoder);
            if (_codec == null)
            {
                throw new InvalidOperationException("Video codec allocation failed.");
            }

            _codec->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
            _codec->width = width;
            _codec->height = height;
            _codec->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
            // With a time base of 1/fps, a frame's pts equals its index: at 30 fps, frame 90 has
            // pts 90 and starts at 3 seconds.
            _codec->time_base = new AVRational { num = 1, den = fps };
            _codec->framerate = new AVRational { num = fps, den = 1 };
            // A keyframe comes every two seconds of frames (60 at 30 fps), and with no B-frames
            // the encoder never reorders frames.
            _codec->gop_size = fps * 2;
            _codec->max_b_frames = 0;
            // When the muxer declares AVFMT_GLOBALHEADER, the codec must put its sequence headers
            // in extradata, which avcodec_parameters_from_context then copies to the stream.
            if ((_format->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
            {
                _codec->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            }

            SoftwareYuvColorContract.SdrBt709Limited.Apply(_codec);
            FfmpegSoftwareRecordingOptions.Configure(_codec, "libopenh264", 24, 0);
            Check(ffmpeg.avcodec_open2(_codec, encoder, null), "open libopenh264");
            _stream = ffmpeg.avformat_new_stream(_format, null);
            if (_stream == null)
            {
                throw new InvalidOperationException("MP4 video stream allocation failed.");
            }

            // The muxer may replace the stream time base during avformat_write_header, which is
            // why PublishPacket rescales every packet.
            _stream->time_base = _codec->time_base;
            _stream->avg_frame_rate = _codec->framerate;
            Check(ffmpeg.avcodec_parameters_from_context(_stream->codecpar, _codec), "copy video parameters");
            _frame = ffmpeg.av_frame_alloc();
            _packet = ffmpeg.av_packet_alloc();
            if (_frame == null || _packet == null)
            {
                throw new InvalidOperationException("Video frame/packet allocation failed.");
            }

            // Width, height and format must be set before av_frame_get_buffer allocates the
            // reusable frame's 32-byte-aligned planes.
            _frame->width = width;
            _frame->height = height;
            _frame->format = (int)AVPixelFormat.AV_PIX_FMT_YUV420P;
            SoftwareYuvColorContract.SdrBt709Limited.Apply(_frame);
            Check(ffmpeg.av_frame_get_buffer(_frame, 32), "allocate video pixels");
            // The converter keeps the same dimensions on both sides, so it changes only pixel
            // layout and colour representation.
            _converter = ffmpeg.sws_getContext(
                width,
                height,
                AVPixelFormat.AV_PIX_FMT_BGRA,
                width,
                height,
                AVPixelFormat.AV_PIX_FMT_YUV420P,
                ffmpeg.SWS_FAST_BILINEAR,
                null,
                null,
                null);
            if (_converter == null)
            {
                throw new InvalidOperationException("BGRA conversion allocation failed.");
            }

            SoftwareYuvColorContract.SdrBt709Limited.ConfigureSws(_converter);
            // libavformat writes through the AVIO context owned by _io, and AVFMT_FLAG_CUSTOM_IO
            // marks pb as caller-provided so the library does not open or close a file itself.
            _io = RetainedFileAvioContext.CreateWriter(output, true);
            _format->pb = _io.Context;
            _format->flags |= ffmpeg.AVFMT_FLAG_CUSTOM_IO;
            Check(ffmpeg.avformat_write_header(_format, null), "write MP4 header");
        }
        catch
        {
            // Dispose tolerates null fields, so it releases only what the failed step had already
            // allocated before the exception is rethrown.
            Dispose();
            throw;
        }
    }

    public long FrameCount => _frames;

    public unsafe void EncodeCpuFrame(ReadOnlySpan<byte> bgra, int stride, long frameIndex)
    {
        EnsureActive();
        // _frames advances only when the encoder accepts a frame, so indices must run 0, 1, 2 and
        // so on; repeating or skipping one throws.
        if (frameIndex != _frames)
        {
            throw new ArgumentOutOfRangeException(nameof(frameIndex),
                "Frames must be submitted consecutively from zero.");
        }

        // Rows are stride bytes apart but the last row needs only width*4 bytes, so a 16x16 frame
        // with stride 64 needs 64*15+64 = 1024 bytes. The checked arithmetic throws on overflow
        // instead of wrapping.
        if (stride < checked(_width * 4)
            || bgra.Length < checked((long)stride * (_height - 1) + _width * 4))
        {
            throw new ArgumentException("BGRA stride or buffer is smaller than the configured frame.",
                nameof(bgra));
        }

        try
        {
            // The encoder may still reference the frame's buffers from the previous send, so
            // av_frame_make_writable gives the frame exclusive buffers before they are
            // overwritten.
            Check(ffmpeg.av_frame_make_writable(_frame), "make video frame writable");
            fixed (byte* source = &bgra.GetPinnableReference())
            {
                // BGRA is a single packed plane, so only entry 0 of the source pointer and stride
                // arrays is filled.
                byte_ptrArray4 sourceData = default;
                sourceData[0] = source;
                int_array4 sourceStride = default;
                sourceStride[0] = stride;
                int converted = ffmpeg.sws_scale(
                    _converter,
                    (byte*[])sourceData,
                    (int[])sourceStride,
                    0,
                    _height,
                    (byte*[])_frame->data,
                    (int[])_frame->linesize);
                // sws_scale returns the number of output rows written: a negative value is an
                // error, and anything short of _height leaves part of the picture unconverted.
                Check(converted, "convert BGRA frame");
                if (converted != _height)
                {
                    throw new InvalidOperationException("BGRA conversion returned an incomplete frame.");
                }
            }

            _frame->pts = frameIndex;
            // The duration is one tick of the 1/fps time base, so frames are back to back.
            _frame->duration = 1;
            AvcodecVideoIoMachine.SendFrame(_codec, _frame, _packet, _publish, _accepted);
        }
        catch
        {
            // The fault flag stops later frames or Complete from running on a pipeline left in an
            // unknown state, while the exception still reaches the caller.
            _faulted = true;
            throw;
        }
    }

    public unsafe void Complete()
    {
        EnsureActive();
        // Complete refuses to finalise an MP4 that has no frames.
        if (_frames == 0)
        {
            throw new InvalidOperationException("An empty video cannot be finalized.");
        }

        try
        {
            // Flush drains packets the encoder still holds and publishes each through
            // PublishPacket before the trailer is written.
            AvcodecVideoIoMachine.Flush(_codec, _packet, _publish);
            Check(ffmpeg.av_write_trailer(_format), "write MP4 trailer");
            // After the trailer, the writer is flushed to disk and the AVIO error field is checked
            // so that a deferred write failure surfaces here.
            _io!.FlushToDisk();
            Check(_format->pb->error, "flush MP4 output");
            _finished = true;
        }
        catch
        {
            _faulted = true;
            throw;
        }
    }

    private unsafe void PublishPacket()
    {
        try
        {
            _packet->stream_index = _stream->index;
            // Packets leave the encoder in the codec time base of 1/fps and are converted here to
            // the time base the muxer chose for the stream.
            ffmpeg.av_packet_rescale_ts(_packet, _codec->time_base, _stream->time_base);
            Check(ffmpeg.av_interleaved_write_frame(_format, _packet), "write MP4 packet");
        }
        finally
        {
            // Unreferencing in finally leaves the shared packet empty for the next receive even
            // when the write throws.
            ffmpeg.av_packet_unref(_packet);
        }
    }

    private void FrameAccepted() => _frames++;

    private void EnsureActive()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished || _faulted)
        {
            throw new InvalidOperationException("Encoder is already completed or faulted.");
        }
    }

    private void Check(int result, string operation)
    {
        // _io is consulted before the return code, so whatever it throws takes the place of the
        // generic FFmpeg error.
        _io?.ThrowIfCallbackFailed();
        if (result < 0)
        {
            throw new InvalidOperationException($"{operation}: FFmpeg error {result}.");
        }
    }

    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so that any repeated Dispose call returns at once.
        _disposed = true;
        if (_format != null)
        {
            // Clearing pb before freeing the format context leaves the AVIO context to _io, which
            // disposes it on the next line.
            _format->pb = null;
            ffmpeg.avformat_free_context(_format);
            _format = null;
        }
        _io?.Dispose();
        _io = null;
        if (_converter != null)
        {
            ffmpeg.sws_freeContext(_converter);
            _converter = null;
        }
        if (_frame != null)
        {
            var frame = _frame;
            ffmpeg.av_frame_free(&frame);
            _frame = null;
        }
        if (_packet != null)
        {
            var packet = _packet;
            ffmpeg.av_packet_free(&packet);
            _packet = null;
        }
        if (_codec != null)
        {
            var codec = _codec;
            ffmpeg.avcodec_free_context(&codec);
            _codec = null;
        }
    }
}
