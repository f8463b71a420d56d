/*
 * Decodes the demuxer's video packets on a background task and converts frames into BGRA bitmaps
 * with a cached scaler context. The loop holds off while the video clock already queues more than
 * 60 frames and frees each packet after decoding. At end of stream, it sends a null packet so the
 * codec releases the frames it still holds. Dispose stops the loop and then frees the scaler.
 */
using System.Collections.Concurrent;
using FFmpeg.AutoGen;
using SkiaSharp;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Video decoder that decodes packets and converts to SkiaSharp BGRA8888 frames.
/// </summary>
public partial class VideoDecoder : IDisposable
{
    private readonly Demuxer _demuxer;
    private readonly BlockingCollection<IntPtr> _queue;
    private readonly IVideoClock _videoClock;
    private Task? _task;
    private CancellationTokenSource? _cts;
    private bool _disposed;

    public event Action<DecodedVideoFrame>? VideoFrameDecoded;

    // Scaler for converting to BGRA format
    private unsafe SwsContext* _sws = null;

    public VideoDecoder(Demuxer d, IVideoClock videoClock)
    {
        _demuxer = d;
        _queue = d.VideoPackets;
        _videoClock = videoClock;
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        _task = Task.Run(() => DecodeLoop(_cts.Token));
    }

    public void Stop()
    {
        if (_cts == null) return;
        _cts.Cancel();
        // Waits with no time limit, unlike the audio decoder, and ignores exceptions from the
        // task.
        try { _task?.Wait(); } catch { }
    }

    private unsafe void DecodeLoop(CancellationToken token)
    {
        var frame = ffmpeg.av_frame_alloc();

        while (!_queue.IsCompleted && !token.IsCancellationRequested)
        {
            // Back-pressure
            if (_videoClock.FrameCount > 60)
            {
                // Leaves packets in the demuxer's queue until the clock holds 60 frames or fewer,
                // half its 120-frame cap.
                Thread.Sleep(10);
                continue;
            }

            IntPtr packetPtr;
            try { packetPtr = _queue.Take(token); }
            catch { break; }

            var packet = (AVPacket*)packetPtr;
            DecodePacket(packet, frame);
            ffmpeg.av_packet_free(&packet);
        }

        // At the end of the stream, a null packet drains the frames the decoder still holds.
        if (_queue.IsCompleted && !token.IsCancellationRequested)
            DecodePacket(null, frame);

        ffmpeg.av_frame_free(&frame);
    }

    /// <summary>
    /// Returns a new bitmap that the caller owns. Source and destination sizes match, so only the
    /// pixel format changes, and the cached context is reused while the frame size and format stay
    /// the same.
    /// </summary>
    private unsafe SKBitmap ConvertFrameToBgra(AVFrame* frame, int w, int h)
    {
        // Prepare Context
        _sws = ffmpeg.sws_getCachedContext(_sws, w, h, (AVPixelFormat)frame->format, w, h, AVPixelFormat.AV_PIX_FMT_BGRA, 2, null, null, null);

        SKBitmap bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul));

        IntPtr dstPtr = bitmap.GetPixels();
        int dstStride = bitmap.RowBytes;

        byte_ptrArray4 dstData = new byte_ptrArray4();
        int_array4 dstLineSize = new int_array4();

        // BGRA is one packed plane, so only entry 0 is set, and FFmpeg writes straight into the
        // bitmap's pixels using its row stride.
        dstData[0] = (byte*)dstPtr;
        dstLineSize[0] = dstStride;

        ffmpeg.sws_scale(_sws, frame->data, frame->linesize, 0, h, dstData, dstLineSize);

        return bitmap;
    }

    public unsafe void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stopping first ends the decode loop before the scaler it uses is freed.
        Stop();

        if (_sws != null)
        {
            ffmpeg.sws_freeContext(_sws);
            _sws = null;
        }
    }
}
