/*
 * Captures audio from a named device on a dedicated background thread. Each packet is decoded and
 * resampled with FFmpeg into interleaved 48 kHz stereo float, scaled by the current volume, and
 * published through SamplesReady. Start, Stop and Dispose are serialized by one lock. Each Start
 * joins any earlier worker, clears the recorded failure and bumps Generation. The worker records
 * only its first exception in Failure. It always frees its native contexts and clears the running
 * flag on exit, so IsCapturing becomes false after any failure.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Engine.FFmpeg.Audio;

public sealed partial class FFmpegAudioCaptureSource : IAudioCaptureSource
{
    public const int OutputSampleRate = 48000;
    public const int OutputChannels = 2;

    public event Action<float[], int>? SamplesReady;
    /// <summary>
    /// A recorded failure makes this false even while the worker thread is still shutting down.
    /// </summary>
    public bool IsCapturing => _running && Failure is null;
    public long Generation => Volatile.Read(in _generation);
    public Exception? Failure => Volatile.Read(ref _failure);
    public string DeviceName => _deviceName;

    public double Volume
    {
        get => Volatile.Read(ref _volume);
        // Values are clamped, so 3.0 becomes 2.0 and -1 becomes 0.
        set => Volatile.Write(ref _volume, Math.Clamp(value, 0.0, 2.0));
    }

    private readonly string _deviceName;
    private double _volume;
    private Exception? _failure;
    private long _generation;

    private readonly Lock _lifecycle = new();
    private Thread? _captureThread;
    private volatile bool _running;
    private volatile bool _disposed;

    private unsafe AVFormatContext* _formatCtx;
    private unsafe AVCodecContext* _codecCtx;
    private unsafe SwrContext* _swrCtx;
    private unsafe AVFrame* _decodedFrame;
    private unsafe AVPacket* _packet;
    private int _audioStreamIndex = -1;

    public FFmpegAudioCaptureSource(string deviceName, double volume = 1.0)
    {
        _deviceName = deviceName ?? "default";
        _volume = volume;
    }

    public void Start()
    {
        using var _ = _lifecycle.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A worker that failed but has not been joined is not capturing. StopCore below joins it
        // before a new one starts.
        if (IsCapturing) return;
        StopCore();
        Volatile.Write(ref _failure, null);
        // Generation is incremented on every Start that gets this far, before the thread is
        // launched.
        Interlocked.Increment(ref _generation);
        _running = true;

        _captureThread = new Thread(CaptureLoop)
        {
            Name = "CallaVia-FFmpegAudioCapture",
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal
        };
        try { _captureThread.Start(); }
        catch (Exception ex)
        {
            _captureThread = null;
            _running = false;
            RecordFailure(ex);
            throw;
        }
    }

    public void Stop()
    {
        using var _ = _lifecycle.EnterScope();
        StopCore();
    }

    private void StopCore()
    { _running = false; var captureThread = _captureThread;
      // Stop called from a SamplesReady handler runs on the worker itself, and joining it there
      // would never return.
      if (captureThread == Thread.CurrentThread)
          throw new InvalidOperationException("FFmpeg capture cannot join its own callback thread.");
      // On timeout _captureThread is kept, so a later Stop or Dispose can join it again.
      if (captureThread is not null && !captureThread.Join(TimeSpan.FromSeconds(3)))
          throw new TimeoutException("FFmpeg capture worker remains owned; native cleanup has not completed.");
      _captureThread = null;
    }

    private unsafe void CaptureLoop()
    {
        try
        {
            InitializeCapture();
            // The buffer holds 1024 stereo frames and only grows when a decoded frame needs more.
            float[] floatBuffer = new float[2048];
            while (_running)
            {
                int readResult = ffmpeg.av_read_frame(_formatCtx, _packet);
                if (readResult < 0)
                {
                    // A read that fails after a stop request ends the loop quietly instead of
                    // being recorded as a failure.
                    if (!_running) break;
                    if (readResult == FfmpegErrorCodes.Again) { Thread.Sleep(1); continue; }
                    throw new IOException($"FFmpeg capture av_read_frame failed: {readResult}.");
                }
                try
                {
                    // Packets from other streams and packets the decoder rejects are skipped. The
                    // finally below still unreferences them.
                    if (_packet->stream_index != _audioStreamIndex) continue;
                    if (ffmpeg.avcodec_send_packet(_codecCtx, _packet) < 0) continue;

                    while (ffmpeg.avcodec_receive_frame(_codecCtx, _decodedFrame) == 0)
                    {
                        // Upper bound on output frames for this input, including samples buffered
                        // in the resampler.
                        int outCount = ffmpeg.swr_get_out_samples(_swrCtx, _decodedFrame->nb_samples);
                        if (outCount <= 0) continue;

                        int floatCount = outCount * OutputChannels;
                        if (floatBuffer.Length < floatCount)
                            floatBuffer = new float[floatCount];

                        int converted;
                        fixed (float* outPtr = floatBuffer)
                        {
                            // The output is packed interleaved float, so only plane 0 is set.
                            byte_ptrArray8 outArr = default;
                            outArr[0] = (byte*)outPtr;
                            converted = ffmpeg.swr_convert(_swrCtx, (byte**)&outArr,
                                outCount, _decodedFrame->extended_data, _decodedFrame->nb_samples);
                        }
                        if (converted <= 0) continue;

                        double volume = Volume;
                        // Scaling is skipped when the volume is within 0.001 of 1.0. Otherwise
                        // each channel's sample is multiplied. For example, 480 converted frames
                        // means 960 floats.
                        if (Math.Abs(volume - 1.0) > 0.001)
                        {
                            float vol = (float)volume;
                            int total = converted * OutputChannels;
                            for (int i = 0; i < total; i++)
                                floatBuffer[i] *= vol;
                        }
                        // The count is frames per channel, not floats. The same array is reused
                        // for the next frame, so handlers must copy the data before returning.
                        SamplesReady?.Invoke(floatBuffer, converted);
                    }
                }
                finally { ffmpeg.av_packet_unref(_packet); }
            }
        }
        catch (Exception ex)
        {
            RecordFailure(ex);
        }
        finally
        {
            // Cleanup runs on every exit path, and _running is cleared last so IsCapturing becomes
            // false only after the native contexts are freed.
            try { CleanupCapture(); }
            catch (Exception ex) { RecordFailure(ex); }
            finally { _running = false; }
        }
    }

    private void RecordFailure(Exception failure)
    {
        // Only the first failure is kept. Later ones are only logged.
        Interlocked.CompareExchange(ref _failure, failure, null);
        DiagnosticsLogger.Warn(nameof(FFmpegAudioCaptureSource), $"Capture failed: {_deviceName}: {failure}");
    }

    private unsafe void CleanupCapture()
    {
        // Each context is freed through a local copy and its field nulled, so a second cleanup
        // does nothing.
        if (_packet is not null) { AVPacket* p = _packet; ffmpeg.av_packet_free(&p); _packet = null; }
        if (_decodedFrame is not null) { AVFrame* f = _decodedFrame; ffmpeg.av_frame_free(&f); _decodedFrame = null; }
        if (_swrCtx is not null) { SwrContext* s = _swrCtx; ffmpeg.swr_free(&s); _swrCtx = null; }
        if (_codecCtx is not null) { AVCodecContext* c = _codecCtx; ffmpeg.avcodec_free_context(&c); _codecCtx = null; }
        if (_formatCtx is not null) { AVFormatContext* fc = _formatCtx; ffmpeg.avformat_close_input(&fc); _formatCtx = null; }
        _audioStreamIndex = -1;
    }

    public void Dispose()
    {
        using var _ = _lifecycle.EnterScope();
        if (_disposed) return;
        // If StopCore times out, _disposed stays false, so Dispose can be retried.
        StopCore();
        _disposed = true;
    }
}
