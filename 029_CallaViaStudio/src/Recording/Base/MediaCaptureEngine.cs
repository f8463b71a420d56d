/*
 * Captures frames from an Avalonia visual and passes them to named outputs: a recording file, a
 * stream, a virtual camera and an optional separate audio file. InitializeComponents builds the
 * chain: the orchestrator captures frames, OnFrameCaptured hands each one to the distributor, and
 * the output manager registers outputs under the names "recording", "streaming", "virtualcamera"
 * and "audio-only". Capture is started and stopped in the background by OnHasOutputsChanged
 * whenever the output manager reports that outputs appeared or all of them are gone.
 * StopCaptureAsync removes outputs, waits for such a background stop, stops directly if capture is
 * still running, and then disposes everything through Cleanup; components are rebuilt on demand
 * the next time something starts. Events from the components are re-raised as this engine's own
 * events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using CallaVia.Studio.Recording.Interfaces;
using CallaVia.Studio.Recording.Components;
using CallaVia.Studio.Recording.VirtualCamera;
using Avalonia.Threading;

namespace CallaVia.Studio.Recording.Base;

public abstract class MediaCaptureEngine : IAsyncDisposable
{
    protected IFrameCapture? _frameCapture;
    protected IFrameDistributor? _frameDistributor;
    protected IRecordingMetrics? _recordingMetrics;
    protected ICaptureOrchestrator? _captureOrchestrator;
    protected IRecordingOutput? _recordingOutput;
    protected IOutputManager? _outputManager;

    protected readonly Avalonia.Visual _captureTarget;
    protected int _width;
    protected int _height;
    protected readonly RecorderSettings _settings;
    /// <summary>
    /// True only while the capture loop runs: it is set after the orchestrator has started and
    /// cleared in InternalStopCaptureAsync. It does not mean that a file is being written.
    /// </summary>
    protected bool _isRecording;
    protected CancellationTokenSource? _cts;
    protected IFrameOutput? _streamingOutput;
    protected readonly StreamingSettings _streamingSettings;
    protected IFrameOutput? _virtualCameraOutput;
    protected IFrameOutput? _audioOnlyOutput;
    protected RealTimeAudioCapture? _realTimeAudioCapture;
    /// <summary>
    /// The handlers are kept in fields so that the same delegate instances can later be
    /// unsubscribed from the recording output.
    /// </summary>
    private Action<string>? _recordingCompletedHandler;
    private Action<Exception>? _recordingErrorHandler;
    /// <summary>
    /// Holds the background stop started by OnHasOutputsChanged so that StopCaptureAsync can wait
    /// for it before it cleans up.
    /// </summary>
    private Task? _pendingStopTask;

    public event Action<RecordingStatus>? StatusChanged;
    public event Action<RecordingProgress>? ProgressUpdated;
    public event Action<string>? RecordingCompleted;
    public event Action<Exception>? RecordingError;
    public event Action<StreamingStatus>? StreamingStatusChanged;
    public event Action<double>? VirtualCameraFpsUpdated;
    public event Action<double>? AudioLevelUpdated;
    
    protected string _outputPath = string.Empty;
    protected readonly object _virtualCameraLock = new();
    /// <summary>
    /// One monitor serves the engine's whole lifetime: it is passed to RealTimeAudioCapture and
    /// reset on disable and on cleanup, but never replaced.
    /// </summary>
    protected readonly AudioLevelMonitor _audioLevelMonitor = new();


    /// <summary>
    /// A width or height of zero or less falls back to 1280x720, and null settings objects are
    /// replaced by defaults. The level subscription is made once here and is never removed.
    /// </summary>
    protected MediaCaptureEngine(Visual target, int w, int h, RecorderSettings? settings = null, StreamingSettings? streamingSettings = null)
    {
        _captureTarget = target ?? throw new ArgumentNullException(nameof(target));
        _width = w > 0 ? w : 1280;
        _height = h > 0 ? h : 720;
        _settings = settings ?? new RecorderSettings();
        _streamingSettings = streamingSettings ?? new StreamingSettings();
        
        _audioLevelMonitor.LevelUpdated += OnAudioLevelUpdated;
    }
    
    private void OnAudioLevelUpdated(double level)
    {
        // Post queues the event on the UI thread without waiting, so AudioLevelUpdated handlers
        // can touch controls and do not block the audio thread.
        Dispatcher.UIThread.Post(() => 
        {
            AudioLevelUpdated?.Invoke(level);
        });
    }

    protected MediaCaptureEngine(RecorderConfiguration config)
        : this(config.CaptureTarget, config.Width, config.Height, config.Settings, config.StreamingSettings)
    {}

    /// <summary>
    /// A value of zero or less keeps the current width, height or frame rate, but adaptiveFps is
    /// always overwritten. The new size and rate reach only components built after this call,
    /// because InitializeComponents runs only while the orchestrator or the output manager is null.
    /// </summary>
    public async Task StartCaptureAsync(int width, int height, int frameRate, bool adaptiveFps = true, CancellationToken ct = default)
    {
        _width = width > 0 ? width : _width;
        _height = height > 0 ? height : _height;
        _settings.FrameRate = frameRate > 0 ? frameRate : _settings.FrameRate;
        _settings.AdaptiveFrameRate = adaptiveFps;
        await InternalStartCaptureAsync(ct);
    }

    private async Task InternalStartCaptureAsync(CancellationToken ct = default)
    {
        // A second start while capture is running does nothing.
        if (_isRecording) return;
        
        UpdateStatus(RecordingStatus.Initializing);
        
        if (_captureOrchestrator == null || _outputManager == null)
        {
            InitializeComponents();
        }
        
        // The linked source lets either the caller's token or the _cts.Cancel call in
        // InternalStopCaptureAsync cancel the orchestrator.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        
        if (_captureOrchestrator != null)
        {
            await _captureOrchestrator.StartAsync(_cts.Token);
        }
        
        _recordingMetrics?.StartTracking();
        
        _isRecording = true;
        UpdateStatus(RecordingStatus.Recording);
    }
    
    public async Task EnableRecordingAsync(string outputPath, RecorderSettings settings)
    {
        // Only one recording output may exist at a time; DisableRecordingAsync or Cleanup clears
        // the field.
        if (_recordingOutput != null)
        {
            throw new InvalidOperationException("Запись уже включена. Сначала вызовите DisableRecordingAsync");
        }
        
        _outputPath = outputPath ?? throw new ArgumentNullException(nameof(outputPath));
        
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));
        
        // The values are copied into the existing _settings object rather than replacing it, so
        // any other holder of that object sees the new values.
        _settings.FrameRate = settings.FrameRate;
        _settings.VideoQuality = settings.VideoQuality;
        _settings.VideoBitrate = settings.VideoBitrate;
        _settings.AudioBitrate = settings.AudioBitrate;
        _settings.EncodingPreset = settings.EncodingPreset;
        _settings.AudioDevice = settings.AudioDevice;
        _settings.HardwareEncoder = settings.HardwareEncoder;
        _settings.AutoHardwareAcceleration = settings.AutoHardwareAcceleration;
        _settings.EnableDesktopAudio = settings.EnableDesktopAudio;
        _settings.DesktopAudioDevice = settings.DesktopAudioDevice;
        _settings.MicrophoneVolume = settings.MicrophoneVolume;
        _settings.DesktopAudioVolume = settings.DesktopAudioVolume;
        _settings.EnableSecondMicrophone = settings.EnableSecondMicrophone;
        _settings.SecondMicrophoneDevice = settings.SecondMicrophoneDevice;
        _settings.SecondMicrophoneVolume = settings.SecondMicrophoneVolume;
        _settings.SaveSeparateAudioTrack = settings.SaveSeparateAudioTrack;
        _settings.SeparateAudioFormat = settings.SeparateAudioFormat;
        _settings.SeparateAudioBitrate = settings.SeparateAudioBitrate;
        _settings.AudioSyncOffset = settings.AudioSyncOffset;
        
        _recordingOutput = Components.FFmpegRecordingOutputFactory.Create();
        
        _recordingCompletedHandler = (path) => RecordingCompleted?.Invoke(path);
        _recordingErrorHandler = (ex) => RecordingError?.Invoke(ex);
        
        _recordingOutput.RecordingCompleted += _recordingCompletedHandler;
        _recordingOutput.RecordingError += _recordingErrorHandler;

       
  try
     {
         // If the output fails to start, the handlers are detached and the output is disposed and
         // cleared, so a retry does not hit the "already enabled" check above.
         await _recordingOutput.StartAsync(_outputPath, _width, _height, _settings.FrameRate, _settings);
     }
     catch
     {
         _recordingOutput.RecordingCompleted -= _recordingCompletedHandler;
         _recordingOutput.RecordingError -= _recordingErrorHandler;
         _recordingOutput.Dispose();
         _recordingOutput = null;
         _recordingCompletedHandler = null;
         _recordingErrorHandler = null;
         throw;
     }
        
        if (_captureOrchestrator == null || _outputManager == null)
        {
            InitializeComponents();
        }
        // Adding the first output can make the output manager raise HasOutputsChanged, which
        // starts capture in the background.
        if (_outputManager != null)
        {
            await _outputManager.AddOutputAsync("recording", _recordingOutput);
        }
        
        if (_settings.SaveSeparateAudioTrack)
        {
            await StartAudioOnlyRecordingAsync();
        }
        
        // The audio capture is created once and reused; Start is called on every enable and Stop
        // in DisableRecordingAsync.
        if (_realTimeAudioCapture == null)
        {
            _realTimeAudioCapture = new RealTimeAudioCapture(_audioLevelMonitor);
        }
        _realTimeAudioCapture.Start();
        
        _recordingMetrics?.StartTracking();
        UpdateStatus(RecordingStatus.Recording);
    }
    
    public async Task StopCaptureAsync()
    {
        // Outputs are removed first. Removing the last one can also trigger a background stop,
        // which is awaited before the direct stop and Cleanup run.
        await DisableAllOutputsAsync();
        
        // The field is read into a local once, and the stop it refers to is awaited before the
        // direct stop below.
        var pendingStop = _pendingStopTask;
        if (pendingStop != null)
        {
            await pendingStop;
        }
        
        // This covers a run where no background stop was started, for example when the output
        // manager never reported that all outputs were gone.
        if (_isRecording)
        {
            await InternalStopCaptureAsync();
        }
        
        Cleanup();
    }

    private async Task InternalStopCaptureAsync()
    {
        // Both the background stop and StopCaptureAsync call this method, so a second call returns
        // here without raising the status again.
        if (!_isRecording)
            return;
        
        UpdateStatus(RecordingStatus.Stopping);
        
        if (_captureOrchestrator != null)
        {
            try
            {
                await _captureOrchestrator.StopAsync();
            }
            catch (TaskCanceledException)
            {
            }
        }
        
        // The token is cancelled only after the orchestrator's own stop has finished; a
        // TaskCanceledException from that stop is swallowed so the state still changes.
        _cts?.Cancel();
        _recordingMetrics?.StopTracking();
      
        _isRecording = false;
        UpdateStatus(RecordingStatus.Completed);
    }
    
    public async Task DisableAllOutputsAsync()
    {
        // Outputs are removed one after another in a fixed order: recording, then streaming, then
        // the virtual camera.
        await DisableRecordingAsync();
        await DisableStreamingAsync();
        await DisableVirtualCameraAsync();
    }
    
    public async Task DisableRecordingAsync()
    {
        // This runs only when both the output and the manager exist. The audio meter and metrics
        // stop before the output is removed, and the output reference is cleared without calling
        // Dispose here.
        if (_recordingOutput != null && _outputManager != null)
        {
            UpdateStatus(RecordingStatus.Stopping);
            _realTimeAudioCapture?.Stop();
            _audioLevelMonitor.Reset();
            _recordingMetrics?.StopTracking();
            await _outputManager.RemoveOutputAsync("recording");
            
            if (_recordingCompletedHandler != null)
            {
                _recordingOutput.RecordingCompleted -= _recordingCompletedHandler;
            }
            if (_recordingErrorHandler != null)
            {
                _recordingOutput.RecordingError -= _recordingErrorHandler;
            }
            
            _recordingOutput = null;
            _recordingCompletedHandler = null;
            _recordingErrorHandler = null;
        }
        
        // The separate audio track is stopped even when there was no recording output.
        await StopAudioOnlyRecordingAsync();
    }
    
    public async Task DisableStreamingAsync()
    {
        if (_streamingOutput != null)
        {
            await StopStreamingAsync();
        }
    }
    
    public async Task DisableVirtualCameraAsync()
    {
        await StopVirtualCameraAsync();
    }

    /// <summary>
    /// Passing the stored _streamingSettings object itself means the field-by-field copy in
    /// EnableStreamingAsync leaves its values unchanged.
    /// </summary>
    public async Task EnableConfiguredOutputsAsync()
    {
        if (_streamingSettings.IsEnabled)
        {
            await EnableStreamingAsync(_streamingSettings);
        }

        if (_settings.VirtualCamera?.EnableVirtualCamera == true)
        {
            await EnableVirtualCameraAsync(_settings.VirtualCamera);
        }
    }
    
    public async Task EnableStreamingAsync(StreamingSettings settings)
    {
        if (_streamingOutput != null)
        {
            throw new InvalidOperationException("Стриминг уже включен. Сначала вызовите DisableStreamingAsync");
        }
        
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));
        
        // The values are copied into the existing object, which StartStreamingAsync and
        // StreamingOutputFactory read later.
        _streamingSettings.IsEnabled = settings.IsEnabled;
        _streamingSettings.RtmpUrl = settings.RtmpUrl;
        _streamingSettings.StreamKey = settings.StreamKey;
        _streamingSettings.StreamingBitrate = settings.StreamingBitrate;
        _streamingSettings.StreamingWidth = settings.StreamingWidth;
        _streamingSettings.StreamingHeight = settings.StreamingHeight;
        _streamingSettings.StreamingFrameRate = settings.StreamingFrameRate;
        _streamingSettings.StreamingPreset = settings.StreamingPreset;
        _streamingSettings.EnableAudio = settings.EnableAudio;
        _streamingSettings.AudioDevice = settings.AudioDevice;
        _streamingSettings.AudioBitrate = settings.AudioBitrate;
        _streamingSettings.EnableDesktopAudio = settings.EnableDesktopAudio;
        _streamingSettings.DesktopAudioDevice = settings.DesktopAudioDevice;
        _streamingSettings.MicrophoneVolume = settings.MicrophoneVolume;
        _streamingSettings.DesktopAudioVolume = settings.DesktopAudioVolume;
        _streamingSettings.EnableSecondMicrophone = settings.EnableSecondMicrophone;
        _streamingSettings.SecondMicrophoneDevice = settings.SecondMicrophoneDevice;
        _streamingSettings.SecondMicrophoneVolume = settings.SecondMicrophoneVolume;
        _streamingSettings.ConnectionTimeout = settings.ConnectionTimeout;
        _streamingSettings.BufferSize = settings.BufferSize;
        _streamingSettings.AutoReconnect = settings.AutoReconnect;
        _streamingSettings.Platform = settings.Platform;
        
        // With IsEnabled false the settings are only stored and nothing starts.
        if (_streamingSettings.IsEnabled)
        {
            await StartStreamingAsync();
        }
    }
    
    public async Task EnableVirtualCameraAsync(VirtualCameraSettings settings)
    {
        if (_virtualCameraOutput != null)
        {
            throw new InvalidOperationException("Виртуальная камера уже включена. Сначала вызовите DisableVirtualCameraAsync");
        }
        
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));
        
        // Unlike the other enable methods, this stores the caller's object itself, not a copy of
        // its values.
        _settings.VirtualCamera = settings;
        
        if (_settings.VirtualCamera.EnableVirtualCamera)
        {
            await StartVirtualCameraAsync();
        }
    }
    
    /// <summary>
    /// The distributor must exist before the output manager that wraps it. Frame rate, size and
    /// bitrate are passed as plain values, and a null VideoBitrate becomes 2500. Later changes to
    /// _settings reach these components only after they are rebuilt.
    /// </summary>
    protected void InitializeComponents()
    {
        _frameCapture = new FrameCaptureService(_captureTarget, _width, _height);
        _frameCapture.Initialize();
        
        _frameDistributor = new FrameDistributor();
        _outputManager = new OutputManager(_frameDistributor);
        _outputManager.HasOutputsChanged += OnHasOutputsChanged;
        
        _recordingMetrics = new RecordingMetricsCollector(_settings.FrameRate, _width, _height, _settings.VideoBitrate ?? 2500, _settings.VideoQuality);
        _recordingMetrics.ProgressUpdated += (progress) => ProgressUpdated?.Invoke(progress);
        
        _captureOrchestrator = new CaptureOrchestrator(_frameCapture, _settings.FrameRate, _settings.AdaptiveFrameRate);
        _captureOrchestrator.FrameCaptured += OnFrameCaptured;
        _captureOrchestrator.CaptureError += (ex) => RecordingError?.Invoke(ex);
    }
    
    /// <summary>
    /// When outputs appear, capture starts fire-and-forget and any error is raised as
    /// RecordingError. When the last output goes, the stop task is kept in _pendingStopTask and any
    /// error from it is swallowed.
    /// </summary>
    private void OnHasOutputsChanged(bool hasOutputs)
    {
        if (hasOutputs && !_isRecording)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await InternalStartCaptureAsync();
                }
                catch (Exception ex)
                {
                    RecordingError?.Invoke(ex);
                }
            });
        }
        else if (!hasOutputs && _isRecording)
        {
            _pendingStopTask = Task.Run(async () =>
            {
                try
                {
                    await InternalStopCaptureAsync();
                }
                catch (Exception)
                {
                }
            });
        }
    }
    
    /// <summary>
    /// Frames with null Data are skipped. Distribution is awaited by blocking this callback, so
    /// each frame is counted in the metrics only after every output has been handed the frame.
    /// </summary>
    private void OnFrameCaptured(CapturedFrame frame)
    {
        if (_frameDistributor != null && frame.Data != null)
        {
            _frameDistributor.DistributeFrameAsync(frame.Data).GetAwaiter().GetResult();
            _recordingMetrics?.RegisterProcessedFrame();
            _recordingMetrics?.RegisterBytesWritten(frame.Data.Length);
        }
    }

    /// <summary>
    /// The orchestrator is disposed first so that no further frames arrive while the capture
    /// service, distributor, manager and metrics are torn down after it.
    /// </summary>
    protected void CleanupComponents()
    {
        if (_captureOrchestrator != null)
        {
            _captureOrchestrator.FrameCaptured -= OnFrameCaptured;
            _captureOrchestrator.CaptureError -= (ex) => RecordingError?.Invoke(ex);
            _captureOrchestrator.Dispose();
            _captureOrchestrator = null;
        }

        _frameCapture?.Dispose();
        _frameCapture = null;

        _frameDistributor?.ClearOutputs();
        _frameDistributor = null;

        _outputManager?.Dispose();
        _outputManager = null;

        (_recordingMetrics as IDisposable)?.Dispose();
        _recordingMetrics = null;
    }

    protected void UpdateStatus(RecordingStatus st) => StatusChanged?.Invoke(st);

    /// <summary>
    /// Errors from disposing the streaming, virtual camera and audio-only outputs are ignored, so
    /// one failing output does not stop the rest of the teardown.
    /// </summary>
    protected void Cleanup()
    {
        CleanupComponents();
        
        _cts?.Dispose();
        _cts = null;
        
        if (_recordingOutput != null)
        {
            if (_recordingCompletedHandler != null)
            {
                _recordingOutput.RecordingCompleted -= _recordingCompletedHandler;
            }
            if (_recordingErrorHandler != null)
            {
                _recordingOutput.RecordingError -= _recordingErrorHandler;
            }
            
            _recordingOutput.Dispose();
            _recordingOutput = null;
            _recordingCompletedHandler = null;
            _recordingErrorHandler = null;
        }

        try { _streamingOutput?.Dispose(); } catch { }
        _streamingOutput = null;

        try { _virtualCameraOutput?.Dispose(); } catch { }
        _virtualCameraOutput = null;

        try { _audioOnlyOutput?.Dispose(); } catch { }
        _audioOnlyOutput = null;

        _realTimeAudioCapture?.Dispose();
        _realTimeAudioCapture = null;

        _audioLevelMonitor.Reset();
    }

    /// <summary>
    /// Outputs can be toggled or added only while capture runs; otherwise these methods return
    /// false without touching the manager.
    /// </summary>
    public async Task<bool> ToggleOutputAsync(string outputName, bool enable)
    {
        if (!_isRecording || _outputManager == null)
            return false;
        
        return await _outputManager.ToggleOutputAsync(outputName, enable);
    }

    public bool IsOutputActive(string outputName) => _outputManager?.HasOutput(outputName) ?? false;

    public async Task<bool> AddCustomOutputAsync(string outputName, IFrameOutput output)
    {
        if (!_isRecording || _outputManager == null)
            return false;
        
        return await _outputManager.AddOutputAsync(outputName, output);
    }

    /// <summary>
    /// Removal is allowed even when capture is not running, as long as the manager exists.
    /// </summary>
    public async Task<bool> RemoveCustomOutputAsync(string outputName)
    {
        if (_outputManager == null)
            return false;
        
        return await _outputManager.RemoveOutputAsync(outputName);
    }

    /// <summary>
    /// The method returns early if a stream is already active or streaming is disabled, and also
    /// when the factory returns null. The output is started before it is added, so it is ready when
    /// frames arrive.
    /// </summary>
    private async Task StartStreamingAsync()
    {
        if (_streamingOutput != null || !_streamingSettings.IsEnabled)
            return;
        
        if (_captureOrchestrator == null || _outputManager == null)
        {
            InitializeComponents();
        }
        
        _streamingOutput = StreamingOutputFactory.Create(_streamingSettings, _width, _height, _settings.FrameRate);
        
        if (_streamingOutput == null)
            return;
        
        await InitializeStreamingOutput(_streamingOutput);
        await _outputManager.AddOutputAsync("streaming", _streamingOutput);
    }
    
    private async Task InitializeStreamingOutput(IFrameOutput streamingOutput)
    {
        // Only a WindowsRTMPStreamOutput gets its events wired to this engine and is started
        // explicitly here; any other output type is added as it is.
        switch (streamingOutput)
        {
            case Components.Streaming.WindowsRTMPStreamOutput winRtmp:
                winRtmp.StatusChanged += (status) => StreamingStatusChanged?.Invoke(status);
                winRtmp.StreamingError += (error) => RecordingError?.Invoke(new Exception(error));
                await winRtmp.StartAsync();
                break;
        }
    }
    
    private async Task StopStreamingAsync()
    {
        if (_streamingOutput == null)
            return;
        
        // The stream is removed from the manager only while capture runs, but it is always stopped
        // and disposed afterwards.
        if (_isRecording && _outputManager != null)
        {
            await _outputManager.RemoveOutputAsync("streaming");
        }
        
        await CleanupStreamingOutput(_streamingOutput);
        _streamingOutput = null;
    }
    
    private async Task CleanupStreamingOutput(IFrameOutput streamingOutput)
    {
        switch (streamingOutput)
        {
            case Components.Streaming.WindowsRTMPStreamOutput winRtmp:
                await winRtmp.StopAsync();
                winRtmp.StatusChanged -= (status) => StreamingStatusChanged?.Invoke(status);
                winRtmp.StreamingError -= (error) => RecordingError?.Invoke(new Exception(error));
                break;
        }
        
        streamingOutput?.Dispose();
    }
    
    public StreamingStatus StreamingStatus
    {
        get
        {
            return StreamingStatus.Stopped;
        }
    }

    private async Task StartVirtualCameraAsync()
    {
        if (_settings.VirtualCamera?.EnableVirtualCamera != true)
            return;

        // Any exception while creating, starting or adding the camera makes the engine stop and
        // clear it. The exception is not rethrown and not reported.
        try
        {
            if (_captureOrchestrator == null || _outputManager == null)
            {
                InitializeComponents();
            }

            _virtualCameraOutput = VirtualCameraOutputFactory.Create(_settings.VirtualCamera!);
            
            if (_virtualCameraOutput == null)
                return;
            
            await InitializeVirtualCameraOutput(_virtualCameraOutput);
            await _outputManager.AddOutputAsync("virtualcamera", _virtualCameraOutput);
        }
        catch
        {
            await StopVirtualCameraAsync();
        }
    }
    
    private async Task InitializeVirtualCameraOutput(IFrameOutput virtualCameraOutput)
    {
        switch (virtualCameraOutput)
        {
            case Components.VirtualCamera.WindowsVirtualCameraOutput winVc:
                winVc.CameraError += (error) => RecordingError?.Invoke(new Exception(error));
                winVc.StatsUpdated += (fps) => VirtualCameraFpsUpdated?.Invoke(fps);
                // The camera is started with the engine's current size and frame rate.
                await winVc.StartAsync(_width, _height, _settings.FrameRate);
                break;
        }
    }

    private async Task StopVirtualCameraAsync()
    {
        if (_virtualCameraOutput == null)
            return;

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // While capture runs, the camera is removed through the manager. Otherwise it is stopped
        // directly and errors are ignored; in both cases the field is cleared.
        if (_isRecording && _outputManager != null)
        {
            await _outputManager.RemoveOutputAsync("virtualcamera");
        }
        else
        {
            // Если записи нет - останавливаем VirtualCamera напрямую
            try
            {
                await CleanupVirtualCameraOutput(_virtualCameraOutput);
            }
            catch (Exception)
            {
            }
        }
        _virtualCameraOutput = null;

        stopwatch.Stop();
    }
    
    private async Task CleanupVirtualCameraOutput(IFrameOutput virtualCameraOutput)
    {
        switch (virtualCameraOutput)
        {
            case Components.VirtualCamera.WindowsVirtualCameraOutput winVc:
                await winVc.StopAsync();
                winVc.CameraError -= (error) => RecordingError?.Invoke(new Exception(error));
                break;
        }
    }

    private async Task StartAudioOnlyRecordingAsync()
    {
        if (_audioOnlyOutput != null)
            return;

        try
        {
            string audioPath = GenerateAudioOnlyPath(_outputPath, _settings.SeparateAudioFormat);
            
            // The separate audio file is written only on Windows; on other systems nothing
            // happens. Errors are raised as RecordingError instead of thrown, so the main
            // recording goes on.
            if (OperatingSystem.IsWindows())
            {
                var audioOutput = new Components.Platform.WindowsAudioOnlyRecordingOutput();
                audioOutput.RecordingCompleted += (path) => { };
                audioOutput.RecordingError += (ex) => { };
                
                await audioOutput.StartAsync(audioPath, _settings);
                _audioOnlyOutput = audioOutput;
                
                if (_outputManager != null)
                {
                    await _outputManager.AddOutputAsync("audio-only", _audioOnlyOutput);
                }
            }
        }
        catch (Exception ex)
        { 
            RecordingError?.Invoke(ex);
        }
    }

    private async Task StopAudioOnlyRecordingAsync()
    {
        if (_audioOnlyOutput == null)
            return;

        // Errors during removal or disposal are ignored, and in that case the field keeps its
        // value.
        try
        {
            if (_outputManager != null)
            {
                await _outputManager.RemoveOutputAsync("audio-only");
            }
            
            _audioOnlyOutput?.Dispose();
            _audioOnlyOutput = null;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Example: "/videos/clip.mp4" with format "WAV" gives "/videos/clip_audio.wav". A path with no
    /// directory part gives a bare file name.
    /// </summary>
    private string GenerateAudioOnlyPath(string videoPath, string format)
    {
        string directory = System.IO.Path.GetDirectoryName(videoPath) ?? "";
        string filenameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(videoPath);
        string audioExt = format.ToLowerInvariant();
        return System.IO.Path.Combine(directory, $"{filenameWithoutExt}_audio.{audioExt}");
    }

    public async ValueTask DisposeAsync()
    {
        if (_isRecording)
        {
            // StopCaptureAsync already runs Cleanup. The second run below finds the fields already
            // null and only resets the level monitor again.
            await StopCaptureAsync();
        }
        Cleanup();
        GC.SuppressFinalize(this);
    }
}
