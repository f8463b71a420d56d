/*
 * Gets the DataChannel native WebRTC library loaded early on Windows x64, disposes native WebRTC
 * objects on a dedicated thread, and turns media into raw samples. The bootstrap creates and
 * retires one throwaway peer connection under a lock, and keeps a process-wide Ready or Failed
 * state in static fields. Two FFmpeg-backed decoders turn H.264 access units into BGRA pixels and
 * Opus packets into 48 kHz interleaved stereo floats. Each decoder hands results to its delegate
 * synchronously, in reused buffers. A static RTP reader checks the header and slices out the
 * payload. Each decoder owns its native contexts until an idempotent Dispose frees them.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using DataChannelDotnet.Data;
using DataChannelDotnet.Impl;
using FfmpegPixelFormatCompatibility = CallaVia.Studio.Shared.FFmpeg.FfmpegPixelFormatCompatibility;

namespace CallaVia.Studio.WebRtc;
/// <summary>
/// On Windows x64, loads the DataChannel native library once, before the optional Maxine
/// initialization, so that its native OpenSSL is the one in use. Other platforms skip the probe.
/// </summary>
public static class WebRtcNativeCompatibilityBootstrap
{
    /// <summary>
    /// Uses double-checked locking: a lock-free read of the state, then a second check under the
    /// lock. At most one probe runs. A failure is remembered, and every later call throws a new
    /// wrapper around that same first exception without retrying.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Reliability",
        "CA2008:Do not create tasks without passing a TaskScheduler",
        Justification = "The task is awaited synchronously, remains unobservable outside this synchronous stack, and supports both Task and ValueTask disposal.")]
    public static void EnsureDataChannelLoadedFirst()
    {
        // Other platforms are marked Ready without probing, so IsReady reports true there as well.
        if (!OperatingSystem.IsWindows() ||
            RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            Volatile.Write(ref _state, Ready);
            return;
        }

        if (Volatile.Read(ref _state) == Ready)
        {
            return;
        }

        // The using disposes the scope, which releases the lock. The state is checked again
        // because another thread may have finished the probe while this one waited.
        using var gate = Gate.EnterScope();
        if (_state == Ready)
        {
            return;
        }
        if (_state == Failed)
        {
            throw CreateBootstrapFailure(_failure);
        }

        try
        {
            // This is only reached while the state is still unset, and the state becomes Ready or
            // Failed before the lock is released. ProbeCount therefore never goes above 1.
            Interlocked.Increment(ref _probeCount);
            // Constructing a peer connection is what forces the native library to load. The
            // connection is disposed straight away.
            var probe = new RtcPeerConnection(new RtcPeerConfiguration
            {
                IceServers = new List<string>(),
                ForceMediaTransport = true
            });
            // Blocks until the retirement thread has run Dispose and been joined. Any Dispose
            // exception lands in the catch below and marks the bootstrap Failed.
            WebRtcNativeRetirement.DisposeAsync(probe).GetAwaiter().GetResult();
            Volatile.Write(ref _state, Ready);
        }
        catch (Exception ex)
        {
            _failure = ex;
            Volatile.Write(ref _state, Failed);
            throw CreateBootstrapFailure(ex);
        }
    }

    private static InvalidOperationException CreateBootstrapFailure(Exception? failure) =>
        new("DataChannel native bootstrap failed before optional Maxine initialization. " +
            "The process cannot safely provide both WebRTC and Maxine with the current native " +
            "OpenSSL load order.", failure);

    internal static bool IsReady => Volatile.Read(ref _state) == Ready;
    internal static int ProbeCount => Volatile.Read(ref _probeCount);

    private const int Ready = 1;
    private const int Failed = 2;

    private static readonly Lock Gate = new();
    /// <summary>
    /// 0 means not yet probed, Ready means loaded or skipped, and Failed means the probe threw.
    /// </summary>
    private static int _state;
    private static int _probeCount;
    private static Exception? _failure;
}
/// <summary>
/// Runs an object's Dispose on its own background thread. The returned task completes only after
/// that thread has both signalled and been joined.
/// </summary>
internal static class WebRtcNativeRetirement
{
    internal static Task DisposeAsync(IDisposable owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // Continuations must run asynchronously. If the awaiting continuation ran inline inside
        // TrySetResult, it would be on the retirement thread and would then call Join on itself,
        // which never returns.
        var exited = new TaskCompletionSource<Exception?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            Exception? failure = null;
            // The exception is captured rather than left unhandled, because an unhandled exception
            // on a raw thread would end the process.
            try { owner.Dispose(); }
            catch (Exception ex) { failure = ex; }
            finally { exited.TrySetResult(failure); }
        })
        {
            // A background thread does not keep the process alive if Dispose hangs.
            IsBackground = true,
            Name = "WebRTC native retirement"
        };
        thread.Start();
        return JoinAsync(thread, exited.Task);
    }

    private static async Task JoinAsync(Thread thread, Task<Exception?> exited)
    {
        // The signal arrives before the thread has fully ended, so Join is still needed after it.
        var exitFailure = await exited.ConfigureAwait(false);
        Exception? joinFailure = null;
        // Join is retried after each interruption until the thread has exited. Only the first
        // interruption is kept.
        while (true)
        {
            try
            {
                thread.Join();
                break;
            }
            catch (ThreadInterruptedException ex)
            {
                joinFailure ??= ex;
            }
        }

        // When both the dispose and the join failed, both are reported together. A single failure
        // is rethrown with its original stack trace.
        if (exitFailure is not null && joinFailure is not null)
        {
            throw new AggregateException(
                "Native WebRTC retirement and thread join failed.",
                exitFailure,
                joinFailure);
        }
        if (exitFailure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exitFailure).Throw();
        }
        if (joinFailure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(joinFailure).Throw();
        }
    }
}


/// <summary>
/// Decodes H.264 access units with FFmpeg and converts every decoded frame to BGRA. Each frame goes
/// to the publish delegate before Decode returns. The delegate receives a span over a buffer that
/// is reused, so it must copy the pixels if it keeps them past the call.
/// </summary>
internal sealed unsafe class WebRtcH264Decoder : IDisposable
{
    private readonly DecodedVideoHandler _publish;
    /// <summary>
    /// Native codec, frame and scaler pointers are owned by this instance. Dispose frees them and
    /// sets them to null.
    /// </summary>
    private FFmpeg.AutoGen.AVCodecContext* _codec;
    private FFmpeg.AutoGen.AVFrame* _frame;
    private FFmpeg.AutoGen.SwsContext* _sws;
    /// <summary>
    /// Describes the frame shape and colour the current scaler was built for. Any change to it
    /// forces a rebuild.
    /// </summary>
    private ConversionKey _conversionKey;
    private int _disposed;
    /// <summary>
    /// Counts every diagnostic attempt and is never reset, so subscribers only see the first 8
    /// messages.
    /// </summary>
    private int _diagnosticCount;
    /// <summary>
    /// The 256 KiB starting size grows as needed. FFmpeg requires zeroed padding bytes after the
    /// input data, so the buffer is always larger than the payload.
    /// </summary>
    private byte[] _packet = new byte[FFmpeg.AutoGen.ffmpeg.AV_INPUT_BUFFER_PADDING_SIZE + 262144];
    private byte[] _bgra = Array.Empty<byte>();

    public WebRtcH264Decoder(DecodedVideoHandler publish)
    {
        _publish = publish;
        var codec = FFmpeg.AutoGen.ffmpeg.avcodec_find_decoder(FFmpeg.AutoGen.AVCodecID.AV_CODEC_ID_H264);
        if (codec == null)
        {
            throw new InvalidOperationException("FFmpeg H.264 decoder is unavailable.");
        }

        _codec = FFmpeg.AutoGen.ffmpeg.avcodec_alloc_context3(codec);
        if (_codec == null)
        {
            throw new InvalidOperationException("FFmpeg H.264 context allocation failed.");
        }
        // Uses up to four decoder threads. For example, an 8-core machine gets 4 threads and a
        // 2-core machine gets 2.
        _codec->thread_count = Math.Min(Environment.ProcessorCount, 4);
        _codec->thread_type = FFmpeg.AutoGen.ffmpeg.FF_THREAD_FRAME | FFmpeg.AutoGen.ffmpeg.FF_THREAD_SLICE;
        if (FFmpeg.AutoGen.ffmpeg.avcodec_open2(_codec, codec, null) < 0)
        {
            // Frees the already-allocated context before throwing. A failed context allocation
            // above has nothing to free, so it throws directly.
            Dispose();
            throw new InvalidOperationException("FFmpeg H.264 decoder initialization failed.");
        }

        _frame = FFmpeg.AutoGen.ffmpeg.av_frame_alloc();
        if (_frame == null)
        {
            Dispose();
            throw new InvalidOperationException("FFmpeg video frame allocation failed.");
        }
    }

    public event Action<string>? Diagnostic;

    /// <summary>
    /// The timestamp becomes the packet pts. A send error drops this access unit after a capped
    /// diagnostic. Decoded frames are then drained until the decoder asks for more input.
    /// </summary>
    public void Decode(ReadOnlySpan<byte> accessUnit, uint timestamp)
    {
        if (_disposed != 0 || accessUnit.IsEmpty)
        {
            return;
        }

        EnsurePacketCapacity(accessUnit.Length);
        accessUnit.CopyTo(_packet);
        // Zeroes exactly AV_INPUT_BUFFER_PADDING_SIZE bytes after the copied data.
        // EnsurePacketCapacity guarantees that room exists.
        var padding = _packet.AsSpan(accessUnit.Length, FFmpeg.AutoGen.ffmpeg.AV_INPUT_BUFFER_PADDING_SIZE);
        padding.Clear();
        // The pin keeps the managed buffer from moving while FFmpeg reads through the raw pointer.
        fixed (byte* input = _packet)
        {
            var packet = new FFmpeg.AutoGen.AVPacket
            {
                data = input,
                size = accessUnit.Length,
                pts = timestamp
            };
            var sendStatus = FFmpeg.AutoGen.ffmpeg.avcodec_send_packet(_codec, &packet);
            if (sendStatus < 0)
            {
                PublishDiagnostic($"h264-send-error: {DescribeError(sendStatus)}");
                return;
            }

            while (true)
            {
                var status = FFmpeg.AutoGen.ffmpeg.avcodec_receive_frame(_codec, _frame);
                // Again means the decoder needs more input and EOF means it is drained. Neither is
                // treated as an error.
                if (status == CallaVia.Studio.Shared.FfmpegErrorCodes.Again ||
                    status == FFmpeg.AutoGen.ffmpeg.AVERROR_EOF)
                {
                    break;
                }
                if (status < 0)
                {
                    PublishDiagnostic($"h264-receive-error: {DescribeError(status)}");
                    break;
                }

                try
                {
                    PublishFrame();
                }
                finally
                {
                    // The frame is unreferenced even if publishing throws, so it can be reused on
                    // the next receive.
                    FFmpeg.AutoGen.ffmpeg.av_frame_unref(_frame);
                }
            }
        }
    }

    private void PublishDiagnostic(string message)
    {
        if (Interlocked.Increment(ref _diagnosticCount) <= 8)
        {
            Diagnostic?.Invoke(message);
        }
    }

    /// <summary>
    /// Produces the FFmpeg message followed by the numeric code in parentheses. If av_strerror
    /// cannot describe the code, only the invariant-culture number is returned.
    /// </summary>
    private static unsafe string DescribeError(int error)
    {
        var buffer = stackalloc byte[256];
        return FFmpeg.AutoGen.ffmpeg.av_strerror(error, buffer, 256) >= 0
            ? $"{Marshal.PtrToStringUTF8((nint)buffer) ?? "unknown"} ({error})"
            : error.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Frames without a positive size are skipped. For example, a 1280x720 frame has a stride of
    /// 5120 bytes and needs 3,686,400 bytes. The output buffer only ever grows.
    /// </summary>
    private void PublishFrame()
    {
        var width = _frame->width;
        var height = _frame->height;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Checked arithmetic turns impossibly large dimensions into an OverflowException instead
        // of a wrapped size.
        var stride = checked(width * 4);
        var required = checked(stride * height);
        if (_bgra.Length < required)
        {
            _bgra = new byte[required];
        }

        EnsureConversion(width, height);
        fixed (byte* output = _bgra)
        {
            FFmpeg.AutoGen.byte_ptrArray4 destination = default;
            FFmpeg.AutoGen.int_array4 destinationStride = default;
            destination[0] = output;
            destinationStride[0] = stride;
            var rows = FFmpeg.AutoGen.ffmpeg.sws_scale(
                _sws,
                _frame->data,
                _frame->linesize,
                0,
                height,
                destination,
                destinationStride);
            // A partial conversion throws, and the exception leaves Decode after the frame has
            // been unreferenced.
            if (rows != height)
            {
                throw new InvalidOperationException($"FFmpeg H.264 color conversion failed: {rows} rows.");
            }

            _publish(_bgra.AsSpan(0, required), width, height, stride);
        }
    }

    /// <summary>
    /// Reuses the scaler while the width, height, pixel format, colour matrix and range all stay
    /// the same. Otherwise it builds and configures a new one before releasing the old.
    /// </summary>
    private void EnsureConversion(int width, int height)
    {
        var format = (FFmpeg.AutoGen.AVPixelFormat)_frame->format;
        var key = new ConversionKey(width, height, format, _frame->colorspace, _frame->color_range);
        if (_sws != null && key == _conversionKey)
        {
            return;
        }

        // BT.470BG and SMPTE 170M map to swscale's default BT.601 coefficients. Unspecified and
        // any unlisted matrix fall back to BT.709.
        var matrix = key.Matrix switch
        {
            FFmpeg.AutoGen.AVColorSpace.AVCOL_SPC_BT470BG or
            FFmpeg.AutoGen.AVColorSpace.AVCOL_SPC_SMPTE170M => FFmpeg.AutoGen.ffmpeg.SWS_CS_DEFAULT,
            FFmpeg.AutoGen.AVColorSpace.AVCOL_SPC_BT709 or
            FFmpeg.AutoGen.AVColorSpace.AVCOL_SPC_UNSPECIFIED => FFmpeg.AutoGen.ffmpeg.SWS_CS_ITU709,
            FFmpeg.AutoGen.AVColorSpace.AVCOL_SPC_FCC => FFmpeg.AutoGen.ffmpeg.SWS_CS_FCC,
            FFmpeg.AutoGen.AVColorSpace.AVCOL_SPC_SMPTE240M => FFmpeg.AutoGen.ffmpeg.SWS_CS_SMPTE240M,
            FFmpeg.AutoGen.AVColorSpace.AVCOL_SPC_BT2020_CL or
            FFmpeg.AutoGen.AVColorSpace.AVCOL_SPC_BT2020_NCL => FFmpeg.AutoGen.ffmpeg.SWS_CS_BT2020,
            _ => FFmpeg.AutoGen.ffmpeg.SWS_CS_ITU709
        };
        // The normalized format is what the scaler reads. The raw format is kept for range
        // inference, where a changed format counts as full range.
        var sourceFormat = FfmpegPixelFormatCompatibility.NormalizeDeprecatedFullRangeAlias(format);
        var descriptor = FFmpeg.AutoGen.ffmpeg.av_pix_fmt_desc_get(format);
        // An explicit JPEG range means full and MPEG means limited. For an unspecified range: a
        // normalized alias or an RGB format gives full, and any other format, or one without a
        // descriptor, gives limited. For example, yuv420p with an unspecified range gives 0.
        var sourceFullRange = key.Range == FFmpeg.AutoGen.AVColorRange.AVCOL_RANGE_JPEG
            ? 1
            : key.Range == FFmpeg.AutoGen.AVColorRange.AVCOL_RANGE_MPEG
                ? 0
                : sourceFormat == format && (
                    descriptor == null ||
                    (descriptor->flags &
                    FFmpeg.AutoGen.ffmpeg.AV_PIX_FMT_FLAG_RGB) == 0)
                    ? 0
                    : 1;
        // Source and destination sizes match, so the scaler only converts colour. The bilinear
        // flag has no resizing to do.
        var sws = FFmpeg.AutoGen.ffmpeg.sws_getContext(
            width,
            height,
            sourceFormat,
            width,
            height,
            FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_BGRA,
            FFmpeg.AutoGen.ffmpeg.SWS_BILINEAR,
            null,
            null,
            null);
        if (sws == null)
        {
            throw new InvalidOperationException("FFmpeg H.264 color converter allocation failed.");
        }
        // The same coefficient table is passed for source and destination. The output is full
        // range, with brightness 0 and contrast and saturation at 1.0 in 16.16 fixed point.
        var coefficients = FFmpeg.AutoGen.ffmpeg.sws_getCoefficients(matrix);
        FFmpeg.AutoGen.int_array4 tables = new()
        {
            [0] = coefficients[0],
            [1] = coefficients[1],
            [2] = coefficients[2],
            [3] = coefficients[3]
        };
        if (FFmpeg.AutoGen.ffmpeg.sws_setColorspaceDetails(
                sws,
                ref tables,
                sourceFullRange,
                ref tables,
                1,
                0,
                1 << 16,
                1 << 16) < 0)
        {
            // Only the new context is freed here. The previous scaler and key stay in place for
            // the next attempt.
            FFmpeg.AutoGen.ffmpeg.sws_freeContext(sws);
            throw new InvalidOperationException("FFmpeg H.264 color interpretation failed.");
        }
        if (_sws != null)
        {
            FFmpeg.AutoGen.ffmpeg.sws_freeContext(_sws);
        }
        _sws = sws;
        _conversionKey = key;
        PublishDiagnostic(
            $"h264-color: matrix={_frame->colorspace}, range={_frame->color_range}, " +
            $"primaries={_frame->color_primaries}, transfer={_frame->color_trc}, format={format}");
    }

    /// <summary>
    /// Grows to at least double the current size. For example, a 256 KiB buffer that is too small
    /// becomes 512 KiB, unless the payload needs even more.
    /// </summary>
    private void EnsurePacketCapacity(int length)
    {
        var required = checked(length + FFmpeg.AutoGen.ffmpeg.AV_INPUT_BUFFER_PADDING_SIZE);
        if (_packet.Length < required)
        {
            Array.Resize(ref _packet, Math.Max(required, _packet.Length * 2));
        }
    }

    /// <summary>
    /// The interlocked flag makes Dispose run once. Each pointer is moved to a local because
    /// FFmpeg's free functions take its address and null it. Decode returns early afterwards.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        if (_sws != null)
        {
            FFmpeg.AutoGen.ffmpeg.sws_freeContext(_sws);
        }
        _sws = null;
        var frame = _frame;
        _frame = null;
        if (frame != null)
        {
            FFmpeg.AutoGen.ffmpeg.av_frame_free(&frame);
        }
        var codec = _codec;
        _codec = null;
        if (codec != null)
        {
            FFmpeg.AutoGen.ffmpeg.avcodec_free_context(&codec);
        }
    }

    /// <summary>
    /// Record-struct value equality is what lets EnsureConversion compare the whole key with a
    /// single ==.
    /// </summary>
    private readonly record struct ConversionKey(
        int Width,
        int Height,
        FFmpeg.AutoGen.AVPixelFormat Format,
        FFmpeg.AutoGen.AVColorSpace Matrix,
        FFmpeg.AutoGen.AVColorRange Range);
}


internal sealed unsafe class WebRtcOpusDecoder : IDisposable
{
    private readonly DecodedAudioHandler _publish;
    private FFmpeg.AutoGen.AVCodecContext* _codec;
    private FFmpeg.AutoGen.AVFrame* _frame;
    private FFmpeg.AutoGen.SwrContext* _swr;
    private float[] _samples = Array.Empty<float>();
    private int _disposed;

    /// <summary>Opens FFmpeg's Opus decoder and a resampler to 48 kHz interleaved stereo float.</summary>
    public WebRtcOpusDecoder(DecodedAudioHandler publish)
    {
        _publish = publish;
        var codec = FFmpeg.AutoGen.ffmpeg.avcodec_find_decoder(FFmpeg.AutoGen.AVCodecID.AV_CODEC_ID_OPUS);
        if (codec == null)
        {
            throw new InvalidOperationException("FFmpeg Opus decoder is unavailable.");
        }

        _codec = FFmpeg.AutoGen.ffmpeg.avcodec_alloc_context3(codec);
        if (_codec == null)
        {
            throw new InvalidOperationException("FFmpeg Opus context allocation failed.");
        }
        // A 48 kHz stereo layout is set before opening so the context has those parameters.
        _codec->sample_rate = 48_000;
        FFmpeg.AutoGen.ffmpeg.av_channel_layout_default(&_codec->ch_layout, 2);
        if (FFmpeg.AutoGen.ffmpeg.avcodec_open2(_codec, codec, null) < 0)
        {
            Dispose();
            throw new InvalidOperationException("FFmpeg Opus decoder initialization failed.");
        }

        _frame = FFmpeg.AutoGen.ffmpeg.av_frame_alloc();
        FFmpeg.AutoGen.AVChannelLayout stereo;
        FFmpeg.AutoGen.ffmpeg.av_channel_layout_default(&stereo, 2);
        FFmpeg.AutoGen.SwrContext* swr = null;
        // The resampler converts from whatever layout, sample format and rate the opened decoder
        // reports to 48 kHz stereo float. Any failure frees the partial resampler and all earlier
        // allocations before throwing.
        if (_frame == null ||
            FFmpeg.AutoGen.ffmpeg.swr_alloc_set_opts2(&swr, &stereo, FFmpeg.AutoGen.AVSampleFormat.AV_SAMPLE_FMT_FLT, 48_000,
                &_codec->ch_layout, _codec->sample_fmt, _codec->sample_rate, 0, null) < 0 ||
            FFmpeg.AutoGen.ffmpeg.swr_init(swr) < 0)
        {
            if (swr != null) FFmpeg.AutoGen.ffmpeg.swr_free(&swr);
            Dispose();
            throw new InvalidOperationException("FFmpeg Opus resampler initialization failed.");
        }
        _swr = swr;
    }

    public void Decode(ReadOnlySpan<byte> payload)
    {
        // Decoding is skipped after disposal, which frees the frame and resampler.
        if (_disposed != 0 || payload.IsEmpty || _frame == null || _swr == null)
        {
            return;
        }

        fixed (byte* input = &payload.GetPinnableReference())
        {
            var packet = new FFmpeg.AutoGen.AVPacket { data = input, size = payload.Length };
            // A rejected packet is dropped silently, unlike the H.264 path.
            if (FFmpeg.AutoGen.ffmpeg.avcodec_send_packet(_codec, &packet) < 0)
            {
                return;
            }
            while (FFmpeg.AutoGen.ffmpeg.avcodec_receive_frame(_codec, _frame) >= 0)
            {
                ConvertAndPublish();
                FFmpeg.AutoGen.ffmpeg.av_frame_unref(_frame);
            }
        }
    }

    private void ConvertAndPublish()
    {
        // Output capacity covers the samples the resampler already holds plus the new ones,
        // rescaled to 48 kHz and rounded up. For example, with no delay, 960 input samples at 48
        // kHz give 960 frames, which means 1920 floats.
        var maxFrames = Math.Max(_frame->nb_samples,
            (int)FFmpeg.AutoGen.ffmpeg.av_rescale_rnd(
                FFmpeg.AutoGen.ffmpeg.swr_get_delay(_swr, _codec->sample_rate) + _frame->nb_samples,
                48_000,
                _codec->sample_rate,
                FFmpeg.AutoGen.AVRounding.AV_ROUND_UP));
        // Stereo output is interleaved, so each frame takes two floats.
        var required = checked(maxFrames * 2);
        if (_samples.Length < required)
        {
            Array.Resize(ref _samples, required);
        }
        fixed (float* output = _samples)
        {
            byte* destination = (byte*)output;
            var converted = FFmpeg.AutoGen.ffmpeg.swr_convert(_swr, &destination, maxFrames,
                _frame->extended_data, _frame->nb_samples);
            if (converted > 0)
            {
                // Only the frames actually converted are published. The span covers the reused
                // sample buffer and is overwritten by the next frame.
                _publish(_samples.AsSpan(0, converted * 2));
            }
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        var swr = _swr; _swr = null; if (swr != null) FFmpeg.AutoGen.ffmpeg.swr_free(&swr);
        var frame = _frame; _frame = null; if (frame != null) FFmpeg.AutoGen.ffmpeg.av_frame_free(&frame);
        var codec = _codec; _codec = null; if (codec != null) FFmpeg.AutoGen.ffmpeg.avcodec_free_context(&codec);
    }
}

internal static class RtpPayloadReader
{
    /// <summary>
    /// Requires RTP version 2 in the top two bits. A second byte in 192–223 falls in the RTCP
    /// packet-type range, so multiplexed RTCP is rejected. The marker bit is masked off, so for
    /// example 0xE0 matches payload type 96.
    /// </summary>
    public static bool HasPayloadType(ReadOnlySpan<byte> packet, byte expectedPayloadType)
    {
        if (packet.Length < 2 || (packet[0] >> 6) != 2)
        {
            return false;
        }
        var rawPayloadType = packet[1];
        if (rawPayloadType >= 192 && rawPayloadType <= 223)
        {
            return false;
        }
        return (rawPayloadType & 0x7f) == expectedPayloadType;
    }

    public static bool TryRead(ReadOnlySpan<byte> packet, byte expectedPayloadType, out ReadOnlySpan<byte> payload)
    {
        payload = default;
        if (packet.Length < 12 || !HasPayloadType(packet, expectedPayloadType))
        {
            return false;
        }

        // The header is 12 fixed bytes plus four bytes per CSRC, using the count in the low
        // nibble. With no CSRCs the payload search starts at byte 12.
        var offset = 12 + ((packet[0] & 0x0f) * 4);
        if (offset > packet.Length)
        {
            return false;
        }
        // With the extension bit set, a 4-byte extension header follows, whose last two bytes give
        // the length in 32-bit words. For example, 0x90 with a length of 1 moves the offset from
        // 12 to 20.
        if ((packet[0] & 0x10) != 0)
        {
            if (offset + 4 > packet.Length)
            {
                return false;
            }
            var extensionWords = (packet[offset + 2] << 8) | packet[offset + 3];
            offset = checked(offset + 4 + (extensionWords * 4));
            if (offset > packet.Length)
            {
                return false;
            }
        }
        // With the padding bit set, the last byte gives how many trailing bytes to drop. The
        // payload may end up empty, but it is never negative.
        var padding = (packet[0] & 0x20) == 0 ? 0 : packet[^1];
        if (padding > packet.Length - offset)
        {
            return false;
        }
        payload = packet.Slice(offset, packet.Length - offset - padding);
        return true;
    }
}
/// <summary>
/// Carries a pixel buffer together with its width, height and row stride in bytes.
/// </summary>
public sealed record WebRtcPlaceholderFrame(byte[] Pixels, int Width, int Height, int Stride);
