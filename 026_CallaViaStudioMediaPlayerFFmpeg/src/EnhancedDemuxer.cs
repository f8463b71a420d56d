/*
 * Reads packets from an FFmpeg format context on a background task and routes each one into a
 * bounded queue for video, audio or subtitles, where every queued entry points to its own AVPacket
 * allocation. OpenAsync opens the input on a worker task, StartReading launches DemuxLoop, and
 * Seek raises a generation counter so the loop drops packets read across the seek before the
 * queues are flushed. Three flags feed OnFfmpegInterrupt, which makes blocking FFmpeg I/O give up.
 * StopAndDrain waits a bounded time for both workers, and only a successful drain lets disposal
 * free queued packets and close the context. _formatLock keeps reads, seeks and the I/O error
 * reset from overlapping.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using FFmpeg.AutoGen;
using System.Collections.Concurrent; 
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

public unsafe partial class EnhancedDemuxer : IDisposable
{
    /// <summary>
    /// Serializes OpenAsync against StopAndDrain, so no open task can start between the interrupt
    /// request and the snapshot of _openTask.
    /// </summary>
    private readonly Lock _openGate = new();
    private unsafe AVFormatContext* _formatContext;
    /// <summary>
    /// The bounded capacities give backpressure, since a blocking Add stalls the demux loop while
    /// the consumer is behind. Subtitles use a non-blocking add instead.
    /// </summary>
    private readonly BlockingCollection<nint> _videoPackets = new(120);
    private readonly BlockingCollection<nint> _audioPackets = new(240);
    private readonly BlockingCollection<nint> _subtitlePackets = new(32);
    private Task? _demuxTask;
    private Task? _openTask;
    /// <summary>
    /// Stored as an int for Interlocked and Volatile access. Once it is 1, OpenAsync and
    /// StartReading throw and the interrupt callback aborts I/O.
    /// </summary>
    private int _disposeRequested;
    private int _openAbortRequested;
    private CancellationTokenSource? _cts;
    private bool _disposed;
    /// <summary>
    /// Seek generation in which end of stream or repeated read failure was reached. 0 means none,
    /// because generations start at 1.
    /// </summary>
    private int _eofGeneration;
    /// <summary>
    /// Volatile because FFmpeg's thread polls it through the interrupt callback.
    /// </summary>
    private volatile bool _abortIo;
    private AVIOInterruptCB_callback? _interruptDelegate;

    public unsafe AVFormatContext* FormatContext => _formatContext;
    public BlockingCollection<nint> VideoPackets => _videoPackets;
    public BlockingCollection<nint> AudioPackets => _audioPackets;
    public BlockingCollection<nint> SubtitlePackets => _subtitlePackets;

    public TimeSpan Duration { get; private set; }
    public int VideoWidth { get; private set; }
    public int VideoHeight { get; private set; }
    public double VideoFps { get; private set; }
    public int AudioSampleRate { get; private set; }
    public int AudioChannels { get; private set; }
    public int VideoStreamIndex { get; private set; } = -1;
    public int AudioStreamIndex { get; private set; } = -1;
    public int SubtitleStreamIndex { get; private set; } = -1;
    public bool IsLooping { get; set; }
    public bool IsEof => IsGenerationEof(Generation);
    internal int Generation => Volatile.Read(in _seekGeneration);
    /// <summary>
    /// True only for the current generation with end of stream recorded for it. For example, EOF
    /// hit in generation 3 stops counting once Seek makes the generation 4.
    /// </summary>
    internal bool IsGenerationEof(int generation)
    {
        return generation > 0 && generation == Generation &&
               Volatile.Read(in _eofGeneration) == generation;
    }

    public event Action? EndOfStream;
    public event Action<int>? ReadFailed;

    private readonly Lock _formatLock = new();
    private int _seekGeneration = 1;

    public Task OpenAsync(string uri)
    {
        return OpenAsync(uri, CancellationToken.None);
    }

    /// <summary>
    /// The token is checked before taking the gate and is handed to the open itself. Task.Run gets
    /// CancellationToken.None so the task always runs. Abort flags left by an earlier stop are
    /// cleared so the new open is not interrupted at once.
    /// </summary>
    public unsafe Task OpenAsync(string uri, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var _ = _openGate.EnterScope();
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposeRequested) != 0, this);
        if (_formatContext != null || _openTask is { IsCompleted: false })
            throw new InvalidOperationException("The demuxer is already open or opening.");
        _abortIo = false;
        Volatile.Write(ref _openAbortRequested, 0);
        _openTask = Task.Run(() =>
        {
            OpenInputAndFindStreams(uri, cancellationToken);
        }, CancellationToken.None);
        return _openTask;
    }

    private static bool IsNetworkUri(string uri)
    {
        return uri.Contains("://", StringComparison.Ordinal) &&
               !uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
    }
    private void RequestOpenInterruption()
    {
        Volatile.Write(ref _openAbortRequested, 1);
    }

    public void StartReading()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in _disposeRequested) != 0, this);
        // Returns without effect while the loop is running. Otherwise it resets the end-of-stream
        // marker and abort flag and replaces the token source before starting a new loop.
        if (_demuxTask is { IsCompleted: false }) return;
        Volatile.Write(ref _eofGeneration, 0);
        _abortIo = false;
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        _demuxTask = Task.Run(() => DemuxLoop(_cts.Token));
    }

    /// <summary>
    /// A nonzero return makes FFmpeg abandon the blocking operation, which then fails with
    /// AVERROR_EXIT.
    /// </summary>
    private unsafe int OnFfmpegInterrupt(void* opaque)
    {
        if (_abortIo ||
            Volatile.Read(in _openAbortRequested) != 0 ||
            Volatile.Read(in _disposeRequested) != 0)
        {
            return 1;
        }
        return 0;
    }

    private unsafe void DemuxLoop(CancellationToken token)
    {
        // A single packet is reused: each iteration clones it for a queue and then unreferences
        // it.
        var packet = ffmpeg.av_packet_alloc();
        int readFailures = 0;

        try
        {
            while (!token.IsCancellationRequested)
            {
                // Captured before the read so a Seek that runs during av_read_frame is noticed
                // afterwards.
                int generation = Generation;

                int ret;
                using (_formatLock.EnterScope())
                {
                    ret = ffmpeg.av_read_frame(_formatContext, packet);
                }
                if (token.IsCancellationRequested)
                {
                    ffmpeg.av_packet_unref(packet);
                    break;
                }
                // The packet was read at the pre-seek position, so it is dropped.
                if (generation != Generation)
                {
                    ffmpeg.av_packet_unref(packet);
                    continue;
                }
                if (ret == ffmpeg.AVERROR_EOF)
                {
                    Volatile.Write(ref _eofGeneration, generation);

                    EndOfStream?.Invoke();
                    break;
                }
                if (ret < 0)
                {
                    // Errors other than EOF are retried after 5 ms. The counter resets on any
                    // successful read, and the 20th consecutive failure reports the code and then
                    // ends the stream for this generation.
                    if (++readFailures >= 20)
                    {
                        Volatile.Write(ref _eofGeneration, generation);
                        ReadFailed?.Invoke(ret);
                        EndOfStream?.Invoke();
                        break;
                    }
                    Thread.Sleep(5);
                    continue;
                }
                readFailures = 0;
                if (generation != Generation)
                {
                    ffmpeg.av_packet_unref(packet);
                    continue;
                }

                try
                {
                    // Video and audio block on Add with the token, so cancellation wakes a full
                    // queue. If the add fails, the clone is freed before rethrowing. Packets of
                    // unselected streams are only unreferenced.
                    if (packet->stream_index == VideoStreamIndex)
                    {
                        var clone = ClonePacket(packet);
                        try
                        {
                            _videoPackets.Add(clone, token);
                        }
                        catch
                        {
                            FreeClonedPacket(clone);
                            throw;
                        }
                    }
                    else if (packet->stream_index == AudioStreamIndex)
                    {
                        var clone = ClonePacket(packet);
                        try
                        {
                            _audioPackets.Add(clone, token);
                        }
                        catch
                        {
                            FreeClonedPacket(clone);
                            throw;
                        }
                    }
                    else if (packet->stream_index == SubtitleStreamIndex)
                    {
                        var clone = ClonePacket(packet);
                        try
                        {
                            // Nothing is waited for: a full subtitle queue drops the packet rather
                            // than stall audio and video.
                            if (!_subtitlePackets.TryAdd(clone))
                                FreeClonedPacket(clone);
                        }
                        catch
                        {
                            FreeClonedPacket(clone);
                            throw;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (InvalidOperationException)
                {
                    break;
                }

                ffmpeg.av_packet_unref(packet);
            }
        }
        finally
        {
            ffmpeg.av_packet_free(&packet);
        }
    }

    /// <summary>
    /// Does nothing before the input is open. The generation is raised first so the loop discards
    /// anything read concurrently. The target is in microseconds with stream -1, so 2.5 s becomes
    /// 2,500,000, and the backward flag seeks to a keyframe at or before it.
    /// </summary>
    public unsafe void Seek(TimeSpan position)
    {
        if (_formatContext == null) return;
        Interlocked.Increment(ref _seekGeneration);
        using (_formatLock.EnterScope())
        {
            var ts = (long)(position.TotalSeconds * 1_000_000);
            ffmpeg.av_seek_frame(_formatContext, -1, ts, ffmpeg.AVSEEK_FLAG_BACKWARD);
        }
        FlushQueue(_videoPackets);
        FlushQueue(_audioPackets);
        FlushQueue(_subtitlePackets);
        Volatile.Write(ref _eofGeneration, 0);
    }

    public void StopReading()
    {
        if (!StopAndDrain().IsSuccessful)
            throw new TimeoutException(
                "FFmpeg demux worker did not stop within the ownership timeout; " +
                "format context and packet queues remain owned.");
    }

    /// <summary>
    /// Both waits are capped at two seconds. On timeout it returns Failed and leaves the abort flag
    /// set. Faults from the open task are ignored, and faults from the demux task are logged but
    /// still count as drained. On success the abort state is cleared so reading can restart.
    /// </summary>
    internal MediaDeviceDrainResult StopAndDrain()
    {
        Task? openTask;
        using (_openGate.EnterScope())
        {
            RequestReadInterruption();
            openTask = _openTask;
        }
        if (openTask is { IsCompleted: false })
        {
            try
            {
                if (!openTask.Wait(TimeSpan.FromSeconds(2)))
                {
                    Trace.TraceError("FFmpeg open drain timed out; retaining native open ownership.");
                    return MediaDeviceDrainResult.Failed(
                        MediaDeviceFallbackReason.DemuxWorkerDrainTimedOut);
                }
            }
            catch (AggregateException)
            {
            }
        }
        var task = _demuxTask;
        if (task is null)
        {
            CompleteReadInterruption();
            return MediaDeviceDrainResult.Succeeded;
        }
        try
        {
            if (!task.Wait(TimeSpan.FromSeconds(2)))
            {
                Trace.TraceError("FFmpeg demux drain timed out; retaining format context and packet queues.");
                return MediaDeviceDrainResult.Failed(
                    MediaDeviceFallbackReason.DemuxWorkerDrainTimedOut);
            }
        }
        catch (AggregateException exception)
        {
            Trace.TraceError($"FFmpeg demux worker faulted before drain: {exception.Flatten()}");
        }
        CompleteReadInterruption();
        return MediaDeviceDrainResult.Succeeded;
    }

    /// <summary>
    /// After an abort, the AVIO context keeps AVERROR_EXIT and may keep an EOF flag. Both are
    /// cleared so later reads and seeks can proceed, while any other error is left alone.
    /// </summary>
    private unsafe void CompleteReadInterruption()
    {
        using (_formatLock.EnterScope())
        {
            _abortIo = false;
            if (_formatContext != null && _formatContext->pb != null &&
                _formatContext->pb->error == ffmpeg.AVERROR_EXIT)
            {
                _formatContext->pb->error = 0;
                _formatContext->pb->eof_reached = 0;
            }
        }
    }

    internal void RequestReadInterruption()
    {
        _cts?.Cancel();
        _abortIo = true;
    }

    /// <summary>
    /// TryTake never blocks. Each entry taken is freed here, so flushed packets must not be used
    /// afterwards.
    /// </summary>
    private unsafe void FlushQueue(BlockingCollection<nint> queue)
    {
        while (queue.TryTake(out var ptr))
        {
            AVPacket* p = (AVPacket*)ptr;
            ffmpeg.av_packet_free(&p);
        }
    }

    /// <summary>
    /// Makes a new packet that references the source's data through av_packet_ref. If allocation or
    /// referencing fails, an InvalidOperationException is thrown, which ends DemuxLoop.
    /// </summary>
    private unsafe nint ClonePacket(AVPacket* src)
    {
        AVPacket* p = ffmpeg.av_packet_alloc();
        if (p == null) throw new InvalidOperationException("av_packet_alloc failed");

        var ret = ffmpeg.av_packet_ref(p, src);
        if (ret < 0)
        {
            ffmpeg.av_packet_free(&p);
            throw new InvalidOperationException($"av_packet_ref failed: {ret}");
        }

        return (nint)p;
    }

    private static unsafe void FreeClonedPacket(nint clone)
    {
        AVPacket* p = (AVPacket*)clone;
        ffmpeg.av_packet_free(&p);
    }

    public void Dispose()
    {
        if (!TryDisposeAfterDrain())
            Trace.TraceError("FFmpeg demuxer Dispose retained native resources because its worker is still active.");
    }

    /// <summary>
    /// Returns true at once once disposal has completed. The dispose flag is set before draining so
    /// the interrupt callback aborts I/O. If the drain times out, nothing is freed and false is
    /// returned, so a worker still running never touches released memory. Queues are flushed before
    /// being disposed, and the input is closed last.
    /// </summary>
    internal unsafe bool TryDisposeAfterDrain()
    {
        if (_disposed)
            return true;
        Interlocked.Exchange(ref _disposeRequested, 1);
        _abortIo = true;
        if (!StopAndDrain().IsSuccessful)
            return false;
        _disposed = true;
        _cts?.Dispose();
        _cts = null;
        FlushQueue(_videoPackets);
        FlushQueue(_audioPackets);
        FlushQueue(_subtitlePackets);
        _videoPackets.Dispose();
        _audioPackets.Dispose();
        _subtitlePackets.Dispose();
        if (_formatContext != null)
        {
            var ctx = _formatContext;
            ffmpeg.avformat_close_input(&ctx);
            _formatContext = null;
        }

        return true;
    }

    /// <summary>
    /// av_strerror writes a NUL-terminated message into the 1024-byte stack buffer.
    /// </summary>
    private static unsafe string GetErrorText(int err)
    {
        byte* buf = stackalloc byte[1024];
        ffmpeg.av_strerror(err, buf, 1024);
        return Marshal.PtrToStringAnsi((IntPtr)buf) ?? "Unknown error";
    }
}
