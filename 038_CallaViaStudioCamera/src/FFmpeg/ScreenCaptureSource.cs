/*
 * Runs FFmpeg screen capture on a background task using the per-platform input device chosen in
 * the constructor. StartCapture and StopCapture share the capture task and its cancellation source
 * under one lock, and a faulted capture task is reported through CaptureFailed. The cancellation
 * source also drives an FFmpeg interrupt callback. Decoded frames are converted and raised one by
 * one through FrameReceived as freshly allocated byte arrays with their pts.
 */
using FFmpeg.AutoGen;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Camera.FFmpeg;

/// <summary>
/// Screen capture source using FFmpeg with support for Windows (gdigrab) and macOS (avfoundation)
/// </summary>
public unsafe partial class ScreenCaptureSource : IDisposable
{
    private readonly string _inputFormat;
    private readonly string _inputSource;
    private ScreenCaptureOptions _options;
    /// <summary>
    /// Holds the one delegate instance for InterruptCallback so it lives as long as the source.
    /// </summary>
    private readonly AVIOInterruptCB_callback _interruptDelegate;
    private Task? _captureTask;
    private CancellationTokenSource? _cts;
    private bool _disposed;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public double FrameRate { get; private set; }

    public event Action<byte[], long>? FrameReceived;
    /// <summary>Raised at most once when the capture loop exits with a captured exception.</summary>
    public event Action<Exception>? CaptureFailed;

    /// <summary>
    /// Get available screen devices (macOS with avfoundation)
    /// </summary>
    public static List<string> GetAvailableDevices()
    {
        // The returned entries are fixed labels per platform, and an unsupported platform yields
        // an empty list.
        var devices = new List<string>();

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Use av_find_input_format and open device to list available devices
            try
            {
                var inputFormat = ffmpeg.av_find_input_format("avfoundation");
                if (inputFormat != null)
                {
                    AVFormatContext* formatCtx = null;
                    AVDictionary* options = null;
                    ffmpeg.av_dict_set(&options, "list_devices", "true", 0);
                    
                    ffmpeg.avformat_open_input(&formatCtx, "", inputFormat, &options);
                    ffmpeg.av_dict_free(&options);
                    
                    if (formatCtx != null)
                    {
                        AVFormatContext* ctxToClose = formatCtx;
                        ffmpeg.avformat_close_input(&ctxToClose);
                    }
                }
            }
            catch { }
            
            devices.Add("Screen 0 (Main)");
            devices.Add("Screen 1 (if available)");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            devices.Add("Desktop");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            devices.Add("Display :0");
        }

        return devices;
    }

    /// <summary>
    /// Guards _captureTask, _cts and _disposed across StartCapture, StopCapture and Dispose.
    /// </summary>
    private readonly System.Threading.Lock _lifecycleLock = new();

    public ScreenCaptureSource(ScreenCaptureOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _interruptDelegate = InterruptCallback;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _inputFormat = "gdigrab";
            _inputSource = "desktop";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            _inputFormat = "avfoundation";
            _inputSource = options.ScreenIndex.ToString();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            _inputFormat = "x11grab";
            // X11 display string, so ScreenIndex 1 becomes ":1.0".
            _inputSource = $":{options.ScreenIndex}.0";
        }
        else
        {
            throw new PlatformNotSupportedException("Unsupported platform for screen capture");
        }
    }

    /// <summary>
    /// A finished earlier task is first reaped, rethrowing its failure if it faulted. Only a task
    /// that is still running blocks a new start.
    /// </summary>
    public void StartCapture()
    {
        CancellationTokenSource cts;
        using (_lifecycleLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            CleanupCompletedCaptureLocked();
            if (_captureTask is not null)
            {
                throw new InvalidOperationException("Capture already started");
            }

            cts = new CancellationTokenSource();
            _cts = cts;
            // The token comes from the local cts, so the loop keeps its own session's token even
            // after _cts is replaced.
            var capture = Task.Run(() => CaptureLoop(cts.Token));
            _captureTask = capture;
            ObserveCaptureCompletion(capture);
        }
    }

    private void ObserveCaptureCompletion(Task captureTask)
    {
        // The continuation fires only when the task faults, not on success or cancellation, and
        // runs on the thread that completed the task.
        captureTask.ContinueWith(
            completed => PublishCaptureFailure(completed.Exception!.GetBaseException()),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void PublishCaptureFailure(Exception exception)
    {
        // Each subscriber is invoked separately and its exception is traced, so one failing
        // handler does not stop the rest.
        foreach (var subscriber in CaptureFailed?.GetInvocationList() ?? [])
        {
            try
            {
                ((Action<Exception>)subscriber).Invoke(exception);
            }
            catch (Exception subscriberEx)
            {
                Trace.TraceError($"[ScreenCaptureSource] CaptureFailed subscriber failed: {subscriberEx}");
            }
        }
    }

    public void StopCapture()
    {
        using var _ = _lifecycleLock.EnterScope();
        if (_captureTask is null)
        {
            return;
        }
        _cts?.Cancel();
        // Blocks for up to 2 seconds while holding the lock. On timeout, _captureTask stays set,
        // so StartCapture keeps refusing until the worker ends.
        var completed = Task.WhenAny(_captureTask, Task.Delay(TimeSpan.FromSeconds(2))).GetAwaiter().GetResult();
        if (!ReferenceEquals(completed, _captureTask))
        {
            throw new TimeoutException("FFmpeg screen capture did not stop within the expected interval. The capture worker remains owned and restart is disabled until it exits.");
        }
        // If the loop faulted, this rethrows its exception out of StopCapture after the fields are
        // already cleared.
        CleanupCompletedCaptureLocked();
    }

    private void CleanupCompletedCaptureLocked()
    {
        var capture = _captureTask;
        if (capture is null || !capture.IsCompleted)
        {
            return;
        }

        // The fields are cleared before GetResult, so a rethrown failure still leaves the source
        // ready for another start.
        _captureTask = null;
        _cts?.Dispose();
        _cts = null;
        capture.GetAwaiter().GetResult();
    }

    private int InterruptCallback(void* opaque)
    {
        // A volatile read, because FFmpeg calls this on the capture thread while _cts changes
        // under the lock. A non-zero return asks FFmpeg to abort blocking I/O, and no session
        // means 0.
        return (Volatile.Read(in _cts)?.IsCancellationRequested ?? false) ? 1 : 0;
    }

    /// <summary>Drains every ready decoded frame so transports with internal packet queues cannot backlog before read returns EAGAIN.</summary>
    private void DrainDecodedFrames(AVCodecContext* codecCtx, AVFrame* frame, AVFrame* rgbFrame, SwsContext* swsCtx)
    {
        int receiveResult;
        // Zero means a frame was produced. Each one is scaled into rgbFrame and then unreferenced
        // so the frame can be reused by the next receive.
        while ((receiveResult = ffmpeg.avcodec_receive_frame(codecCtx, frame)) == 0)
        {
            ffmpeg.sws_scale(swsCtx, frame->data, frame->linesize, 0, Height, rgbFrame->data, rgbFrame->linesize);
            // Four bytes per pixel copied from plane 0, so 1920x1080 gives 8,294,400 bytes. A new
            // array per frame lets subscribers keep it.
            var frameSize = Width * Height * 4;
            var buffer = new byte[frameSize];
            Marshal.Copy((nint)rgbFrame->data[0], buffer, 0, frameSize);
            FrameReceived?.Invoke(buffer, frame->pts);
            ffmpeg.av_frame_unref(frame);
        }

        // EAGAIN (more input needed) and EOF end the drain normally, and any other negative code
        // throws.
        if (receiveResult != FfmpegErrorCodes.Again && receiveResult != ffmpeg.AVERROR_EOF)
        {
            ThrowIfError(receiveResult, "Failed to receive decoded capture frame");
        }
    }

    private void SetOptions(AVDictionary** options)
    {
        // Platform-specific capture options
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            ffmpeg.av_dict_set(options, "framerate", "30", 0); // Capture at 30fps
            ffmpeg.av_dict_set(options, "draw_mouse", "1", 0);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            ffmpeg.av_dict_set(options, "framerate", "60.000000", 0); // Capture at 60fps
            ffmpeg.av_dict_set(options, "capture_cursor", "1", 0);
            // Use precise pixel format
            ffmpeg.av_dict_set(options, "pixel_format", "uyvy422", 0);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            ffmpeg.av_dict_set(options, "framerate", "30", 0);
            ffmpeg.av_dict_set(options, "draw_mouse", "1", 0);
        }

        // General options
        ffmpeg.av_dict_set(options, "probesize", "32", 0);
        ffmpeg.av_dict_set(options, "fflags", "nobuffer", 0);
    }

    /// <summary>
    /// Non-negative codes pass. Otherwise av_strerror fills a 256-byte stack buffer, with the
    /// numeric code as a fallback message.
    /// </summary>
    private static void ThrowIfError(int error, string message)
    {
        if (error < 0)
        {
            byte* errorStr = stackalloc byte[256];
            ffmpeg.av_strerror(error, errorStr, 256);
            var errorMsg = Marshal.PtrToStringAnsi((IntPtr)errorStr) ?? $"Error code: {error}";
            throw new Exception($"{message}: {errorMsg}");
        }
    }

    /// <summary>
    /// The flag is set under the lock, so repeated calls return early and StartCapture throws
    /// ObjectDisposedException. If StopCapture times out, its TimeoutException escapes and the flag
    /// remains set.
    /// </summary>
    public void Dispose()
    {
        using (_lifecycleLock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
        }

        StopCapture();
        GC.SuppressFinalize(this);
    }
}

public class ScreenCaptureOptions
{
    public int ScreenIndex { get; set; } = 0;
}
