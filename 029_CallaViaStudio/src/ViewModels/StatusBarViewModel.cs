/*
 * Builds status bar text from two inputs: the recording and streaming status view models, watched
 * through PropertyChanged, and a metrics sample that each Update pulls from
 * StatusBarMetricsService. Start subscribes, resets and starts the metrics service and takes a
 * first sample. Update does nothing before that, and nothing here schedules it, so the caller must
 * call it repeatedly. Each refresh raises one change with an empty property name, the
 * INotifyPropertyChanged convention for all properties, so every display value is recomputed from
 * the current statuses and _sample. Stop unhooks and resets the service, and Dispose stops once
 * and blocks later Start calls.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Threading;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

public sealed class StatusBarViewModel : BaseViewModel, IDisposable
{
    private readonly StatusBarMetricsService _metrics;
    /// <summary>
    /// Latest snapshot from Read; any metric that is null shows as a dash.
    /// </summary>
    private StatusBarMetrics _sample;
    private bool _started;
    private bool _disposed;

    public RecordingStatusViewModel Recording { get; }

    public StreamingStatusViewModel Streaming { get; }

    public StatusBarViewModel(RecordingStatusViewModel recording, StreamingStatusViewModel streaming, StatusBarMetricsService metrics)
    {
        Recording = recording;
        Streaming = streaming;
        _metrics = metrics;
    }

    public bool IsRecordingActive => Recording.Status is RecordingStatus.Recording or RecordingStatus.Paused;
    public bool IsPaused => Recording.Status == RecordingStatus.Paused;
    public bool HasError => Recording.IsError || Streaming.Status == StreamingStatus.Error;
    public bool HasOutput => IsRecordingActive || Streaming.IsStreaming;
    /// <summary>
    /// Drops are flagged only while recording, paused or streaming, so a count left over after
    /// stopping isn't shown as a problem.
    /// </summary>
    public bool HasDrops => HasOutput && DroppedCount > 0;
    public string RecordTime => FormatDuration(IsRecordingActive ? Recording.Duration : TimeSpan.Zero);
    public string StreamTime => FormatDuration(Streaming.Duration);
    public string CpuText => _sample.CpuPercent is { } cpu ? $"{cpu:F1}%" : "—";
    public string GpuText => _sample.GpuPercent is { } gpu ? $"{gpu:F1}%" : "—";
    public string RamText => _sample.RamPercent is { } ram ? $"{ram:F1}%" : "—";
    /// <summary>
    /// Warning covers 70 up to but not including 90, and critical starts at 90; a null metric sets
    /// neither.
    /// </summary>
    public bool CpuWarning => _sample.CpuPercent is >= 70 and < 90;
    public bool CpuCritical => _sample.CpuPercent >= 90;
    public bool RamWarning => _sample.RamPercent is >= 70 and < 90;
    public bool RamCritical => _sample.RamPercent >= 90;
    public bool GpuWarning => _sample.GpuPercent is >= 70 and < 90;
    public bool GpuCritical => _sample.GpuPercent >= 90;
    public string RecordedFramesText => Math.Max(0, Recording.TotalFrames).ToString(CultureInfo.CurrentCulture);
    /// <summary>
    /// The target is fixed at 60 fps, e.g. "59.94 / 60.00".
    /// </summary>
    public string FpsText => _sample.FramesPerSecond is { } current ? $"{current:F2} / {60.0:F2}" : $"— / {60.0:F2}";
    /// <summary>
    /// While streaming, the count is network packet drops from the sample; otherwise it is recorded
    /// frame drops, clamped at zero.
    /// </summary>
    public long DroppedCount => Streaming.IsStreaming ? _sample.NetworkDropped : Math.Max(0, Recording.DroppedFrames);
    public string DroppedLabel => Localize(Streaming.IsStreaming ? "StatusBar_DroppedPackets" : "StatusBar_Dropped");
    public string DroppedText
    {
        get
        {
            // Until the sample carries stream metrics, the streamed count shows as a dash.
            if (Streaming.IsStreaming)
                return _sample.HasStreamMetrics ? _sample.NetworkDropped.ToString(CultureInfo.CurrentCulture) : "—";
            // The percent is drops over frames plus drops: 990 frames and 10 drops give 10/1000,
            // shown as "10 (1.0%)". A zero total yields 0 instead of NaN.
            var total = Recording.TotalFrames + DroppedCount; var percent = total > 0 ? DroppedCount / (double)total * 100 : 0; return $"{DroppedCount} ({percent:F1}%)";
        }
    }
    public string DroppedHint => Localize(Streaming.IsStreaming ? "StatusBar_NetworkDropsHint" : "StatusBar_RecordingDropsHint");

    /// <summary>
    /// Error details win, recording before streaming; otherwise the recording status picks the key,
    /// and streaming state decides only when recording is idle.
    /// </summary>
    public string Message => Recording.HasErrorDetails ? Recording.LastErrorText
        : Streaming.HasErrorDetails ? Streaming.LastErrorText
        : Localize(Recording.Status switch
        {
            RecordingStatus.Initializing => "StatusBar_Initializing",
            RecordingStatus.Recording => Streaming.IsStreaming ? "StatusBar_RecordingAndStreaming" : "StatusBar_Recording",
            RecordingStatus.Paused => "StatusBar_Paused",
            RecordingStatus.Stopping => "StatusBar_Stopping",
            RecordingStatus.Processing => "StatusBar_Processing",
            RecordingStatus.Remuxing => "StatusBar_Remuxing",
            RecordingStatus.Error => "StatusBar_Error",
            _ => Streaming.IsStreaming ? "StatusBar_Streaming"
                : Streaming.IsChangingState || Streaming.Status == StreamingStatus.Connecting ? "StatusBar_Connecting"
                : "StatusReady"
        });

    public void Start()
    {
        // Repeated Start calls are ignored, and a disposed instance never restarts.
        if (_started || _disposed) return;
        _started = true;
        Recording.PropertyChanged += OnStatusChanged;
        Streaming.PropertyChanged += OnStatusChanged;
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
        _metrics.Reset();
        _metrics.Start();
        Update();
    }

    public void Update()
    {
        if (!_started) return;
        _sample = _metrics.Read();
        Refresh();
    }

    private void OnStatusChanged(object? sender, PropertyChangedEventArgs e)
    {
        // nameof yields only the bare name, so "Status" and "LastErrorText" match events from
        // either status view model.
        if (e.PropertyName is nameof(RecordingStatusViewModel.Status)
            or nameof(RecordingStatusViewModel.LastErrorText) or nameof(StreamingStatusViewModel.IsChangingState))
            RefreshOnUiThread();
    }

    private void OnCultureChanged() => RefreshOnUiThread();
    private void RefreshOnUiThread()
    {
        if (Dispatcher.UIThread.CheckAccess()) Refresh();
        else Dispatcher.UIThread.Post(() => { if (_started) Refresh(); });
    }
    private void Refresh() => OnPropertyChanged(string.Empty);
    /// <summary>
    /// Total hours are cast instead of using Hours, so runs longer than a day keep counting: 26h 5m
    /// 3s gives "26:05:03".
    /// </summary>
    internal static string FormatDuration(TimeSpan duration) => $"{(long)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
    private static string Localize(string key) => LocalizationManager.Instance.Get(key);

    public void Stop()
    {
        // Clearing _started first turns later Update calls and pending posted refreshes into
        // no-ops.
        _started = false;
        Recording.PropertyChanged -= OnStatusChanged;
        Streaming.PropertyChanged -= OnStatusChanged;
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        _metrics.Reset();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
