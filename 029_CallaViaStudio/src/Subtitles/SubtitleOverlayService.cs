using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Engine.Components.Audio;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Engine.Subtitles.Nmt;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.Domain.Subtitles;

namespace CallaVia.Studio.Subtitles;

/// <summary>
/// Сервис live-субтитров: управляет lifecycle стриминг-транскриптора и accumulator.
/// Свойства <see cref="CurrentText"/> / <see cref="IsActive"/> доступны для observable-binding'а
/// UI. Живые превью-цуки — событие <see cref="CueEmitted"/>; автозапись идёт через SRT accumulator.
/// </summary>
public sealed partial class SubtitleOverlayService : BaseViewModel, IAsyncDisposable
{
    public enum SubtitleOwner
    {
        Recording,
        LiveToggle,
    }

    private static readonly IImmutableSolidColorBrush LoadingBrush =
        new ImmutableSolidColorBrush(Color.FromRgb(255, 179, 0)); // Warning #FFB300
    private static readonly IImmutableSolidColorBrush ReadyBrush =
        new ImmutableSolidColorBrush(Color.FromRgb(102, 187, 106)); // Success #66BB6A
    private static readonly IImmutableSolidColorBrush RunningBrush =
        new ImmutableSolidColorBrush(Color.FromRgb(66, 165, 245)); // Accent #42A5F5
    private static readonly IImmutableSolidColorBrush ErrorBrush =
        new ImmutableSolidColorBrush(Color.FromRgb(239, 83, 80)); // Error #EF5350

    private readonly AppSettings _appSettings;
    private readonly IAudioSourceRegistry _audioRegistry;
    private readonly IAudioDeviceService _audioDeviceService;
    private readonly ITranscriberFactory _transcriberFactory;

    private volatile IStreamingTranscriber? _transcriber;
    private volatile SubtitleAudioCapture? _capture;
    private volatile SrtAccumulator? _accumulator;
    private volatile CancellationTokenSource? _sessionCts;
    private volatile Task? _startupTask;

    /// <summary>
    /// Переводчик segment'ов; null = без перевода. Фабрика (по умолчанию MarianTranslator)
    /// инжектируема для теста.
    /// </summary>
    private volatile ITranslator? _translator;
    internal System.Func<string, ITranslator> TranslatorFactory { get; set; } =
        dir => new MarianTranslator(dir);

    /// <summary>Test-only: подменяет переводчик без выполнения TryStartTranslatorAsync.
    /// Не использовать в рантайме.</summary>
    internal void SetTranslatorForTest(ITranslator translator) => _translator = translator;

    /// <summary>
    /// Test-only: синхронный проброс сегмента через реальный OnSegmentEmitted (translate →
    /// accumulator.Append → CueEmitted). Подписчики встают через CueEmitted +=.
    /// </summary>
    internal void EmitSegmentForTest(SubtitleSegment seg) => OnSegmentEmitted(seg);

    /// <summary>
    /// Live-превью цуков (для AliceSubtitleBridge). Это НЕ источник записи: полный список
    /// backend пишет в свой accumulator, а ненадёжный UI path не может его изменить.
    /// </summary>
    public event Action<SubtitleSegment>? CueEmitted;

    /// <summary>
    /// Таймаут полной загрузки движка, защита от подвисания. Дефолт 120 с.
    /// </summary>
    public TimeSpan ModelLoadTimeout { get; init; } = TimeSpan.FromSeconds(120);

    /// <summary>
    /// RMS линии (дБFS) из ASR-потока. Всегда прокидывается наружу 1:1.
    /// </summary>
    public event Action<float>? AudioLevelChanged;

    /// <summary>
    /// Hold-time для auto-clear — через сколько мс после последнего сегмента subtitle обнулится.
    /// <c>init</c>, дефолт 5000.
    /// </summary>
    public int HoldTimeMs { get; init; } = 5000;

    private Task _stopTask = Task.CompletedTask;
    private string _currentText = string.Empty;
    private DateTime _lastSegmentReceivedUtc = DateTime.MinValue;
    private long _subtitleSessionStartTicks;
    private bool _isActive;

    // Hold-timer/watchdog state под _lifecycleLock (message-loop vs UI race;
    // BaseViewModel нет lock-примитива → System.Threading.Lock).
    private readonly Lock _lifecycleLock = new();
    private Timer? _holdTimer;
    private volatile bool _sawAudioSignal;
    private volatile bool _sawAnyText;
    private long _captureStartedTicks;
    private int _watchdogFired;

    // Движок прогревается в фоне; статус виден пользователю.
    private SubtitleEngineState _engineState;
    private string _engineStateText = string.Empty;

    // Независимые хозяева жизненного цикла: RecordingManager управляет только своим флагом.
    // Включённый live-переключатель продолжает работу после остановки записи, а отключение
    // live-переключателя не останавливает контур, у которого до сих пор есть активная запись.
    private bool _ownedByRecording;
    private bool _ownedByLiveToggle;

    private bool _disposed;
    // Generation привязывает наборы live-overlay к настройке, сессии и конкретному жизненному
    // циклу. Уже поставленное в очередь событие уходящей сессии не может сделать карточку
    // видимой после того, как хотя бы один нынешний владелец выключил субтитры.
    private long _captionGeneration;

    public SubtitleOverlayService(
        AppSettings appSettings,
        IAudioSourceRegistry audioRegistry,
        IAudioDeviceService audioDeviceService,
        ITranscriberFactory transcriberFactory)
    {
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _audioRegistry = audioRegistry ?? throw new ArgumentNullException(nameof(audioRegistry));
        _audioDeviceService = audioDeviceService ?? throw new ArgumentNullException(nameof(audioDeviceService));
        _transcriberFactory = transcriberFactory ?? throw new ArgumentNullException(nameof(transcriberFactory));

        _appSettings.SubtitleSettings.PropertyChanged += OnSubtitleSettingsChanged;
    }

    /// <summary>
    /// True если хотя бы один владелец хочет субтитры (запись или тумблер).
    /// </summary>
    public bool IsRequested
    {
        get
        {
            // Both flags are read under one lock, so a stop that clears one flag and checks the
            // other is seen as a whole.
            lock (_lifecycleLock) { return _ownedByRecording || _ownedByLiveToggle; }
        }
    }

    private void PublishRequestedState()
    {
        // IsRequested — производное значение: поднимаем изменение на UI-тред,
        // иначе биндинги не обновятся.
        Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(IsRequested)));
    }

    /// <summary>
    /// Текст всплывающей карточки. Сеттер вызывается на UI thread'е.
    /// </summary>
    public string CurrentText
    {
        get => _currentText;
        private set
        {
            // Подпись дублируется в состояние проекции.
            ProjectionOverlayState.Instance.SetSubtitle(value, OverlayFlowDirection == FlowDirection.RightToLeft);
            var became = SetProperty(ref _currentText, value);
            // Видимость карточки зависит от текста.
            if (became) OnPropertyChanged(nameof(HasCurrentText));
        }
    }

    /// <summary>
    /// Для биндинга IsVisible карточки: видимость считается на чтении (один источник правды).
    /// </summary>
    public bool HasCurrentText => IsRequested && _appSettings.SubtitleSettings.ShowLiveCaptions && !string.IsNullOrEmpty(_currentText);

    /// <summary>
    /// Ресинк <c>HasCurrentText</c> по смене тумблера «Показывать субтитры»
    /// (<c>SubtitleSettings.ShowLiveCaptions</c>): без этого биндинг
    /// <c>IsVisible="{Binding HasCurrentText}"</c> видит закэшированное значение.
    /// PropertyChanged может прийти не с UI-треда — диспетчим на UI thread
    /// (как CurrentText-сеттер).
    /// </summary>
    private void OnSubtitleSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(SubtitleSettings.ShowLiveCaptions)) return;
        if (Dispatcher.UIThread.CheckAccess())
        {
            OnPropertyChanged(nameof(HasCurrentText));
        }
        else
        {
            Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(HasCurrentText)));
        }
    }

    private void ClearStoppedCaption(long generation)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ClearStoppedCaption(generation));
            return;
        }

        lock (_lifecycleLock)
        {
            // A stale clear from an older generation, or one that arrives after an owner
            // re-requested captions, must not wipe text that now belongs to the current lifecycle.
            if (generation != _captionGeneration || _ownedByRecording || _ownedByLiveToggle)
                return;

            CurrentText = string.Empty;
            OnPropertyChanged(nameof(HasCurrentText));
        }
    }

    private void PublishCaption(string text, FlowDirection direction, long generation)
    {
        lock (_lifecycleLock)
        {
            // The checks run first under the lock to skip the UI post when nothing would be shown.
            // They run again inside the post because a stop, dispose or new generation can land
            // between the two.
            if (_disposed || !_stopTask.IsCompleted || generation != _captionGeneration ||
                (!_ownedByRecording && !_ownedByLiveToggle))
            {
                return;
            }
        }

        Dispatcher.UIThread.Post(() =>
        {
            lock (_lifecycleLock)
            {
                if (_disposed || !_stopTask.IsCompleted || generation != _captionGeneration ||
                    (!_ownedByRecording && !_ownedByLiveToggle))
                {
                    return;
                }

                OverlayFlowDirection = direction;
                CurrentText = text;
                if (EngineState != SubtitleEngineState.Running)
                {
                    EngineState = SubtitleEngineState.Running;
                    EngineStateText = "Распознаётся речь…";
                }
            }
        });
    }

    private FlowDirection _overlayFlowDirection;

    public FlowDirection OverlayFlowDirection
    {
        get => _overlayFlowDirection;
        private set
        {
            SetProperty(ref _overlayFlowDirection, value);
            // Projection gets the text together with the new direction, so an RTL switch applies
            // to text already shown.
            ProjectionOverlayState.Instance.SetSubtitle(CurrentText, value == FlowDirection.RightToLeft);
        }
    }

    /// <summary>
    /// RTL, если язык показываемого текста (цель перевода при активном переводчике,
    /// иначе язык распознавания) — ar/he/fa/ur.
    /// </summary>
    internal static FlowDirection ComputeOverlayDirection(
        bool translatorActive, string? translationTargetLanguage, string? sourceLanguage)
    {
        // Вне перевода RTL определяется языком самого текста.
        string? effective = translatorActive ? translationTargetLanguage : sourceLanguage;
        // Only exact lowercase codes match. Region-tagged or uppercase values read as
        // left-to-right.
        bool rtl = effective is "ar" or "he" or "fa" or "ur";
        return rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    public bool IsActive
    {
        get => _isActive;
        // Set under the lifecycle lock, off the UI thread, so the change is raised on the UI thread.
        private set
        {
            _isActive = value;
            Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(IsActive)));
        }
    }

    /// <summary>
    /// Lifecycle движка распознавания.
    /// </summary>
    public SubtitleEngineState EngineState
    {
        get => _engineState;
        private set
        {
            if (SetProperty(ref _engineState, value))
            {
                OnPropertyChanged(nameof(IsEngineBusy));
                OnPropertyChanged(nameof(HasEngineStatus));
                OnPropertyChanged(nameof(EngineStateBrush));
            }
        }
    }

    public string EngineStateText
    {
        get => _engineStateText;
        private set
        {
            if (SetProperty(ref _engineStateText, value)) OnPropertyChanged(nameof(HasEngineStatus));
        }
    }

    /// <summary>Биндинг overlay'а: спиннер показывать только во время догрузки/прогрева модели.</summary>
    public bool IsEngineBusy => _engineState is SubtitleEngineState.DownloadingModel or SubtitleEngineState.LoadingModel;

    /// <summary>Биндинг overlay'а: строка статуса = любое состояние, кроме штатного Running.</summary>
    public bool HasEngineStatus => _engineState is not SubtitleEngineState.Idle and not SubtitleEngineState.Running
                                   && !string.IsNullOrEmpty(_engineStateText);

    /// <summary>
    /// Окраска индикатора движка. Цвета палитры тёмной темы:
    /// Warning #FFB300 (прогрев), Success #66BB6A (готов), Accent #42A5F5 (работает), Error #EF5350 (сбой).
    /// </summary>
    public IBrush EngineStateBrush => _engineState switch
    {
        SubtitleEngineState.DownloadingModel or SubtitleEngineState.LoadingModel => LoadingBrush,
        SubtitleEngineState.Ready => ReadyBrush,
        SubtitleEngineState.Running => RunningBrush,
        SubtitleEngineState.Error => ErrorBrush,
        _ => LoadingBrush,
    };

    private void SetState(SubtitleEngineState state, string? text)
    {
        // On the UI thread the state is set directly, so callers there see it right away. From
        // other threads it is posted, and the updates keep their order.
        if (Dispatcher.UIThread.CheckAccess()) { EngineState = state; EngineStateText = text; return; }
        Dispatcher.UIThread.Post(() => { EngineState = state; EngineStateText = text; });
    }

    /// <summary>
    /// Фоновый прогрев текущей модели Vosk через PreloadAsync, чтобы старт записи
    /// не ждал первой загрузки.
    /// </summary>
    public async Task PreloadModelAsync(CancellationToken cancellationToken = default)
    {
        var entry = _appSettings.SubtitleSettings.ResolveCurrentModel();
        if (entry.Engine != SubtitleEngine.Vosk) return;
        SetState(SubtitleEngineState.LoadingModel, $"Прогрев {entry.DisplayName}…");
        // Only the Vosk transcriber supports preloading. The loading status set just above stays
        // as is when the factory returns another type.
        if (_transcriberFactory.Create(entry) is not CallaVia.Studio.Engine.Subtitles.VoskStreamingTranscriber vt) return;
        try
        {
            await vt.PreloadAsync(entry, ms => SetState(
                SubtitleEngineState.LoadingModel, $"Загрузка {entry.DisplayName}… {ms / 1000}с"), cancellationToken).ConfigureAwait(false);
            SetState(SubtitleEngineState.Ready, entry.DisplayName + " готова");
        }
        catch (Exception ex)
        {
            SetState(SubtitleEngineState.Error, "Ошибка preload: " + ex.Message);
        }
        finally
        {
            // The preload instance is always disposed. It only warms the model and is never the
            // session transcriber.
            await vt.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Снимок текущего SRT; пустая строка, пока accumulator не создан.
    /// </summary>
    public string GetSrtSnapshot()
    {
        return _accumulator?.ToSrtString() ?? string.Empty;
    }

    /// <summary>
    /// Accumulator текущей сессии. Геттер read-only, чтобы никто не подменял его снаружи.
    /// </summary>
    public SrtAccumulator? Accumulator => _accumulator;

    /// <summary>
    /// On/off сервиса — два независимых задела. <c>LiveToggle</c> = «Вкл/Выкл» кнопки нижней
    /// панели; <c>Recording</c> = RecordingManager.Start/Stop. Стартует
    /// (или просто жив дальше), пока хоть один владелец хочет; настройки реально выключены
    /// (и нет записи) — no-op.
    /// <c>recordingStartTicks</c> — <see cref="Stopwatch.GetTimestamp"/> старта записи
    /// (тот же отсчёт, что захват/экспорт; 0 = безусловный старт) —
    /// чтобы стартовавшие с задержкой субтитры ложились на общую ось полос/превью.
    /// </summary>
    public Task StartAsync(SubtitleOwner owner = SubtitleOwner.LiveToggle, long recordingStartTicks = 0L, CancellationToken cancellationToken = default)
    {
        SubtitleSettings settings;
        CancellationTokenSource sessionCts;
        lock (_lifecycleLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (owner == SubtitleOwner.Recording)
                _ownedByRecording = true;
            else
                _ownedByLiveToggle = true;

            // Cancellation publishes this owner demand, but only a later completed Stop invalidates the
            // captions that still belong to the cancelled lifecycle.
            PublishRequestedState();
            if (!_stopTask.IsCompleted)
            {
                // A stop is still running, so this owner's demand is recorded now and a fresh
                // start is queued until that stop finishes. The caller gets a completed task and
                // never waits on the old session's teardown.
                RestartAfterCancelledLoadAsync(_stopTask, owner, recordingStartTicks, cancellationToken);
                return Task.CompletedTask;
            }

            if (IsActive || _startupTask != null)
            {
                // A background load is part of the owned lifecycle. Linking the caller's token at the
                // outer boundary means DisableAsync can cancel preload/startup; an active session is
                // stopped by the exclusive _stopTask guard above before a replacement begins.
                var loadingTask = _startupTask;
                // The startup being loaded was already cancelled by a stop, so it cannot serve
                // this owner. A restart is queued behind it instead of reusing it.
                if (loadingTask is not null && _sessionCts?.IsCancellationRequested == true)
                    RestartAfterCancelledLoadAsync(loadingTask, owner, recordingStartTicks, cancellationToken);
                // The offset is applied only when a live session already exists. Before IsActive
                // the accumulator or the session start ticks may not be set yet.
                if (owner == SubtitleOwner.Recording && recordingStartTicks > 0 && IsActive)
                {
                    // Запись стартовала через задержку, поэтому субтитры стартовали ДО старта
                    // записи: кладём старт source clock на ось, где начало записи равно 0.
                    ApplyRetroactiveSrtOffset(recordingStartTicks);
                }
                return Task.CompletedTask;
            }

            settings = _appSettings.SubtitleSettings;
            // Only the recording owner is refused when all settings are off. The live toggle still
            // starts a session, and the recording flag is cleared so IsRequested does not stay
            // true with nothing running.
            if (!settings.AnyActive && owner == SubtitleOwner.Recording)
            {
                // Настройки выключены — запись идёт без субтитров.
                _ownedByRecording = false;
                return Task.CompletedTask;
            }

            // Загрузка/прогрев модели идёт в фоне и не блокирует вызывающий тред.
            sessionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The startup task can continue running after a guarded stop returns. It must never share
            // the accumulator instance captured by that stop; a new lifecycle starts with its own
            // generation and empty SRT.
            Interlocked.Increment(ref _captionGeneration);
            // The accumulator is dropped here so that a stop which captured the old instance never
            // sees segments from this new lifecycle.
            _accumulator = null;
            _sessionCts = sessionCts;
            // CancellationToken.None keeps Task.Run from skipping the delegate. RunStartupAsync
            // must always run so it can observe the token itself and clear _startupTask and
            // _sessionCts.
            _startupTask = Task.Run(
                () => RunStartupAsync(settings, recordingStartTicks, sessionCts.Token),
                CancellationToken.None);
        }
        return Task.CompletedTask;
    }

    private async Task RunStartupAsync(SubtitleSettings settings, long recordingStartTicks, CancellationToken token)
    {
        try
        {
            // A cancel that arrived between scheduling and running ends here without touching the
            // transcriber.
            token.ThrowIfCancellationRequested();
            // The stop guard owns the complete task lifetime. No additional caller token is forwarded
            // from this continuation: stop acknowledgment must cover the task even if it began later.
            await StartInternalAsync(settings, recordingStartTicks, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation resets the status to Idle rather than Error, because it comes from a
            // stop.
            SetState(SubtitleEngineState.Idle, string.Empty);
            ClearStartupTask();
        }
        catch (Exception ex)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error("Subtitles", ex);
            SetState(SubtitleEngineState.Error, ex.Message);
            ClearStartupTask();
        }
    }

    /// <summary>
    /// Загрузка модели (с таймаутом <see cref="ModelLoadTimeout"/>), переводчик, захват микрофона
    /// и новый accumulator. Сессия публикуется под _lifecycleLock, только если её не отменили;
    /// иначе всё поднятое разбирается здесь же.
    /// </summary>
    private async Task StartInternalAsync(SubtitleSettings settings, long recordingStartTicks, CancellationToken token)
    {
        var entry = settings.ResolveCurrentModel();
        var status = new ModelLoadStatusGate();
        SetState(SubtitleEngineState.LoadingModel, $"Загрузка {entry.DisplayName}…");
        var microphone = await ResolveMicrophoneAsync(settings.MicrophoneDeviceName).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Микрофон не найден.");
        var transcriber = _transcriberFactory.Create(entry);
        SubtitleAudioCapture? capture = null;
        try
        {
            using (var loadTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                loadTimeout.CancelAfter(ModelLoadTimeout);
                var progress = new Progress<float>(fraction => status.TryPublishProgress(() => SetState(
                    SubtitleEngineState.LoadingModel, $"Загрузка {entry.DisplayName}… {(int)(fraction * 100)}%")));
                try
                {
                    await transcriber.StartAsync(entry, settings.Language, progress, loadTimeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new TimeoutException($"Модель {entry.DisplayName} не загрузилась за {ModelLoadTimeout.TotalSeconds:F0} с.");
                }
            }
            await TryStartTranslatorAsync(settings, token).ConfigureAwait(false);
            capture = await SubtitleAudioCapture.CreateAsync(
                _audioRegistry,
                transcriber,
                new VadTuning(settings.VadSpeechThreshold, settings.VadMinSilenceMs, settings.VadMinSpeechMs, settings.VadSpeechPadMs),
                token).ConfigureAwait(false);
            capture.SegmentEmitted += OnSegmentEmitted;
            capture.PartialTextEmitted += OnPartialEmitted;
            capture.FatalErrorOccurred += OnCaptureFatalError;
            capture.AudioLevelChanged += OnAudioLevelChanged;

            lock (_lifecycleLock)
            {
                token.ThrowIfCancellationRequested();
                _accumulator = new SrtAccumulator();
                _subtitleSessionStartTicks = Stopwatch.GetTimestamp();
                if (recordingStartTicks > 0)
                    ApplyRetroactiveSrtOffset(recordingStartTicks);
                capture.Start(microphone);
                Interlocked.Exchange(ref _captureStartedTicks, Stopwatch.GetTimestamp());
                _transcriber = transcriber;
                _capture = capture;
                _holdTimer = new Timer(OnHoldTimerCallback, null, 500, 500);
                IsActive = true;
                _startupTask = null;
            }
        }
        catch
        {
            status.PublishFinal(() => { });
            if (capture is not null)
            {
                capture.SegmentEmitted -= OnSegmentEmitted;
                capture.PartialTextEmitted -= OnPartialEmitted;
                capture.FatalErrorOccurred -= OnCaptureFatalError;
                capture.AudioLevelChanged -= OnAudioLevelChanged;
                await SafeDisposeAsync(capture, transcriber).ConfigureAwait(false);
            }
            else
            {
                try { await transcriber.DisposeAsync().ConfigureAwait(false); }
                catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("Subtitles", "transcriber dispose: " + ex.Message); }
            }
            DisposeTranslator();
            throw;
        }
        status.PublishFinal(() => SetState(SubtitleEngineState.Ready, entry.DisplayName + " готова"));
    }

    private async Task RestartAfterCancelledLoadAsync(
        Task retiring,
        SubtitleOwner owner,
        long recordingStartTicks,
        CancellationToken cancellationToken)
    {
        try
        {
            await retiring.ConfigureAwait(false);
            lock (_lifecycleLock)
            {
                // The restart is skipped if the service was disposed, the caller cancelled, or
                // this owner released its demand while the old work was winding down.
                if (_disposed || cancellationToken.IsCancellationRequested ||
                    !(owner == SubtitleOwner.Recording ? _ownedByRecording : _ownedByLiveToggle))
                {
                    return;
                }

                // Demand remains true through stop. StartAsync runs its normal checks after the old
                // work and linked resources have quiesced; it cannot reuse the cancelled lifecycle.
                _ = StartAsync(owner, recordingStartTicks, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from either the retiring caller or this follow-up lifecycle ends the
            // coordination; no demand remains once cancellation has been observed.
        }
        catch (Exception ex)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error("Subtitles", ex);
        }
    }

    /// <summary>
    /// Остановка записи — отдельный вход RecordingManager, чтобы не гаситься
    /// «Отключить субтитры», если live-переключатель включён сознательно.
    /// </summary>
    public Task StopRecordingAsync()
    {
        bool noOp;
        Task stop;
        lock (_lifecycleLock)
        {
            // While a startup is still loading and the session is not yet active, the caller is
            // not made to wait. The stop is still scheduled, and the startup's cancellation is
            // observed in the background.
            noOp = !IsActive && _startupTask != null;
            stop = StopAsync(SubtitleOwner.Recording);
        }

        return noOp ? Task.CompletedTask : stop;
    }

    /// <summary>
    /// Явная кнопка «Отключить» — снимает оба флага владения и останавливает субтитры.
    /// </summary>
    public Task DisableAsync()
    {
        bool noOp;
        Task stop;
        lock (_lifecycleLock)
        {
            // Same rule as StopRecordingAsync. Clearing the recording flag first makes this stop
            // release both owners.
            noOp = !IsActive && _startupTask != null;
            // Recording ownership is dropped here because StopAsync(LiveToggle) releases only the
            // toggle flag.
            _ownedByRecording = false;
            stop = StopAsync(SubtitleOwner.LiveToggle);
        }

        return noOp ? Task.CompletedTask : stop;
    }

    private void ClearStartupTask()
    {
        lock (_lifecycleLock)
        {
            ClearStartupTaskUnlocked();
        }
    }

    private void ClearStartupTaskUnlocked()
    {
        _startupTask = null;
        var cts = _sessionCts;
        _sessionCts = null;
        cts?.Dispose();
    }

    private static async Task SafeDisposeAsync(
        SubtitleAudioCapture capture,
        IStreamingTranscriber transcriber)
    {
        // Each step is wrapped separately, so a failing capture stop still lets capture dispose
        // and transcriber cleanup run.
        try { await capture.StopAsync().ConfigureAwait(false); }
        catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("Subtitles", "capture stop: " + ex.Message); }
        try { capture.Dispose(); }
        catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("Subtitles", "capture dispose: " + ex.Message); }
        try { await transcriber.StopAsync().ConfigureAwait(false); }
        catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("Subtitles", "transcriber stop: " + ex.Message); }
        try { await transcriber.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("Subtitles", "transcriber dispose: " + ex.Message); }
    }

    /// <summary>Остановка live-транскрипции. Идемпотентна.</summary>
    public Task StopAsync() => StopAsync(SubtitleOwner.LiveToggle);

    /// <summary>
    /// Свёртка владения в точке остановки: отпускаем вызывающего владельца и останавливаем
    /// ТОЛЬКО когда никто не владеет. Каждый ownership-заход идёт под _lifecycleLock.
    /// </summary>
    public Task StopAsync(SubtitleOwner owner)
    {
        lock (_lifecycleLock)
        {
            if (owner == SubtitleOwner.Recording) _ownedByRecording = false;
            else _ownedByLiveToggle = false;
            PublishRequestedState();
            if (_ownedByRecording || _ownedByLiveToggle)
                return Task.CompletedTask;

            // A new generation is taken before the stop is scheduled, so captions posted from
            // segments that are still in flight are rejected as soon as the last owner leaves.
            var generation = Interlocked.Increment(ref _captionGeneration);
            ClearStoppedCaption(generation);
            // Only one StopCoreAsync runs at a time. Concurrent stops share the same task, and
            // StartAsync waits on it through the _stopTask guard.
            if (!_stopTask.IsCompleted)
                return _stopTask;
            _stopTask = Task.Run(StopCoreAsync);
            return _stopTask;
        }
    }

    private async Task StopCoreAsync()
    {
        SubtitleAudioCapture? capture;
        CallaVia.Studio.Engine.Subtitles.IStreamingTranscriber? transcriber;
        CancellationTokenSource? sessionCts;
        Timer? timer;
        Task? startupTask;
        lock (_lifecycleLock)
        {
            startupTask = _startupTask;
            sessionCts = _sessionCts;
            // Cancelling first lets a startup that is still loading finish early. The method then
            // returns when nothing was started and nothing is active.
            sessionCts?.Cancel();
            if (!IsActive && startupTask is null)
                return;

            IsActive = false;
            capture = _capture;
            transcriber = _transcriber;
            timer = _holdTimer;
            _capture = null;
            _transcriber = null;
            _holdTimer = null;
        }

        timer?.Dispose();

        // The startup task is awaited before capture and transcriber are torn down. A startup
        // finishing late may still assign them, and they must not be disposed while it runs.
        if (startupTask is not null)
        {
            try { await startupTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("Subtitles", $"startup task: {ex.Message}"); }
        }

        if (capture != null)
        {
            try { await capture.StopAsync().ConfigureAwait(false); }
            catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("Subtitles", "capture stop: " + ex.Message); }
            // Handlers are removed after StopAsync, so segments flushed during the stop still
            // reach the accumulator. They are removed before Dispose.
            capture.SegmentEmitted -= OnSegmentEmitted;
            capture.PartialTextEmitted -= OnPartialEmitted;
            capture.FatalErrorOccurred -= OnCaptureFatalError;
            capture.AudioLevelChanged -= OnAudioLevelChanged;
            capture.Dispose();
        }

        if (transcriber != null)
        {
            try { await transcriber.StopAsync().ConfigureAwait(false); }
            catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("Subtitles", "transcriber stop: " + ex.Message); }
            try { await transcriber.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("Subtitles", "transcriber dispose: " + ex.Message); }
        }

        DisposeTranslator();
        sessionCts?.Dispose();
        // Clearing under the lock keeps StartAsync from seeing a half-reset _startupTask and
        // _sessionCts pair.
        lock (_lifecycleLock) { ClearStartupTaskUnlocked(); }
        Interlocked.Exchange(ref _captureStartedTicks, 0);
        Interlocked.Exchange(ref _watchdogFired, 0);
        _sawAudioSignal = false;
        _sawAnyText = false;
        // The current generation is read again here. If StartAsync bumped it during teardown, this
        // clear does nothing and leaves the new session's text in place.
        ClearStoppedCaption(Interlocked.Read(in _captionGeneration));

        SetState(SubtitleEngineState.Idle, string.Empty);
    }

    /// <summary>
    /// Смещает <see cref="SrtAccumulator.OffsetNs"/> текущего accumulator'а — чтобы субтитры
    /// стартовавшие с задержкой выравнялись на общую ось с полосами/превью.
    /// </summary>
    public void SetSrtOffsetNs(long offsetNs)
    {
        var acc = _accumulator;
        if (acc is not null) acc.OffsetNs = offsetNs;
    }

    /// <summary>
    /// Субтитры стартовали до начала записи: кладёт старт source clock
    /// на нормализованную ось, где начало записи равно 0: OffsetNs = −(t_sub −
    /// t_rec)·1e9 / Freq.
    /// </summary>
    private void ApplyRetroactiveSrtOffset(long recordingStartTicks)
    {
        var acc = _accumulator;
        // Zero session start ticks means the start time is unknown. The offset is left unchanged
        // rather than computed from zero.
        if (acc is null || _subtitleSessionStartTicks == 0) return;
        // Example with Frequency 10,000,000: subtitles started 5,000,000 ticks before recording.
        // That gives (−5,000,000)·1e9/1e7 = −500,000,000, so OffsetNs becomes +500,000,000. The
        // multiply comes before the divide to keep sub-tick precision.
        var offsetNs = (_subtitleSessionStartTicks - recordingStartTicks) * 1_000_000_000L / Stopwatch.Frequency;
        acc.OffsetNs = -offsetNs;
    }

    /// <summary>
    /// Старт переводчика, если <see cref="SubtitleSettings.TranslationTargetLanguage"/>
    /// задан. Провал сборки не останавливает субтитры: пишется предупреждение,
    /// субтитры идут без перевода. Отмена пробрасывается.
    /// </summary>
    private async Task TryStartTranslatorAsync(SubtitleSettings settings, CancellationToken ct)
    {
        var target = settings.TranslationTargetLanguage;
        // No target, or a target equal to the source language, means no translation, and
        // _translator stays null.
        if (string.IsNullOrEmpty(target) || string.Equals(target, settings.Language, StringComparison.OrdinalIgnoreCase))
            return;
        // Source=auto — пара статически неизвестна.
        if (string.Equals(settings.Language, "auto", StringComparison.OrdinalIgnoreCase))
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                "Subtitles", "автоперевод пропущен: язык распознавания 'auto' (пара неизвестна) — выберите явный язык");
            return;
        }
        // Многошаговые пары — плечи в порядке маршрута.
        var route = NmtModelRegistry.FindRoute(settings.Language, target);
        if (route.Length == 0)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                "Subtitles", $"автоперевод пропущен: маршрут {settings.Language}→{target} не в реестре");
            return;
        }
        try
        {
            var store = new NmtModelStore();
            // Every hop is checked before any model is built, so a missing pair fails early
            // without constructing partial translators.
            foreach (var hop in route)
                if (!store.IsDownloaded(hop))
                    throw new InvalidOperationException(
                        $"Установите перевод {hop.DisplayName} в Настройки → Зависимости → Субтитры.");
            // Сборка переводчика — через фоновый поток.
            var built = await Task.Run(() => BuildRouteTranslator(route, store, ct), ct)
                .ConfigureAwait(false);
            _translator = built;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the startup ends as cancelled. Every other failure
            // leaves captions running untranslated.
            throw;
        }
        catch (Exception exception)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                "Subtitles",
                $"автоперевод {settings.Language}→{target} не поднялся: {exception.Message} — субтитры без перевода");
        }
    }

    /// <summary>
    /// Доля байт скачивания маршрута: завершённые плечи дают полные байты, плечо в работе —
    /// `legProgress` от своего размера. Деление только по положительному знаменателю,
    /// итог зажат в 0..100.
    /// </summary>
    internal static int ComputeRoutePercent(long baseBytes, float legProgress, long legTotalBytes, long routeTotalBytes)
    {
        // A zero or negative total would divide by zero or flip the sign, so it reports 0.
        if (routeTotalBytes <= 0) return 0;
        // Example: 100 MB of earlier hops done, the current 50 MB hop at 0.5, and a 200 MB route
        // total. That gives (100 + 25) / 200 = 62%. A progress above 1 or a negative byte count is
        // clamped by the line below.
        var fraction = (baseBytes + (double)legProgress * legTotalBytes) / routeTotalBytes;
        var percent = (int)(fraction * 100);
        return percent < 0 ? 0 : percent > 100 ? 100 : percent;
    }

    /// <summary>
    /// Одно плечо — одиночный переводчик из фабрики, два+ — ChainedTranslator в порядке
    /// маршрута. Partial-fail cleanup: уже собранные плечи диспоузятся при провале следующего.
    /// </summary>
    internal ITranslator BuildRouteTranslator(
        ImmutableArray<NmtPairEntry> route, NmtModelStore store, CancellationToken ct = default)
    {
        // A single hop returns the factory result directly, without a chain wrapper.
        if (route.Length == 1)
        {
            ct.ThrowIfCancellationRequested();
            return TranslatorFactory(store.GetPairDirectory(route[0]));
        }
        var built = new List<ITranslator>(route.Length);
        try
        {
            foreach (var hop in route)
            {
                ct.ThrowIfCancellationRequested();
                built.Add(TranslatorFactory(store.GetPairDirectory(hop)));
            }
            return new ChainedTranslator(built);
        }
        catch (Exception exception)
        {
            // Hops built before the failure are disposed here, because ownership never passed to a
            // ChainedTranslator.
            foreach (var hop in built)
            {
                try { hop.Dispose(); }
                catch (Exception cleanupException) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("Subtitles", "cleanup плеча после сбоя сборки маршрута (" + exception.GetType().Name + "): " + cleanupException.Message); }
            }
            throw;
        }
    }

    private void DisposeTranslator()
    {
        var t = _translator;
        // The field is cleared before Dispose, so OnSegmentEmitted picks up null rather than a
        // disposed translator on its next read.
        _translator = null;
        try { (t as IDisposable)?.Dispose(); }
        catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("Subtitles", "translator dispose: " + ex.Message); }
    }

    /// <summary>
    /// Segment-callback от транскрибера. Перевод текста ДО `Append`: SRT должен содержать
    /// translated text. Если переводчик упал — segment остаётся непереведённым.
    /// </summary>
    private void OnSegmentEmitted(SubtitleSegment seg)
    {
        // Snapshot-inside-guard: showing the previously observed toggle is outside owned lifetime.
        var generation = Interlocked.Read(in _captionGeneration);
        var tr = _translator;
        bool viaTranslator = false;
        if (tr is not null)
        {
            try
            {
                var translated = tr.Translate(seg.Text);
                // An empty translation keeps the original text, and the overlay direction then
                // follows the recognition language.
                if (translated.Length > 0)
                {
                    // With-expression creates a modified copy of the segment.
                    seg = seg with { Text = translated };
                    viaTranslator = true;
                }
            }
            catch (Exception ex)
            {
                CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("Subtitles", "перевод сегмента упал: " + ex.Message + " — оригинал");
            }
        }

        // Порядок: Append до уведомления подписчиков.
        _accumulator?.Append(ref seg);
        _sawAnyText = true;
        _lastSegmentReceivedUtc = DateTime.UtcNow;
        var handlers = CueEmitted?.GetInvocationList();
        if (handlers is not null)
        {
            // Each handler is invoked on its own. One throwing subscriber neither stops the others
            // nor blocks the overlay update below.
            foreach (var handler in handlers)
            {
                try { ((Action<SubtitleSegment>)handler).Invoke(seg); }
                catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error("Subtitles", $"CueEmitted handler {handler.Method.Name}: {ex}"); }
            }
        }

        var settings = _appSettings.SubtitleSettings;
        var direction = ComputeOverlayDirection(viaTranslator, settings.TranslationTargetLanguage, settings.Language);
        PublishCaption(seg.Text, direction, generation);
    }

    private void OnCaptureFatalError(string message)
    {
        CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error("Subtitles", "capture fatal: " + message);
        SetState(SubtitleEngineState.Error, message);
    }

    private void OnAudioLevelChanged(float dbfs)
    {
        // Наличие звука запоминается для watchdog'а; уровень пробрасывается наружу 1:1.
        if (SubtitleWatchdogPolicy.IsAudioSignal(dbfs)) _sawAudioSignal = true;
        try { AudioLevelChanged?.Invoke(dbfs); }
        catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error("Subtitles", $"AudioLevelChanged handler: {ex}"); }
    }

    /// <summary>
    /// Показывает partial-текст до прихода финального сегмента.
    /// </summary>
    private void OnPartialEmitted(string partialText)
    {
        var generation = Interlocked.Read(in _captionGeneration);
        if (string.IsNullOrEmpty(partialText)) return;
        _sawAnyText = true;
        _lastSegmentReceivedUtc = DateTime.UtcNow;
        var settings = _appSettings.SubtitleSettings;
        // Партиал всегда сырой; перевод его не касается.
        var direction = ComputeOverlayDirection(translatorActive: false, settings.TranslationTargetLanguage, settings.Language);
        PublishCaption(partialText, direction, generation);
    }

    private void OnHoldTimerCallback(object? state)
    {
        OnHoldTimerTick();
    }

    /// <summary>
    /// Тик hold-таймера: проверка watchdog'а и истечения hold-окна.
    /// </summary>
    private void OnHoldTimerTick()
    {
        CheckWatchdog();
        CheckHoldExpiry();
    }

    private void CheckWatchdog()
    {
        if (Volatile.Read(ref _watchdogFired) == 1) return;
        var startedTicks = Interlocked.Read(ref _captureStartedTicks);
        // Zero means capture has not started or was reset by a stop, so there is nothing to
        // measure.
        if (startedTicks == 0) return; // capture ещё не поднят
        // Ticks are converted to milliseconds with the multiply first. For example, 300,000,000
        // ticks at a Frequency of 10,000,000 gives 30000 ms, the threshold passed below.
        var elapsedMs = (Stopwatch.GetTimestamp() - startedTicks) * 1000 / Stopwatch.Frequency;
        if (!SubtitleWatchdogPolicy.ShouldReportNoResult(
                IsActive, EngineState, _sawAudioSignal, _sawAnyText, elapsedMs,
                30000L)) return;
        // The exchange lets only one timer tick report. Ticks racing past the early read still log
        // and set the Error state once per capture start; StopCoreAsync resets the flag.
        if (Interlocked.Exchange(ref _watchdogFired, 1) == 1) return;
        CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error("Subtitles", $"ASR не выдал ни одного сегмента за {elapsedMs} мс при наличии звука — движок распознавания не работает (см. ошибки SubtitleASR/GigaAm выше).");
        SetState(SubtitleEngineState.Error, "Распознавание не выдаёт результат — см. журнал");
    }

    private void CheckHoldExpiry()
    {
        // Only a running session clears on hold expiry. Stopping clears the text through
        // ClearStoppedCaption instead.
        if (!IsActive) return;
        // Last-text-hold: последний видимый результат остаётся на экране до истечения HoldTimeMs.
        if (string.IsNullOrEmpty(CurrentText)) return;
        // An expired hold posts a clear every tick until the text is empty. A new segment updates
        // _lastSegmentReceivedUtc and keeps the text.
        if ((DateTime.UtcNow - _lastSegmentReceivedUtc).TotalMilliseconds > HoldTimeMs)
        {
            // nullish post over UI thread.
            Dispatcher.UIThread.Post(() => CurrentText = string.Empty);
        }
    }

    /// <summary>
    /// Путь mic device'а — явно выбранный или устройство по умолчанию. Null если нет.
    /// </summary>
    private async Task<string?> ResolveMicrophoneAsync(string? explicitDeviceName)
    {
        if (!string.IsNullOrWhiteSpace(explicitDeviceName))
        {
            var matches = _audioDeviceService.InputDevices
                .Where(device => string.Equals(device.Path, explicitDeviceName, StringComparison.Ordinal) ||
                                 string.Equals(device.Name, explicitDeviceName, StringComparison.Ordinal))
                .ToArray();
            // A name or path matching more than one device raises an error instead of picking one.
            // No match returns null rather than falling back to the default device.
            if (matches.Length > 1)
                throw new InvalidOperationException($"Microphone identity '{explicitDeviceName}' is ambiguous; select an exact endpoint again.");
            return matches.Length == 1 ? matches[0].Path : null;
        }

        // Without an explicit device the method would otherwise complete synchronously. The yield
        // makes the default-device lookup run as a continuation.
        await Task.Yield();
        var device = _audioDeviceService.DefaultInput;
        if (device is null)
        {
            var list = _audioDeviceService.InputDevices;
            // With no default input, the first listed input is used. An empty list yields null.
            if (list.Count > 0) device = list[0];
        }
        return device?.Path;
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first stops settings changes from posting to a disposed service.
        _appSettings.SubtitleSettings.PropertyChanged -= OnSubtitleSettingsChanged;
        lock (_lifecycleLock)
        {
            // Marking disposed and dropping recording ownership makes the StopAsync below release
            // the last owner and tear everything down. Later calls to StartAsync throw.
            _disposed = true;
            _ownedByRecording = false;
        }
        await StopAsync().ConfigureAwait(false);
    }
}
