/*
 * Holds the toolbar recording badge state: the recording status, live progress counters,
 * disk-space indication, the last error and the last recorded file. It derives labels, visibility
 * and flags from these for binding. Setting Status recomputes StatusText and IsVisible, and
 * entering Initializing or Recording hides the last-recording actions. Setting a non-empty
 * LastRecordedFilePath shows the Play button and starts a ten-second one-shot timer. When the
 * timer fires, it hides the button on the UI thread and moves a Completed status back to Idle.
 * UpdateProgress, Reset and SetFailure write through the public setters, so each change raises its
 * own notifications.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;
using Avalonia.Threading;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services.Recording;
using Timer = System.Timers.Timer;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// ViewModel для отображения состояния записи в панели инструментов.
/// </summary>
public class RecordingStatusViewModel : INotifyPropertyChanged
{
    private RecordingStatus _status;
    internal Action? CancelCountdown { get; set; }
    /// <summary>
    /// A positive value means a countdown is running; each change re-raises the flags derived from
    /// it.
    /// </summary>
    public int CountdownSeconds
    {
        get;
        set
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsCountingDown));
            OnPropertyChanged(nameof(CanToggleRecording));
            OnPropertyChanged(nameof(ShowRecordLabel));
        }
    }

    public bool IsCountingDown => CountdownSeconds > 0;
    /// <summary>
    /// A state change in progress blocks toggling, except while a countdown is running.
    /// </summary>
    public bool CanToggleRecording => !IsChangingState || IsCountingDown;
    /// <summary>
    /// The record label shows only when neither recording nor counting down.
    /// </summary>
    public bool ShowRecordLabel => !IsRecording && !IsCountingDown;
    private RecordingSource _recordingSource = RecordingSource.None;
    private TimeSpan _duration;
    private double _frameRate;
    private long _totalFrames;
    private int _droppedFrames;
    private double _bitrate;
    private string _statusText = string.Empty;
    private bool _isVisible;
    private bool _isChangingState;
    private string? _lastRecordedFilePath;
    private bool _showPlayButton;
    private System.Timers.Timer? _hidePlayButtonTimer;
    private double _remuxProgress;
    private string _durationText = "00:00:00";
    /// <summary>
    /// Set by SetFailure only when the failure is a GPU output capability exception; cleared by
    /// Reset.
    /// </summary>
    private GpuOutputCapabilityDiagnostic? _lastCapabilityDiagnostic;
    private string _lastErrorText = string.Empty;
    /// <summary>
    /// Kept as Unknown whenever monitoring is off, so the Warning and Critical flags are both false
    /// then.
    /// </summary>
    private RecordingDiskSpaceLevel _diskSpaceLevel;
    private bool _isDiskSpaceVisible;
    private string _diskSpaceText = string.Empty;
    private string _diskSpaceTooltip = string.Empty;
    /// <summary>
    /// Stays set only while its VideoPath equals LastRecordedFilePath; the path setter drops it
    /// otherwise.
    /// </summary>
    private RecordingArtifactBundle? _lastRecordingArtifacts;

    /// <summary>
    /// Текущее состояние записи.
    /// Переход в Initializing или Recording скрывает действия последней записи.
    /// </summary>
    public RecordingStatus Status
    {
        get => _status;
        set
        {
            if (_status != value)
            {
                // Last-recording actions are hidden before the new status is stored and announced.
                if (value is RecordingStatus.Initializing or RecordingStatus.Recording)
                    HideLastRecordingActions();
                _status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowRecordLabel));
                OnPropertyChanged(nameof(IsRecording));
                OnPropertyChanged(nameof(IsInitializing));
                OnPropertyChanged(nameof(IsRemuxing));
                OnPropertyChanged(nameof(IsError));
                OnPropertyChanged(nameof(IsCompleted));
                // Text and visibility are derived from the status alone and are refreshed on every
                // status change.
                UpdateStatusText();
                UpdateVisibility();
            }
        }
    }

    /// <summary>
    /// Источник записи (CallaVia или внешний).
    /// </summary>
    public RecordingSource RecordingSource
    {
        get => _recordingSource;
        set
        {
            if (_recordingSource != value)
            {
                _recordingSource = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsRecordingFromCallaVia));
                UpdateStatusText();
            }
        }
    }

    public bool IsRecordingFromCallaVia => _recordingSource == RecordingSource.CallaVia;

    /// <summary>
    /// Длительность записи.
    /// </summary>
    public TimeSpan Duration
    {
        get => _duration;
        set
        {
            if (_duration != value)
            {
                _duration = value;
                OnPropertyChanged();
                // DurationText follows every duration change, including a reset to zero.
                UpdateDurationText();
            }
        }
    }

    /// <summary>
    /// Форматированный текст длительности (HH:mm:ss).
    /// </summary>
    public string DurationText
    {
        get => _durationText;
        private set { if (_durationText != value) { _durationText = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Текущая частота кадров.
    /// </summary>
    public double FrameRate
    {
        get => _frameRate;
        set
        {
            // Changes of 0.01 or less are ignored to limit notifications; for example, 29.995 to
            // 30.0 raises nothing.
            if (Math.Abs(_frameRate - value) > 0.01)
            {
                _frameRate = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(FrameRateText));
            }
        }
    }

    /// <summary>
    /// Форматированный текст частоты кадров.
    /// </summary>
    public string FrameRateText => $"{_frameRate:F1} FPS";

    /// <summary>
    /// Общее количество записанных кадров.
    /// </summary>
    public long TotalFrames
    {
        get => _totalFrames;
        set
        {
            if (_totalFrames != value)
            {
                _totalFrames = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Количество пропущенных кадров.
    /// </summary>
    public int DroppedFrames
    {
        get => _droppedFrames;
        set
        {
            if (_droppedFrames != value)
            {
                _droppedFrames = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DroppedFramesText));
            }
        }
    }

    /// <summary>
    /// Форматированный текст пропущенных кадров.
    /// </summary>
    public string DroppedFramesText => _droppedFrames > 0 ? $"Пропущено: {_droppedFrames}" : string.Empty;

    /// <summary>
    /// Текущий битрейт.
    /// </summary>
    public double Bitrate
    {
        get => _bitrate;
        set
        {
            // The same 0.01 threshold applies; BitrateText is empty for zero or negative values.
            if (Math.Abs(_bitrate - value) > 0.01)
            {
                _bitrate = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(BitrateText));
            }
        }
    }

    /// <summary>
    /// Форматированный текст битрейта.
    /// </summary>
    public string BitrateText => _bitrate > 0 ? $"{_bitrate:F0} кбит/с" : string.Empty;

    /// <summary>
    /// Текст статуса для отображения на значке - обновляется только при смене состояния.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set { if (_statusText != value) { _statusText = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Состояние смены режима записи (показывает спиннер).
    /// </summary>
    public bool IsChangingState
    {
        get => _isChangingState;
        set
        {
            if (_isChangingState != value)
            {
                _isChangingState = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanToggleRecording));
            }
        }
    }

    /// <summary>
    /// Видимость значка.
    /// </summary>
    public bool IsVisible
    {
        get => _isVisible;
        private set { if (_isVisible != value) { _isVisible = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Показывает ли сейчас запись.
    /// </summary>
    public bool IsRecording => _status == RecordingStatus.Recording;

    /// <summary>
    /// Запись завершена.
    /// </summary>
    public bool IsCompleted => _status == RecordingStatus.Completed;

    /// <summary>
    /// Инициализация записи.
    /// </summary>
    public bool IsInitializing => _status == RecordingStatus.Initializing;

    /// <summary>
    /// Ошибка записи.
    /// </summary>
    public bool IsError => _status == RecordingStatus.Error;

    /// <summary>
    /// Сырой текст ошибки для подробного просмотра (не очищается при сбросе статуса).
    /// </summary>
    public string LastErrorText
    {
        get => _lastErrorText;
        private set
        {
            // Plain status changes never touch this text; only Reset and SetFailure replace it.
            if (_lastErrorText == value) return;
            _lastErrorText = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasErrorDetails));
        }
    }

    public bool HasErrorDetails => !string.IsNullOrEmpty(_lastErrorText);

    public GpuOutputCapabilityDiagnostic? LastCapabilityDiagnostic
    {
        get => _lastCapabilityDiagnostic;
        private set
        {
            // Compared by reference, so a different but equal diagnostic object still raises a
            // change.
            if (ReferenceEquals(_lastCapabilityDiagnostic, value)) return;
            _lastCapabilityDiagnostic = value;
            OnPropertyChanged();
        }
    }

    public bool IsDiskSpaceVisible
    {
        get => _isDiskSpaceVisible;
        private set
        {
            if (_isDiskSpaceVisible == value) return;
            _isDiskSpaceVisible = value;
            OnPropertyChanged();
        }
    }

    public string DiskSpaceText
    {
        get => _diskSpaceText;
        private set
        {
            if (_diskSpaceText == value) return;
            _diskSpaceText = value;
            OnPropertyChanged();
        }
    }

    public string DiskSpaceTooltip
    {
        get => _diskSpaceTooltip;
        private set
        {
            if (_diskSpaceTooltip == value) return;
            _diskSpaceTooltip = value;
            OnPropertyChanged();
        }
    }

    public bool IsDiskSpaceWarning => _diskSpaceLevel == RecordingDiskSpaceLevel.Warning;

    /// <summary>
    /// Critical or any higher level counts as critical.
    /// </summary>
    public bool IsDiskSpaceCritical => _diskSpaceLevel >= RecordingDiskSpaceLevel.Critical;

    internal void ApplyDiskSpace(RecordingDiskSpaceSnapshot snapshot)
    {
        // When monitoring is off, the level is treated as Unknown and the badge texts are cleared.
        var level = snapshot.IsMonitoring ? snapshot.Level : RecordingDiskSpaceLevel.Unknown;
        var levelChanged = level != _diskSpaceLevel;
        IsDiskSpaceVisible = snapshot.IsMonitoring;
        DiskSpaceText = snapshot.IsMonitoring ? RecordingDiskSpaceText.Status(snapshot) : string.Empty;
        DiskSpaceTooltip = snapshot.IsMonitoring ? RecordingDiskSpaceText.Tooltip(snapshot) : string.Empty;
        // Texts update on every call through their setters; the Warning and Critical flags are
        // raised only when the level changes.
        if (!levelChanged) return;
        _diskSpaceLevel = level;
        OnPropertyChanged(nameof(IsDiskSpaceWarning));
        OnPropertyChanged(nameof(IsDiskSpaceCritical));
    }

    internal RecordingArtifactBundle? LastRecordingArtifacts => _lastRecordingArtifacts;

    internal void SetLastRecordingArtifacts(RecordingArtifactBundle artifacts)
    {
        ArgumentNullException.ThrowIfNull(artifacts);
        _lastRecordingArtifacts = artifacts;
        // For the same path, only a notification is raised, so bindings re-read the new bundle
        // without restarting the Play timer. A different path goes through the setter, which keeps
        // the bundle because the paths match, and starts the timer.
        if (_lastRecordedFilePath == artifacts.VideoPath)
            OnPropertyChanged(nameof(LastRecordedFilePath));
        else
            LastRecordedFilePath = artifacts.VideoPath;
    }

    /// <summary>
    /// Путь к последнему завершённому файлу записи.
    /// При установке непустого пути показывает Play-кнопку и запускает таймер её скрытия.
    /// </summary>
    public string? LastRecordedFilePath
    {
        get => _lastRecordedFilePath;
        set
        {
            // Any path that differs from the bundle's video path drops the bundle, even when the
            // path itself is unchanged.
            if (_lastRecordingArtifacts?.VideoPath != value)
                _lastRecordingArtifacts = null;
            if (_lastRecordedFilePath != value)
            {
                _lastRecordedFilePath = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasLastRecording));
                // Null or empty paths start no timer and leave the Play button as it is.
                if (!string.IsNullOrEmpty(value))
                    StartHidePlayButtonTimer();
            }
        }
    }

    /// <summary>
    /// Показывать ли кнопку Play рядом со статусом записи.
    /// Автоматически скрывается через 10 секунд после завершения записи.
    /// </summary>
    public bool ShowPlayButton
    {
        get => _showPlayButton;
        private set
        {
            if (_showPlayButton != value)
            {
                _showPlayButton = value;
                OnPropertyChanged();
                // HasLastRecording depends on this flag, so it is re-announced with it.
                OnPropertyChanged(nameof(HasLastRecording));
            }
        }
    }

    /// <summary>
    /// Прогресс remux MKV→MP4 (0.0–1.0).
    /// Обновляется во время RecordingStatus.WaitingForRemux.
    /// </summary>
    public double RemuxProgress
    {
        get => _remuxProgress;
        set
        {
            if (Math.Abs(_remuxProgress - value) > 0.001)
            {
                _remuxProgress = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RemuxProgressPercent));
            }
        }
    }

    /// <summary>
    /// Процент выполнения remux (0–100).
    /// </summary>
    public int RemuxProgressPercent => (int)(_remuxProgress * 100);

    /// <summary>
    /// Выполняется ли remux MKV→MP4.
    /// </summary>
    public bool IsRemuxing => _status == RecordingStatus.WaitingForRemux;

    /// <summary>
    /// Есть ли файл последней записи для проигрывания.
    /// </summary>
    public bool HasLastRecording =>
        _showPlayButton && !string.IsNullOrEmpty(_lastRecordedFilePath)
        && File.Exists(_lastRecordedFilePath);

    /// <summary>
    /// Stops and releases the pending hide timer and hides Play; the last path and artifacts stay
    /// set.
    /// </summary>
    public void HideLastRecordingActions()
    {
        _hidePlayButtonTimer?.Stop();
        _hidePlayButtonTimer?.Dispose();
        _hidePlayButtonTimer = null;
        ShowPlayButton = false;
    }

    private void StartHidePlayButtonTimer()
    {
        // The previous timer is stopped and disposed first, so only one hide is pending at a time.
        _hidePlayButtonTimer?.Stop();
        _hidePlayButtonTimer?.Dispose();
        ShowPlayButton = true;
        _hidePlayButtonTimer = new Timer(10000);
        _hidePlayButtonTimer.Elapsed += (s, e) =>
        {
            // Elapsed runs on a thread-pool thread, so the property changes are posted to the
            // Avalonia UI thread.
            _hidePlayButtonTimer?.Stop();
            Dispatcher.UIThread.Post(() =>
            {
                ShowPlayButton = false;
                // Only a Completed status returns to Idle; an error or a new recording started in
                // the meantime stays as it is.
                if (_status == RecordingStatus.Completed)
                    Status = RecordingStatus.Idle;
            });
        };
        // One-shot: the timer fires once, ten seconds after Start.
        _hidePlayButtonTimer.AutoReset = false;
        _hidePlayButtonTimer.Start();
    }

    /// <summary>
    /// Обновить значения из прогресса записи.
    /// </summary>
    public void UpdateProgress(RecordingProgress? progress)
    {
        // A null progress leaves all values untouched.
        if (progress == null) return;

        Duration = progress.Duration;
        FrameRate = progress.FrameRate;
        TotalFrames = progress.TotalFrames;
        DroppedFrames = progress.DroppedFrames;
        Bitrate = progress.Bitrate;
    }

    /// <summary>
    /// Сбросить состояние.
    /// </summary>
    public void Reset()
    {
        // Status is set first; the counters, error text and diagnostic are then cleared, while the
        // last recorded file and disk-space state are kept.
        Status = RecordingStatus.Idle;
        Duration = TimeSpan.Zero;
        FrameRate = 0;
        TotalFrames = 0;
        DroppedFrames = 0;
        Bitrate = 0;
        LastErrorText = string.Empty;
        LastCapabilityDiagnostic = null;
    }

    public void SetFailure(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        Duration = TimeSpan.Zero;
        FrameRate = 0;
        TotalFrames = 0;
        DroppedFrames = 0;
        Bitrate = 0;
        // Only a GpuOutputCapabilityException carries a diagnostic; any other failure clears it.
        LastCapabilityDiagnostic = failure is GpuOutputCapabilityException capability
            ? capability.Diagnostic
            : null;
        LastErrorText = failure.Message;
        // Status is set last, so when Error is announced, the error text and diagnostic already
        // hold the new values.
        Status = RecordingStatus.Error;
    }

    private void UpdateStatusText()
    {
        // Idle and any unlisted status give an empty text.
        StatusText = _status switch
        {
            RecordingStatus.Idle => string.Empty,
            RecordingStatus.Initializing => "Инициализация…",
            RecordingStatus.Recording => "ЗАПИСЬ",
            RecordingStatus.Paused => "⏸ ПАУЗА",
            RecordingStatus.Stopping => "Остановка…",
            RecordingStatus.Finalizing => "Обработка…",
            RecordingStatus.WaitingForRemux => "Конвертация MKV→MP4…",
            RecordingStatus.Completed => "ЗАВЕРШЕНО",
            RecordingStatus.Error => "⚠ Ошибка",
            _ => string.Empty
        };
    }

    private void UpdateDurationText()
    {
        // hh is the hours within a day, so a 25-hour duration shows as 01:00:00.
        DurationText = _duration.ToString(@"hh\:mm\:ss");
    }

    /// <summary>
    /// Idle, Paused and any other status hide the badge.
    /// </summary>
    private void UpdateVisibility()
    {
        // Показываем плашку во время записи, завершения или ошибки
        IsVisible = _status == RecordingStatus.Recording
                    || _status == RecordingStatus.Initializing
                    || _status == RecordingStatus.Completed
                    || _status == RecordingStatus.Finalizing
                    || _status == RecordingStatus.WaitingForRemux
                    || _status == RecordingStatus.Stopping
                    || _status == RecordingStatus.Error;
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Raised synchronously on the caller's thread, with the name of the calling member unless
        // one is passed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
}
