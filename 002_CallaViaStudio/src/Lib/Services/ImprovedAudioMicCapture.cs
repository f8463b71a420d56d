using System;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Lib.Services;

public partial class ImprovedAudioMicCapture : IDisposable
{
    private unsafe AVFormatContext* _inputCtx = null;
    private unsafe AVFormatContext* _outputCtx = null;
    private unsafe AVStream* _outStream = null;
    private unsafe AVCodecContext* _encoderCtx = null;
    private unsafe AVFrame* _frame = null;
    private unsafe AVPacket* _packet = null;
    private unsafe SwrContext* _swrCtx = null;
    private long _pts = 0;
    private readonly ImprovedAudioCaptureSettings _settings;
    private string _inputFormat;
    private string _inputSource;
    private bool _isCapturing = false;
    private bool _disposed = false;

    // Events to let external code know important things happened
    public event Action<byte[]> AudioSamplesCaptured;
    public event Action<string> CaptureCompleted;
    public event Action<Exception> CaptureError;

    /// <summary>
    /// Opens the device at construction, so a failure to open or probe the input throws here and no
    /// half-built instance is returned.
    /// </summary>
    public ImprovedAudioMicCapture(ImprovedAudioCaptureSettings settings)
    {
        Console.WriteLine("[Init] Starting initialization");
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // With no device given, the first one from FFmpegAudioManager is chosen and written back
        // into the shared settings object.
        if (_settings.Device == null)
        {
            var devices = FFmpegAudioManager.GetAudioDevices(true);
            if (devices.Count > 0)
                _settings.Device = devices[0];
            else
                throw new Exception("No audio input devices found");
        }
        // Set the FFmpeg library path
        global::FFmpeg.AutoGen.ffmpeg.RootPath = CallaVia.Studio.Shared.FFmpegOptions.LibDirPath;
        // Register devices (FFmpeg)
        global::FFmpeg.AutoGen.ffmpeg.avdevice_register_all();

        // Set input format based on the current platform and obtain device identifier
        InitPlatformInput();
        // InitPlatformInput must run first because InitInput reads _inputFormat and _inputSource.
        InitInput();
        // Initialize the output muxer and its audio stream
        InitOutput();
        // If needed, initialize the resampler (depends on input and output formats)
        InitSwrIfNeeded();
    }

    public bool IsCapturing => _isCapturing;

    /// <summary>
    /// Chooses the input format and device identifier based on the platform.
    /// </summary>
    private void InitPlatformInput()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // On Windows, DirectShow is used (the device is specified by its name or "audio=<name>")
            _inputFormat = "dshow";
            _inputSource = _settings.Device.Path;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // On Linux, you can choose either ALSA or PulseAudio.
            // We check the device path: if it contains "pulse" then use PulseAudio, otherwise ALSA.
            _inputFormat = _settings.Device.Path.Contains("pulse") ? "pulse" : "alsa";
            _inputSource = _settings.Device.Path;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // On macOS – AVFoundation; deviceId, usually "default" or a string like "0:0"
            _inputFormat = "avfoundation";
            _inputSource = _settings.Device.Path;
        }
        else
        {
            throw new PlatformNotSupportedException("Unsupported OS platform.");
        }
        Console.WriteLine($"[InitPlatformInput] Using format: {_inputFormat}, source: {_inputSource}");
    }

    private unsafe void InitInput()
    {
        Console.WriteLine("[InitInput] Initializing input...");
        // Find the input format by its name
        var inputFmt = ffmpeg.av_find_input_format(_inputFormat);
        if (inputFmt == null)
            throw new Exception($"Input format '{_inputFormat}' not found");

        // Allocate the context for the input file
        AVFormatContext* inputCtx = ffmpeg.avformat_alloc_context();
        // avformat_open_input consumes the options it recognises and leaves the rest in the
        // dictionary, so it is freed after the call either way.
        AVDictionary* options = null;

        // Set microphone parameters, if provided:
        if (_settings.Format != null)
        {
            // These values are only requests; the device may open with other parameters, which is
            // why a resampler may still be needed.
            ffmpeg.av_dict_set(&options, "sample_rate", _settings.Format.SampleRate.ToString(), 0);
            ffmpeg.av_dict_set(&options, "channels", _settings.Format.Channels.ToString(), 0);
        }

        int ret = ffmpeg.avformat_open_input(&inputCtx, _inputSource, inputFmt, &options);
        ffmpeg.av_dict_free(&options);
        // On failure avformat_open_input frees the supplied context and nulls the pointer, so
        // nothing is left to release on this path.
        if (ret != 0)
            throw new Exception("Could not open input: " + FFmpegExtensions.GetErrorMessage(ret));

        // Any nonzero result is treated as failure; the opened context is not stored in _inputCtx
        // in that case.
        if (ffmpeg.avformat_find_stream_info(inputCtx, null) != 0)
            throw new Exception("Could not find stream info");

        _inputCtx = inputCtx;
        Console.WriteLine("[InitInput] Input initialized successfully.");
    }

    #region Capture Control & Finalization

    public void StopCapture()
    {
        // Only clears the flag; no FFmpeg state is released here.
        _isCapturing = false;
    }

    /// <summary>
    /// Writes the trailer and frees the frame and packet.
    /// </summary>
    private unsafe void FinalizeRecording()
    {
        // The trailer is written before the frame and packet are freed, since writing it may still
        // flush buffered data.
        ffmpeg.av_write_trailer(_outputCtx);

        // Free the frame and packet
        if (_frame != null)
        {
            // av_frame_free takes a pointer to a pointer and nulls the local copy, so the field is
            // cleared separately.
            AVFrame* frame = _frame;
            ffmpeg.av_frame_free(&frame);
            _frame = null;
        }
        if (_packet != null)
        {
            AVPacket* pkt = _packet;
            ffmpeg.av_packet_free(&pkt);
            _packet = null;
        }
    }

    #endregion
}
