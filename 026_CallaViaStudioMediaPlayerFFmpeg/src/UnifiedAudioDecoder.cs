/*
 * Decodes the demuxer's audio packets on a background task and raises each resampled block of PCM
 * bytes through AudioFrameDecoded. The constructor takes the demuxer's audio packet collection and
 * sets up the resampler only when an audio codec context exists. Start launches the loop, which
 * takes packets, feeds the codec and drains the frames it yields. Stop cancels the loop, and
 * Dispose also frees the resampler and disposes the packet collection.
 */
using System.Collections.Concurrent;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Audio decoder that decodes FFmpeg packets and emits resampled PCM data.
/// </summary>
public partial class UnifiedAudioDecoder : IDisposable
{
    private readonly Demuxer _demuxer;
    /// <summary>
    /// This is the demuxer's own collection, and Dispose disposes it.
    /// </summary>
    private readonly BlockingCollection<IntPtr> _packets;
    private Task? _task;
    private CancellationTokenSource? _cts;
    private bool _disposed;

    public event Action<byte[]>? AudioFrameDecoded;

    // FFmpeg-specific: Resampling context for normalizing audio
    private unsafe SwrContext* _swrCtx = null; 

    public unsafe UnifiedAudioDecoder(Demuxer demuxer)
    {
        _demuxer = demuxer;
        _packets = demuxer.AudioPackets;

        if (_demuxer.AudioCodecCtx != null)
        {
            InitSwr(_demuxer.AudioCodecCtx);
        }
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
        // Waits at most one second for the loop and ignores any exception from the task, so Stop
        // returns even while a decode call is still running.
        try { _task?.Wait(TimeSpan.FromSeconds(1)); } catch { }
    }

    private unsafe void DecodeLoop(CancellationToken token)
    {
        // One frame is allocated here, reused for every packet, and freed only after the loop
        // ends.
        var frame = ffmpeg.av_frame_alloc();

        while (!_packets.IsCompleted && !token.IsCancellationRequested)
        {
            IntPtr packetPtr;
            try { packetPtr = _packets.Take(token); }
            catch (OperationCanceledException) { break; }
            catch { break; }

            var packet = (AVPacket*)packetPtr;
            DecodePacket(packet, frame);
            ffmpeg.av_packet_free(&packet);
        }

        ffmpeg.av_frame_free(&frame);
    }

    private unsafe void DecodePacket(AVPacket* packet, AVFrame* frame)
    {
        var codecCtx = _demuxer.AudioCodecCtx;
        if (codecCtx == null) return;

        int ret = ffmpeg.avcodec_send_packet(codecCtx, packet);
        if (ret < 0) return;

        while (true)
        {
            ret = ffmpeg.avcodec_receive_frame(codecCtx, frame);
            // Stops when the codec needs another packet, has reached end of stream, or reports any
            // other error; one packet can yield several frames.
            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF || ret < 0)
                break;

            // Resample to standard format
            var pcm = ResampleFrame(frame);
            if (pcm != null && pcm.Length > 0)
            {
                AudioFrameDecoded?.Invoke(pcm);
            }
            
            ffmpeg.av_frame_unref(frame);
        }
    }
    
    public unsafe void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();

        if (_swrCtx != null)
        {
            var ctx = _swrCtx;
            ffmpeg.swr_free(&ctx);
            _swrCtx = null;
        }

        _packets?.Dispose();
    }
}
