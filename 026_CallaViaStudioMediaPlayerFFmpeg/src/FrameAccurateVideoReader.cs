/*
 * Decodes video in software to land on exact presentation timestamps and to step one frame forward
 * or back, returning each result as a downscaled BGRA bitmap. Each public call takes the gate lock
 * and arms a cancellation token and a 30-second deadline. It then drives SeekTicks and ReadNext,
 * which share one packet, one decode frame and the held current and ahead frames. Any failure
 * clears the current-frame flag so the next Step seeks again. Dispose raises its flag before
 * locking so that Interrupt and CheckCancellation can end a blocked native read.
 */
using System.Diagnostics;
using CallaVia.Studio.MediaPlayer.Interfaces;
using SkiaSharp;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;
using FFmpegError = CallaVia.Studio.Shared.FfmpegErrorCodes;
namespace CallaVia.Studio.MediaPlayer.FFmpeg;
/// <summary>Deterministic software-decoded frame navigation without presentation side effects.</summary>
public sealed unsafe partial class FrameAccurateVideoReader : IDisposable
{
    private readonly object _gate = new();
    private readonly FfmpegSoftwareVideoConverter _converter;
    private readonly AVIOInterruptCB_callback _interrupt;
    private AVFormatContext* _format;
    private AVCodecContext* _codec;
    private AVPacket* _packet;
    private AVFrame* _decoded;
    private AVFrame* _current;
    /// <summary>
    /// Scratch frame used only during a backward scan to remember the last frame decoded before the
    /// current one; it is unreferenced when the scan ends.
    /// </summary>
    private AVFrame* _previous;
    /// <summary>
    /// Holds the frame that was current before a backward step, so a following forward step can
    /// restore it without decoding; any seek drops it.
    /// </summary>
    private AVFrame* _ahead;
    private int _stream;
    private double _timeBase;
    private long _startTicks;
    /// <summary>
    /// _draining is set once a null packet has been sent at end of input, after which ReadNext
    /// treats a request for more input as an error.
    /// </summary>
    private bool _draining, _hasCurrent, _hasAhead, _disposed;
    private int _disposeRequested;
    private CancellationToken _operationToken;
    /// <summary>
    /// Stopwatch timestamp after which CheckCancellation throws TimeoutException and Interrupt
    /// returns nonzero.
    /// </summary>
    private long _deadline;
    public double StartTime { get; }
    public double Duration { get; }
    public double FrameRate { get; }
    public int Width { get; }
    public int Height { get; }
    public bool HasAudio { get; }
    public bool HasSubtitles { get; }

    public IVideoFrame Seek(double presentationTime, int maxEdge = 1920, CancellationToken cancellationToken = default)
    {
        ValidateMaxEdge(maxEdge);
        lock (_gate)
        {
            BeginOperation(cancellationToken);
            try { SeekCore(presentationTime); return Snapshot(maxEdge); }
            catch { _hasCurrent = false; throw; }
        }
    }

    public IVideoFrame Step(double displayedTime, int direction, int maxEdge = 1920, CancellationToken cancellationToken = default)
    {
        if (direction is not (-1 or 1)) throw new ArgumentOutOfRangeException(nameof(direction));
        ValidateMaxEdge(maxEdge);
        lock (_gate)
        {
            BeginOperation(cancellationToken);
            try
            {
                var target = ToTicks(displayedTime);
                // Seeks again when no valid frame is held or the caller's time maps to a different
                // tick; for example, 1.0 s with a 1/90000 time base is tick 90000.
                if (!_hasCurrent || Timestamp(_current) != target) SeekCore(displayedTime);
                if (direction > 0)
                {
                    // A frame cached by an earlier backward step is the next frame in order, so it
                    // becomes current without decoding.
                    if (_hasAhead) { Retain(_current, _ahead); av_frame_unref(_ahead); _hasAhead = false; }
                    else if (ReadNext())
                    {
                        if (Timestamp(_decoded) <= Timestamp(_current)) throw new NotSupportedException("Frame stepping requires strictly increasing presentation timestamps.");
                        Retain(_current, _decoded);
                    }
                    // At end of stream ReadNext returns false and the current frame is left alone,
                    // so stepping forward from the last frame returns it again.
                    return Snapshot(maxEdge);
                }
                var currentTicks = Timestamp(_current);
                // Seeks to a keyframe at or before one tick below the current frame, then decodes
                // forward while remembering the latest frame that comes before it.
                SeekTicks(Math.Max(_startTicks, currentTicks - 1));
                var hasPrevious = false;
                var found = false;
                while (ReadNext())
                {
                    var ticks = Timestamp(_decoded);
                    // On reaching the current timestamp, the predecessor becomes current and the
                    // old current is cached in _ahead. If the current frame was the first decoded,
                    // nothing changes and it is returned again.
                    if (ticks >= currentTicks) { found = ticks == currentTicks; if (found && hasPrevious) { Retain(_ahead, _decoded); _hasAhead = true; Retain(_current, _previous); } break; }
                    if (hasPrevious && ticks <= Timestamp(_previous)) throw new NotSupportedException("Frame stepping requires strictly increasing presentation timestamps.");
                    Retain(_previous, _decoded); hasPrevious = true;
                }
                av_frame_unref(_previous);
                // Reached when decoding passes the current timestamp, or the stream ends, without
                // a frame at exactly that tick.
                if (!found) throw new InvalidOperationException("The current frame could not be recovered after backward seek.");
                return Snapshot(maxEdge);
            }
            catch { _hasCurrent = false; throw; }
        }
    }

    /// <summary>
    /// Decodes from the keyframe before the target, retaining each frame, and stops at the first
    /// frame at or after the target. With frames at 0, 3000 and 6000 ticks and a target of 4000,
    /// the frame at 6000 becomes current. If the stream ends first, the last decoded frame stays
    /// current.
    /// </summary>
    private void SeekCore(double presentationTime)
    {
        var target = ToTicks(presentationTime);
        SeekTicks(target);
        var anchored = false;
        while (ReadNext())
        {
            Retain(_current, _decoded);
            _hasCurrent = anchored = true;
            if (Timestamp(_decoded) >= target) break;
        }
        if (!anchored) throw new InvalidOperationException("No video frame was decoded at the requested position.");
    }

    private void SeekTicks(long ticks)
    {
        CheckCancellation();
        // Clears an exit error and EOF flag left on the I/O context by an earlier aborted read, so
        // the seek is not refused.
        if (_format->pb != null && _format->pb->error == AVERROR_EXIT) { _format->pb->error = 0; _format->pb->eof_reached = 0; }
        // Flushes the decoder and drops the pending packet, decoded frame and ahead cache so that
        // no frame from before the seek is returned; _current is kept.
        Check(av_seek_frame(_format, _stream, ticks, AVSEEK_FLAG_BACKWARD)); avcodec_flush_buffers(_codec); av_packet_unref(_packet); av_frame_unref(_decoded); av_frame_unref(_ahead); _hasAhead = false; _draining = false;
    }

    /// <summary>
    /// Returns true with the next frame in _decoded, or false once the drained decoder reports EOF.
    /// When the decoder needs input, it feeds packets from the selected stream; at end of input it
    /// sends a null packet to start draining.
    /// </summary>
    private bool ReadNext()
    {
        av_frame_unref(_decoded);
        while (true)
        {
            CheckCancellation(); var receive = avcodec_receive_frame(_codec, _decoded);
            // Called only to throw when the frame has no usable timestamp.
            if (receive == 0) { Timestamp(_decoded); return true; }
            if (receive == AVERROR_EOF) return false;
            if (receive != FFmpegError.Again) Check(receive);
            if (_draining) throw new InvalidOperationException("Decoder did not complete EOF drain.");
            while (true)
            {
                CheckCancellation(); var read = av_read_frame(_format, _packet);
                if (read == AVERROR_EOF) { Check(avcodec_send_packet(_codec, null)); _draining = true; break; }
                Check(read);
                // Packets from other streams are skipped; the finally block unreferences every
                // packet, including ones skipped by continue.
                try { if (_packet->stream_index != _stream) continue; Check(avcodec_send_packet(_codec, _packet)); break; }
                finally { av_packet_unref(_packet); }
            }
        }
    }

    private IVideoFrame Snapshot(int maxEdge)
    {
        CheckCancellation();
        // Only shrinks: a 3840x2160 frame with maxEdge 1920 gives a scale of 0.5 and a 1920x1080
        // bitmap, while smaller frames keep their size.
        var scale = Math.Min(1d, (double)maxEdge / Math.Max(_current->width, _current->height));
        var width = Math.Max(1, (int)Math.Round(_current->width * scale)); var height = Math.Max(1, (int)Math.Round(_current->height * scale));
        var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        try { _converter.Convert(_current, bitmap); CheckCancellation(); return new BitmapVideoFrame(bitmap, Timestamp(_current) * _timeBase, null); }
        catch { bitmap.Dispose(); throw; }
    }

    private static void ValidateMaxEdge(int maxEdge) { if (maxEdge is < 64 or > 4096) throw new ArgumentOutOfRangeException(nameof(maxEdge)); }
    /// <summary>
    /// Clamps to StartTime, and to one tick before StartTime plus Duration when a duration is
    /// known, then rounds to ticks. For example, StartTime 0, Duration 10 and a 0.001 time base
    /// turn 12 s into 9999. The checked cast throws on overflow.
    /// </summary>
    private long ToTicks(double seconds) { if (!double.IsFinite(seconds)) throw new ArgumentOutOfRangeException(nameof(seconds)); var lower = StartTime; var value = Math.Max(lower, seconds); if (Duration > 0) value = Math.Min(value, StartTime + Math.Max(0, Duration - _timeBase)); return checked((long)Math.Round(value / _timeBase)); }
    private static long Timestamp(AVFrame* frame) { if (frame->best_effort_timestamp == AV_NOPTS_VALUE) throw new NotSupportedException("Frame-accurate navigation requires video timestamps."); return frame->best_effort_timestamp; }
    private void Retain(AVFrame* destination, AVFrame* source) { av_frame_unref(destination); Check(av_frame_ref(destination, source)); }
    private void BeginOperation(CancellationToken cancellationToken) { ObjectDisposedException.ThrowIf(_disposed || Volatile.Read(ref _disposeRequested) != 0, this); _operationToken = cancellationToken; _deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 30; CheckCancellation(); }
    private int Interrupt(void* opaque) => !_operationToken.IsCancellationRequested && Volatile.Read(ref _disposeRequested) == 0 && Stopwatch.GetTimestamp() < _deadline ? 0 : 1;
    private void CheckCancellation() { _operationToken.ThrowIfCancellationRequested(); ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeRequested) != 0, this); if (Stopwatch.GetTimestamp() >= _deadline) throw new TimeoutException("Frame navigation exceeded its time limit."); }
    /// <summary>
    /// Checks cancellation after every native call, before looking at its result.
    /// </summary>
    private void Check(int result) { CheckCancellation(); if (result < 0) throw new InvalidOperationException($"FFmpeg frame navigation failed: {result}."); }

    public void Dispose()
    {
        // Native reads must stop before waiting for the gate held by a blocked read.
        Interlocked.Exchange(ref _disposeRequested, 1);
        lock (_gate)
        {
            // Repeated calls return here, so cleanup runs once.
            if (_disposed) return; _disposed = true; _converter.Dispose();
            // Pointers are copied to locals because the free functions take their address; the
            // fields are nulled first.
            var decoded = _decoded; var current = _current; var previous = _previous; var ahead = _ahead; var packet = _packet; var codec = _codec; var format = _format; _decoded = null; _current = null; _previous = null; _ahead = null; _packet = null; _codec = null; _format = null;
            av_frame_free(&decoded); av_frame_free(&current); av_frame_free(&previous); av_frame_free(&ahead); av_packet_free(&packet); avcodec_free_context(&codec); avformat_close_input(&format);
            GC.KeepAlive(_interrupt);
        }
    }
}
