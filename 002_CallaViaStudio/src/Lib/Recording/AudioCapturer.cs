/*
 * Wraps one audio input device for capture on a background task. The constructor picks an input
 * format name and device string for the current operating system and sets up a resampler from the
 * given format and codec context. StartCapture runs the capture loop on the thread pool, and
 * StopCapture cancels it and waits a bounded time. Dispose calls StopCapture before freeing the
 * resampler and the token source, so the loop is asked to end before that native state is
 * released.
 */
#pragma warning disable CS8618

using System;
using System.Threading.Tasks;
using System.Threading;
using FFmpeg.AutoGen;
using CallaVia.Studio.Audio;
using Avalonia.Threading;

namespace CallaVia.Studio.Lib.Recording;

public partial class AudioCapturer : IDisposable
{
    private readonly AudioDevice _device;
    private readonly AudioFormat _format;
    private readonly unsafe AVCodecContext* _codecContext;
    private readonly unsafe SwrContext* _swrContext;
    private readonly CancellationTokenSource _cts = new();
    private Task? _captureTask;
    private bool _isCapturing;
    private bool _disposed;
    private readonly string _inputFormat;
    private readonly string _devicePath;
    private int _initialDelayMs;

    public void SetInitialDelay(int delayMs) => _initialDelayMs = delayMs;

    public event Action<byte[], long>? AudioSampleCaptured;
    public event Action<Exception>? CaptureError;

    public unsafe AudioCapturer(AudioDevice device, AudioFormat format, AVCodecContext* codecContext)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _format = format ?? throw new ArgumentNullException(nameof(format));
        _codecContext = codecContext;

        // Determinar formato de entrada según plataforma
        if (OperatingSystem.IsWindows())
        {
            _inputFormat = "dshow";
            // Windows identifies the device by name with an "audio=" prefix, while Linux and macOS
            // pass the device path through unchanged.
            _devicePath = $"audio={_device.Name}";
        }
        else if (OperatingSystem.IsLinux())
        {
            // Any path containing "pulse" selects PulseAudio; every other Linux path falls back to
            // ALSA.
            _inputFormat = _device.Path.Contains("pulse") ? "pulse" : "alsa";
            _devicePath = _device.Path;
        }
        else if (OperatingSystem.IsMacOS())
        {
            _inputFormat = "avfoundation";
            _devicePath = _device.Path;
        }
        else
        {
            throw new PlatformNotSupportedException("Неподдерживаемая операционная система");
        }

        _swrContext = InitializeResampler(format, codecContext);
    }

    public void StartCapture()
    {
        // A second call while capturing is ignored, so only one capture task runs at a time.
        if (_isCapturing) return;

        _isCapturing = true;
        _captureTask = Task.Run(CaptureLoop, _cts.Token);
    }

    public void StopCapture()
    {
        if (!_isCapturing) return;

        _isCapturing = false;
        _cts.Cancel();

        try
        {
            // The wait is capped at two seconds, and any exception it raises is discarded so
            // StopCapture returns normally.
            _captureTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception)
        {
        }
    }

    public unsafe void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        StopCapture();

        if (_swrContext != null)
        {
            // swr_free takes a pointer to the pointer, and the field is readonly, so a local copy
            // is passed instead.
            var pswr = _swrContext;
            ffmpeg.swr_free(&pswr);
        }

        _cts.Dispose();
    }
}
