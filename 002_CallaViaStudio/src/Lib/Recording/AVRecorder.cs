using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FFmpeg.AutoGen;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Shared.Diagnostics;

namespace CallaVia.Studio.Lib.Recording;

public partial class AVRecorder : IDisposable
{
    // Поля для захвата и настроек
    private readonly Visual _captureTarget;
    private readonly AVRecorderSettings _settings;

    // Поля для FFmpeg
    private unsafe AVFormatContext* _formatContext;
    private unsafe AVStream* _videoStream;
    private unsafe AVStream* _audioStream;
    private unsafe AVCodecContext* _videoCodecContext;
    private unsafe AVCodecContext* _audioCodecContext;

    private FrameCapturer _frameCapturer;
    private AudioCapturer _audioCapturer;
    private readonly ConcurrentQueue<byte[]> _audioBuffer = new ConcurrentQueue<byte[]>();
    private readonly ConcurrentQueue<long> _audioTimestamps = new ConcurrentQueue<long>(); // Очередь для меток времени
    private DispatcherTimer _frameTimer;
    private DispatcherTimer _progressTimer;
    private readonly Stopwatch _recordingStopwatch = new();
    private readonly object _writeLock = new();
    private readonly object _statusLock = new();

    // Статус записи
    private RecordingStatus _status;

    // Для асинхронного потока
    private CancellationTokenSource _cts;

    // Счетчики PTS
    private long _lastVideoPts;
    private long _lastAudioPts;

    // Поля для синхронизации
    private readonly Stopwatch _masterSyncTimer = new(); // мастер-таймер для синхронизации
    private readonly Stopwatch _frameIntervalTimer = new(); // таймер для контроля интервалов между кадрами
    private long _lastVideoPtsTicks = 0; // последняя временная метка видеокадра в тиках
    private long _lastAudioPtsTicks = 0; // последняя временная метка аудиоокадра в тиках
    private long _totalAudioSamples = 0; // общее количество записанных аудиосэмплов
    private long _audioSampleOffset = 0; // смещение для корректировки аудио потока
    private float _currentSpeedFactor = 1.0f; // текущий фактор скорости для коррекции
    private readonly CircularBuffer<long> _frameProcessingTimeBuffer = new(30); // буфер для хранения времени обработки последних 30 кадров

    // Для состояния освобождения ресурсов
    private bool _disposed;

    // Высокоточный таймер для захвата кадров
    private DispatcherTimer _highPrecisionFrameTimer;
    private long _targetFrameIntervalTicks; // интервал между кадрами в тиках
    private long _lastFrameCaptureTicks; // последний таймкод захвата кадра в тиках
    private int _frameCount = 0; // счетчик обработанных кадров
    private int _droppedFrames = 0; // счетчик пропущенных кадров из-за низкой производительности
    private int _totalFramesRequested = 0; // всего запрошено кадров

    private unsafe void InitializeSyncMechanisms()
    {
        // Сбрасываем счетчики
        _totalAudioSamples = 0;
        _frameCount = 0;

        // Настраиваем начальное смещение для аудио
        if (_settings.AudioDelay != 0 && _audioCodecContext != null)
        {
            // Converts AudioDelay from milliseconds to samples, e.g. 200 ms at 44100 Hz gives 8820
            // samples. A negative delay gives a negative offset, which GetAudioPts clamps at zero.
            _audioSampleOffset = (_settings.AudioDelay * _audioCodecContext->sample_rate) / 1000;
        }

        // Настраиваем буфер для контроля
        _frameProcessingTimeBuffer.Clear();

        // Инициализируем коэффициент
        _currentSpeedFactor = _settings.PlaybackSpeedFactor;
    }

    public RecordingStatus Status
    {
        get { lock (_statusLock) return _status; }
        private set
        {
            lock (_statusLock)
            {
                if (_status != value)
                {
                    _status = value;
                    // The lambda reads _status when it runs on the UI thread, not when it is
                    // queued, so a quick run of changes can report a later status than the one
                    // just set.
                    Dispatcher.UIThread.Post(() => StatusChanged?.Invoke(_status));
                }
            }
        }
    }

    public TimeSpan RecordingDuration => _recordingStopwatch.Elapsed;

    public bool IsRecording => Status == RecordingStatus.Recording;

    // События
    public event Action<RecordingStatus> StatusChanged;
    public event Action<TimeSpan> RecordingProgress;
    public event Action<Exception> RecordingError;
    public event Action<string> RecordingCompleted;

    public AVRecorder(Visual captureTarget, AVRecorderSettings settings)
    {
        _captureTarget = captureTarget ?? throw new ArgumentNullException(nameof(captureTarget));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // Если AudioDevice не указан, пробуем использовать стандартное устройство ввода
        if (_settings.EnableAudio && _settings.AudioDevice == null)
        {
            // Runs before the timers are built. It may set EnableAudio to false when no input
            // device exists.
            InitializeDefaultAudioDevice();
        }

        // Example: FPS 30 gives an interval of about 33.3 ms.
        _frameTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1.0 / _settings.FPS)
        };
        _frameTimer.Tick += OnFrameTimerTick;

        // This 100 ms tick reports progress and also adjusts the frame timer interval.
        _progressTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _progressTimer.Tick += OnProgressTimerTick;
    }

    /// <summary>
    /// Resets all sync state for a new session. The target interval is Stopwatch.Frequency / FPS,
    /// e.g. 10,000,000 / 30 ≈ 333,333 ticks.
    /// </summary>
    private void InitializeTimersAndSync()
    {
        // Сбрасываем все таймеры и счетчики
        _masterSyncTimer.Restart(); // мастер-таймер для синхронизации
        _frameIntervalTimer.Restart(); // таймер для контроля интервалов между кадрами
        _lastVideoPts = 0;
        _lastAudioPts = 0;
        _lastVideoPtsTicks = 0;
        _lastAudioPtsTicks = 0;
        _frameCount = 0;

        _droppedFrames = 0;
        _totalFramesRequested = 0;

        // Целевой интервал между кадрами в тиках высокоточного таймера
        _targetFrameIntervalTicks = (long)(Stopwatch.Frequency / (double)_settings.FPS);
    }

    private void InitializeHighPrecisionFrameTimer()
    {
        // Останавливаем предыдущий таймер, если есть
        _frameTimer?.Stop();

        // Создаем высокоточный таймер с минимальным интервалом для максимального FPS
        double frameInterval = Math.Max(1, 1000.0 / (_settings.FPS * 1.1)); // Добавляем 10% для компенсации задержек

        // With FPS 60 the interval is 1000 / 66 ≈ 15.15 ms, a little shorter than a frame. Each
        // tick then checks elapsed ticks itself and captures only when a full frame interval has
        // passed. Math.Max keeps the interval at 1 ms or more.
        _highPrecisionFrameTimer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(frameInterval),
            DispatcherPriority.Render, // высокоприоритетный рендеринг
            OnHighPrecisionFrameTimerTick);

        _highPrecisionFrameTimer.Start();
        // Starts the measurement from now, so the first capture happens one full interval after
        // the timer starts.
        _lastFrameCaptureTicks = _frameIntervalTimer.ElapsedTicks;
    }

    // Высокоточный таймер для захвата кадров с минимальной задержкой
    private void OnHighPrecisionFrameTimerTick(object sender, EventArgs e)
    {
        if (Status != RecordingStatus.Recording || _frameCapturer == null)
            return;

        // Получаем текущее значение таймера с максимальной точностью
        long currentFrameTicks = _frameIntervalTimer.ElapsedTicks;

        // Рассчитываем, прошло ли достаточно времени для следующего кадра
        long ticksSinceLastFrame = currentFrameTicks - _lastFrameCaptureTicks;

        // Если прошло достаточно времени, захватываем новый кадр
        if (ticksSinceLastFrame >= _targetFrameIntervalTicks)
        {
            // Counts only ticks that pass the interval check, not every timer tick.
            _totalFramesRequested++;

            // Запрашиваем захват кадра с меткой времени
            _frameCapturer.CaptureFrameWithPts(GenerateVideoPts());

            // Обновляем время последнего захвата
            _lastFrameCaptureTicks = currentFrameTicks;
        }
    }

    // Метод для динамической корректировки скорости воспроизведения
    private unsafe void UpdatePlaybackSpeedCorrection()
    {
        if (!_settings.ApplyPlaybackSpeedCorrection || !_settings.UsePreciseSync)
            return;
    
        // Вычисляем разницу между видео и аудио временными метками
        double videoTimeSeconds = (double)_lastVideoPtsTicks / Stopwatch.Frequency;
        // Divides by the encoder's sample_rate, so this needs an open audio codec context. It is
        // only reached from the precise-sync audio path.
        double audioTimeSeconds = (double)_totalAudioSamples / _audioCodecContext->sample_rate;
        double timeDifference = videoTimeSeconds - audioTimeSeconds;
    
        // Рассчитываем скорректированный коэффициент
        float newSpeedFactor = 1.0f;
        // A gap within ±100 ms aims the factor back at 1.0. A larger gap aims it at 0.95 when
        // video leads and at 1.05 when video lags.
        if (Math.Abs(timeDifference) > 0.1) // если рассинхронизация больше 100мс
        {
            // Если видео опережает аудио, замедляем видео
            if (timeDifference > 0)
            {
                newSpeedFactor = 0.95f; // замедляем на 5%
            }
            // Если видео отстает от аудио, ускоряем видео
            else
            {
                newSpeedFactor = 1.05f; // ускоряем на 5%
            }
        }
        
        // Ограничиваем скорость изменения для плавности
        _currentSpeedFactor = _currentSpeedFactor * 0.95f + newSpeedFactor * 0.05f;
    
        // Ограничиваем диапазон и обновляем фактор скорости в настройках
        _currentSpeedFactor = Math.Clamp(_currentSpeedFactor, 0.9f, 1.1f);
        // Blending 5 % per call moves slowly: starting at 1.0 with a 0.95 target, one call gives
        // 0.9975. The clamp keeps the factor within 0.9–1.1, and writing it back to settings lets
        // InitializeSyncMechanisms start from it next time.
        _settings.PlaybackSpeedFactor = _currentSpeedFactor;
    }
    
        // Метод для правильного назначения временных меток аудиосэмплам
    private long GenerateAudioPts(long sampleCount)
    {
        // Используем фиксированную частоту дискретизации для аудио
        long pts = sampleCount;
    
        // Корректируем, чтобы избежать дублирования
        if (pts <= _lastAudioPts)
        {
            // Keeps audio PTS strictly increasing, because a repeated or smaller value would be
            // out of order for the muxer.
            pts = _lastAudioPts + 1;
        }
    
        _lastAudioPts = pts;
        return pts;
    }

    /// <summary>
    /// Turns master-timer time into codec time_base units, e.g. 0.5 s elapsed with time_base 1/30
    /// gives pts 15. The cast truncates, so two requests inside the same frame slot produce the
    /// same value, and the check below bumps the second one.
    /// </summary>
    private unsafe long GenerateVideoPts()
    {
        // Получаем текущее время таймера в тиках
        long currentTicks = _masterSyncTimer.ElapsedTicks;

        // Преобразуем в соответствующий PTS с учетом time_base кодека
        long pts = (long)((currentTicks / (double)Stopwatch.Frequency) *
                          _videoCodecContext->time_base.den /
                          _videoCodecContext->time_base.num);

        // Гарантируем, что временные метки идут последовательно
        if (pts <= _lastVideoPts)
        {
            pts = _lastVideoPts + 1;
        }

        // Сохраняем для синхронизации с аудио
        _lastVideoPts = pts;
        // These raw ticks feed UpdatePlaybackSpeedCorrection, which compares them with the audio
        // sample count.
        _lastVideoPtsTicks = currentTicks;

        return pts;
    }

    private void InitializeDefaultAudioDevice()
    {
        var helper = new AudioDeviceHelper();
        var inputDevices = helper.GetInputDevices();

        if (inputDevices.Count > 0)
        {
            // Takes the first listed input device and sets a fixed 44100 Hz stereo s16 format.
            _settings.AudioDevice = inputDevices[0];
            _settings.AudioFormat = new AudioFormat
            {
                SampleRate = 44100,
                Channels = 2,
                SampleFormat = AVSampleFormat.AV_SAMPLE_FMT_S16 // Используем PCM s16 для лучшей совместимости с FFmpeg
            };
        }
        else
        {
            // With no input device, audio is turned off, so InitializeCapturers never creates an
            // AudioCapturer.
            _settings.EnableAudio = false;
        }
    }

    /// <summary>
    /// Начинаем запись (синхронный старт, но запись ведётся в фоне).
    /// </summary>
    public void StartRecording()
    {
        // Starting is only allowed from Idle. An earlier failure leaves Status as Error, and then
        // this returns without doing anything.
        if (Status != RecordingStatus.Idle)
            return;

        try
        {
            Status = RecordingStatus.Initializing;

            // Создаём CancellationTokenSource для возможности остановки потока
            _cts = new CancellationTokenSource();

            // Пытаемся инициализировать FFmpeg
            if (!InitializeFFmpeg())
            {
                // The throw sends control to the catch block, which cleans up and raises
                // RecordingError.
                throw new InvalidOperationException("Не удалось инициализировать FFmpeg");
            }

            // Сброс PTS
            _lastVideoPts = 0;
            _lastAudioPts = 0;
            _recordingStopwatch.Restart();

            // Захват кадров и аудио
            InitializeCapturers();

            if (_highPrecisionFrameTimer == null || !_highPrecisionFrameTimer.IsEnabled)
                _frameTimer.Start();
            _progressTimer.Start();

            // Recording is set last, so tick and capture handlers, which check for Recording,
            // ignore anything that arrives during setup.
            Status = RecordingStatus.Recording;
        }
        catch (Exception ex)
        {
            // Status is set before cleanup so handlers running at the same time see the error
            // state and stop.
            Status = RecordingStatus.Error;
            CleanupResources();
            RecordingError?.Invoke(ex);
        }
    }

    public void StopRecording()
    {
        if (Status != RecordingStatus.Recording)
            return;

        try
        {
            // Moving out of Recording first makes the capture and tick handlers drop new frames
            // and samples.
            Status = RecordingStatus.Stopping;

            // Останавливаем все таймеры
            _frameTimer?.Stop();
            _highPrecisionFrameTimer?.Stop();
            _progressTimer?.Stop();

            // Даем время для обработки последних кадров
            Thread.Sleep(100);

            // Сначала останавливаем аудиозахват, чтобы больше не поступали новые сэмплы
            _audioCapturer?.StopCapture();
            _audioCapturer?.Dispose();
            _audioCapturer = null;

            // Останавливаем видеозахват
            var capturer = _frameCapturer; // Используем локальную ссылку для исключения проблем с null после dispose
            // The field is cleared before Dispose so tick handlers that check for null stop using
            // the capturer.
            _frameCapturer = null;
            
            if (capturer != null)
            {
                // Отключаем обработчики событий
                capturer.FrameCaptured -= OnFrameCaptured;
                capturer.FrameDropped -= OnFrameDropped;
                capturer.CaptureError -= OnCaptureError;
                
                capturer.Dispose();
            }

            // Финализируем запись
            FinalizeRecording();

            // Completed is set before RecordingCompleted fires, and the finally block then moves
            // Status to Idle.
            Status = RecordingStatus.Completed;
            _recordingStopwatch.Stop();

            RecordingCompleted?.Invoke(_settings.OutputPath);
        }
        catch (Exception ex)
        {
            Status = RecordingStatus.Error;
            RecordingError?.Invoke(ex);
        }
        finally
        {
            // Always runs, so both success and error end in Idle, and each change posts a
            // StatusChanged.
            CleanupResources();
            Status = RecordingStatus.Idle;
        }
    }
    
    /// <summary>
    /// Variant tuned for high FPS. Above 30 FPS the bitrate grows with FPS / 30, e.g. 4 Mbps at 60
    /// FPS becomes 8 Mbps. rc_buffer_size is then bitrate / 2 * FPS / 30, which is also 8 Mbps in
    /// that case.
    /// </summary>
    private unsafe bool SetupHighFpsVideoStream()
    {
        try
        {
            // Попытка использовать аппаратное ускорение для высоких FPS
            AVCodec* codec = null;

            if (_settings.UseHardwareAcceleration)
            {
                string hardwareCodecName = FFmpegUtils.GetHardwareCodecName();
                if (!string.IsNullOrEmpty(hardwareCodecName))
                {
                    codec = ffmpeg.avcodec_find_encoder_by_name(hardwareCodecName);
                    if (codec != null)
                    {
                    }
                }
            }

            // Если аппаратный кодер не найден, используем пользовательский или дефолтный
            if (codec == null)
            {
                if (!string.IsNullOrEmpty(_settings.VideoCodecName))
                {
                    codec = ffmpeg.avcodec_find_encoder_by_name(_settings.VideoCodecName);
                }

                if (codec == null)
                {
                    codec = ffmpeg.avcodec_find_encoder_by_name("libx264");
                    if (codec == null)
                    {
                        codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_H264);
                    }
                }
            }

            if (codec == null)
            {
                return false;
            }

            _videoStream = ffmpeg.avformat_new_stream(_formatContext, codec);
            if (_videoStream == null)
            {
                return false;
            }

            _videoCodecContext = ffmpeg.avcodec_alloc_context3(codec);
            if (_videoCodecContext == null)
            {
                return false;
            }

            _videoCodecContext->codec_id = codec->id;
            _videoCodecContext->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
            _videoCodecContext->width = _settings.Width;
            _videoCodecContext->height = _settings.Height;
            _videoCodecContext->time_base = new AVRational { num = 1, den = _settings.FPS };
            _videoCodecContext->framerate = new AVRational { num = _settings.FPS, den = 1 };
            _videoCodecContext->pix_fmt = _settings.PixelFormat;

            // Адаптация битрейта в зависимости от FPS
            if (_settings.FPS > 30)
            {
                // Увеличиваем битрейт пропорционально FPS, но с поправкой
                int adjustedBitrate = _settings.VideoBitRate;

                // Если видео имеет сложные движения, может потребоваться дополнительный битрейт
                float fpsFactor = _settings.FPS / 30.0f;
                // Cast to int, so a product above int.MaxValue overflows.
                _videoCodecContext->bit_rate = (int)(adjustedBitrate * fpsFactor);
            }
            else
            {
                _videoCodecContext->bit_rate = _settings.VideoBitRate;
            }

            // Адаптация GOP size под высокий FPS
            _videoCodecContext->gop_size = Math.Max(1, _settings.FPS);

            // b-кадры замедляют кодирование, для высокого FPS лучше проверить
            _videoCodecContext->max_b_frames = 0;

            // Минимальная задержка для высоких FPS
            _videoCodecContext->rc_buffer_size = (int)(_videoCodecContext->bit_rate / 2 * (_settings.FPS / 30.0));

            // Containers that need global headers require the encoder to put codec extradata in
            // the header instead of in each keyframe.
            if (((*_formatContext->oformat).flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
            {
                _videoCodecContext->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            }

            // Специальные настройки для x264 с высоким FPS
            if (codec->id == AVCodecID.AV_CODEC_ID_H264 || codec->id == AVCodecID.AV_CODEC_ID_HEVC)
            {
                // Быстрее для низкой задержки
                string preset = _settings.FPS > 30 ? "ultrafast" : _settings.EncodingPreset;
                // Above 30 FPS the preset is forced to ultrafast and the configured EncodingPreset
                // is ignored.
                ffmpeg.av_opt_set((void*)_videoCodecContext->priv_data, "preset", preset, 0);
                ffmpeg.av_opt_set((void*)_videoCodecContext->priv_data, "tune", "zerolatency", 0);

                // Baseline или main для высокого FPS
                string profile = _settings.FPS > 45 ? "baseline" : _settings.VideoProfile;
                ffmpeg.av_opt_set((void*)_videoCodecContext->priv_data, "profile", profile, 0);

                // Оптимизируем CRF для высокого FPS
                int crfValue = _settings.CRFValue ?? 23;
                // Above 45 FPS the CRF is at least 28, and 23 is used when no value is set.
                if (_settings.FPS > 45 && crfValue < 28)
                    crfValue = 28; // Для высоких FPS чуть повышаем CRF

                ffmpeg.av_opt_set_int((void*)_videoCodecContext->priv_data, "crf", crfValue, 0);

                // Дополнительные параметры для x264 при высоком FPS
                if (_settings.FPS > 30)
                {
                    // Ускорение кодирования
                    ffmpeg.av_opt_set((void*)_videoCodecContext->priv_data, "speed", "8", 0);

                    // Отключаем lookahead (задержку анализа кадров)
                    ffmpeg.av_opt_set((void*)_videoCodecContext->priv_data, "rc-lookahead", "0", 0);

                    // Минимизируем задержки кодирования
                    ffmpeg.av_opt_set_int((void*)_videoCodecContext->priv_data, "fastfirstpass", 1, 0);
                }
            }

            // The codec must be opened before its parameters are copied, because opening can fill
            // in fields such as extradata.
            if (ffmpeg.avcodec_open2(_videoCodecContext, codec, null) < 0)
            {
                return false;
            }

            // The stream gets its codec parameters from the opened context so the muxer writes a
            // matching header.
            if (ffmpeg.avcodec_parameters_from_context(_videoStream->codecpar, _videoCodecContext) < 0)
            {
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// The running total includes the current chunk, so the result marks the end of the chunk. For
    /// example, two 1024-sample chunks give 1024 and then 2048, and with an 8820-sample offset the
    /// first gives 9844.
    /// </summary>
    private long GetAudioPts(int sampleCount)
    {
        // Обновляем общее количество сэмплов
        _totalAudioSamples += sampleCount;

        // Учитываем смещение, если настроено для синхронизации
        long pts = _totalAudioSamples;

        // Применяем смещение для точной синхронизации
        if (_audioSampleOffset != 0)
        {
            pts += _audioSampleOffset;
            // Убедимся, что PTS не стал отрицательным
            if (pts < 0) pts = 0;
        }

        return pts;
    }

    private unsafe bool SetupVideoStream()
    {
        try
        {
            // Попытка использовать аппаратное ускорение, если оно включено
            AVCodec* codec = null;

            if (_settings.UseHardwareAcceleration)
            {
                string hardwareCodecName = FFmpegUtils.GetHardwareCodecName();
                if (!string.IsNullOrEmpty(hardwareCodecName))
                {
                    codec = ffmpeg.avcodec_find_encoder_by_name(hardwareCodecName);
                    if (codec != null)
                    {
                    }
                }
            }

            // Если аппаратное ускорение не доступно или не включено, используем пользовательский кодек или дефолтный
            if (codec == null)
            {
                if (!string.IsNullOrEmpty(_settings.VideoCodecName))
                {
                    codec = ffmpeg.avcodec_find_encoder_by_name(_settings.VideoCodecName);
                }

                if (codec == null)
                {
                    // Проверяем, доступен ли кодек H264
                    codec = ffmpeg.avcodec_find_encoder_by_name("libx264");
                    if (codec == null)
                    {
                        codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_H264);
                    }
                }
            }

            if (codec == null)
            {
                return false;
            }

            _videoStream = ffmpeg.avformat_new_stream(_formatContext, codec);
            if (_videoStream == null)
            {
                return false;
            }

            _videoCodecContext = ffmpeg.avcodec_alloc_context3(codec);
            if (_videoCodecContext == null)
            {
                return false;
            }

            // Настройка контекста кодека
            _videoCodecContext->codec_id = codec->id;
            _videoCodecContext->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
            _videoCodecContext->width = _settings.Width;
            _videoCodecContext->height = _settings.Height;
            _videoCodecContext->time_base = new AVRational { num = 1, den = _settings.FPS };
            _videoCodecContext->framerate = new AVRational { num = _settings.FPS, den = 1 };
            _videoCodecContext->pix_fmt = _settings.PixelFormat;
            _videoCodecContext->bit_rate = _settings.VideoBitRate;
            // A keyframe every two seconds, e.g. every 60 frames at 30 FPS.
            _videoCodecContext->gop_size = _settings.FPS * 2;
            _videoCodecContext->max_b_frames = 0; // Отключаем b-frames для снижения задержки

            if (((*_formatContext->oformat).flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
            {
                _videoCodecContext->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            }

            // Настраиваем кодек, если это H264 или HEVC
            if (codec->id == AVCodecID.AV_CODEC_ID_H264 || codec->id == AVCodecID.AV_CODEC_ID_HEVC)
            {
                ffmpeg.av_opt_set((void*)_videoCodecContext->priv_data, "preset", _settings.EncodingPreset, 0);
                ffmpeg.av_opt_set((void*)_videoCodecContext->priv_data, "tune", "zerolatency", 0);
                ffmpeg.av_opt_set((void*)_videoCodecContext->priv_data, "profile", _settings.VideoProfile, 0);

                // CRF is set only when configured. Otherwise the encoder's own default applies.
                if (_settings.CRFValue.HasValue)
                {
                    ffmpeg.av_opt_set_int((void*)_videoCodecContext->priv_data, "crf", _settings.CRFValue.Value, 0);
                }
            }

            if (ffmpeg.avcodec_open2(_videoCodecContext, codec, null) < 0)
            {
                return false;
            }

            if (ffmpeg.avcodec_parameters_from_context(_videoStream->codecpar, _videoCodecContext) < 0)
            {
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }

    private void OnFrameTimerTick(object sender, EventArgs e)
    {
        if (Status != RecordingStatus.Recording || _frameCapturer == null)
            return;

        // Захват кадра с меткой времени
        _frameCapturer.CaptureFrameWithPts(GenerateVideoPts());
    }

    /// <summary>
    /// This handler owns the frame it receives, and every path must free it exactly once.
    /// </summary>
    private unsafe void OnFrameCaptured(nint intPtrFrame, long pts)
    {
        // Сразу проверяем валидность указателя
        AVFrame* frame = (AVFrame*)intPtrFrame;
        if (Status != RecordingStatus.Recording || frame == null || _videoCodecContext == null)
        {
            if (frame != null)
                ffmpeg.av_frame_free(&frame); // Освобождаем неиспользуемый кадр
            return;
        }
    
        try
        {
            // Устанавливаем PTS для кадра
            frame->pts = pts;
            
            // Выделяем пакет для отправки
            AVPacket* packet = ffmpeg.av_packet_alloc();
            if (packet == null)
            {
                ffmpeg.av_frame_free(&frame);
                return;
            }
        
            // Отправляем кадр в кодер
            if (_videoCodecContext == null || Status != RecordingStatus.Recording)
            {
                ffmpeg.av_packet_free(&packet);
                ffmpeg.av_frame_free(&frame);
                return;
            }
            
            var ret = ffmpeg.avcodec_send_frame(_videoCodecContext, frame);
            if (ret < 0)
            {
                ffmpeg.av_packet_free(&packet);
                ffmpeg.av_frame_free(&frame);
                return;
            }
    
            // Получаем закодированные пакеты, пока запись пакетов проходит успешно
            while (ret >= 0 && _videoCodecContext != null && Status == RecordingStatus.Recording)
            {
                ret = ffmpeg.avcodec_receive_packet(_videoCodecContext, packet);
                // One sent frame can yield zero or more packets. EAGAIN means the encoder needs
                // more input and EOF means it is drained; both end the loop normally.
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF || ret < 0)
                    break;
                
                if (_videoStream == null || _formatContext == null)
                    break;
            
                // Packets come out in codec time_base and must be rescaled to the stream's
                // time_base, which the muxer may have changed.
                packet->stream_index = _videoStream->index;
                
                // Rescale timestamp
                ffmpeg.av_packet_rescale_ts(packet, _videoCodecContext->time_base, _videoStream->time_base);
                
                // Write frame with lock
                lock (_writeLock)
                {
                    // Video and audio share _writeLock because av_interleaved_write_frame on one
                    // format context must not be called from two threads at once.
                    if (_formatContext != null && _formatContext->pb != null)
                    {
                        ret = ffmpeg.av_interleaved_write_frame(_formatContext, packet);
                    }
                }
                
                // Unref clears the packet so the same AVPacket can be reused for the next receive.
                ffmpeg.av_packet_unref(packet);
            }
            
            ffmpeg.av_packet_free(&packet);
            ffmpeg.av_frame_free(&frame);
        }
        catch (Exception ex)
        {
            // Наша задача - попытаться освободить тот кадр, который мы получили
            if (frame != null)
            {
                try {
                    // Переходим к безопасному освобождению только в случае ошибки
                    ffmpeg.av_frame_free(&frame);
                }
                catch {
                    // Если и это не получается, игнорируем, чтобы приложение не падало
                }
            }
        }
    }

    private void OnCaptureError(Exception ex)
    {
        RecordingError?.Invoke(ex);
    
        // Only stops if still recording, so an error raised during stopping does not start another
        // stop.
        if (Status == RecordingStatus.Recording) // Только если всё ещё записываем
        {
            StopRecording(); // Можно попробовать остановить запись при ошибке
        }
    }

    private void OnProgressTimerTick(object sender, EventArgs e)
    {
        if (Status == RecordingStatus.Recording)
        {
            RecordingProgress?.Invoke(_recordingStopwatch.Elapsed);

            // Периодическая корректировка интервала таймера
            UpdateFrameTimerInterval();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        
        _disposed = true;
        
        // Stopping a recording already runs CleanupResources in its finally block, so only one of
        // the two runs.
        if (IsRecording)
            StopRecording();
        else
            CleanupResources();
    }
    
    private unsafe void OnAudioSampleCaptured(byte[] audioData, long timestamp)
    {
        // Empty or null buffers are dropped before any format math, which also avoids dividing a
        // zero length.
        if (Status != RecordingStatus.Recording || _audioCodecContext == null || audioData == null || audioData.Length == 0)
            return;

        try
        {
            // Определяем формат аудио
            int bytesPerSample = ffmpeg.av_get_bytes_per_sample(_audioCodecContext->sample_fmt);
            // Example: 4096 bytes of stereo s16 gives 4096 / (2 * 2) = 1024 samples per channel.
            // Integer division drops any trailing partial sample.
            int channels = _audioCodecContext->ch_layout.nb_channels;
            bool isPlanar = ffmpeg.av_sample_fmt_is_planar(_audioCodecContext->sample_fmt) != 0;

            // Вычисляем, сколько сэмплов мы получили
            int samplesPerChannel = audioData.Length / (channels * bytesPerSample);

            // AAC кодек обычно работает с фреймами по 1024 сэмпла
            int aacFrameSize = _audioCodecContext->frame_size;
            // A frame_size of 0 means the encoder takes any size, and chunks of 1024 are used
            // then.
            if (aacFrameSize <= 0) aacFrameSize = 1024; // Если не указано, используем значение по умолчанию

            if (!isPlanar)
            {
                // Для непланарного формата кодека сначала переставляем данные из planar в interleaved
                byte[] interleaveData = ConvertPlanarToInterleaved(audioData, samplesPerChannel, bytesPerSample, channels);
                
                // Обрабатываем аудиоданные порциями, соответствующими frame_size
                ProcessAudioDataInChunks(interleaveData, samplesPerChannel, bytesPerSample, channels, aacFrameSize,
                    timestamp, isPlanar);
            }
            else
            {
                // Для планарного формата обрабатываем данные порциями как есть
                ProcessAudioDataInChunks(audioData, samplesPerChannel, bytesPerSample, channels, aacFrameSize, 
                    timestamp, isPlanar);
            }
        }
        catch (Exception ex)
        {
        }
    }
    
    private unsafe void InitializeCapturers()
    {
        _frameCapturer = new FrameCapturer(
            _captureTarget,
            _settings.Width,
            _settings.Height,
            _videoCodecContext,
            _settings);

        _frameCapturer.FrameCaptured += OnFrameCaptured;
        _frameCapturer.FrameDropped += OnFrameDropped; // Обработчик пропуска кадров
        _frameCapturer.CaptureError += OnCaptureError; // Обработчик ошибок
            
        // Важно: сбросим счетчик FPS в FrameCapturer
        _frameCapturer.ResetFrameCount();

        if (_settings.EnableAudio && _settings.AudioDevice != null && _audioCodecContext != null)
        {
            _audioCapturer = new AudioCapturer(_settings.AudioDevice, _settings.AudioFormat, _audioCodecContext);
            _audioCapturer.AudioSampleCaptured += OnAudioSampleCaptured;
            _audioCapturer.CaptureError += OnCaptureError; // Обработчик ошибок
            _audioCapturer.StartCapture();
        }
        
        // Инициализируем таймеры и синхронизацию
        InitializeTimersAndSync();
        
        // Инициализация высокоточного таймера
        InitializeHighPrecisionFrameTimer();
    }

    private void OnFrameDropped(string reason)
    {
        // Увеличиваем счетчик пропущенных кадров на уровне AVRecorder
        _droppedFrames++;
    }
    
    // Метод для конвертации аудио данных из planar в interleaved формат
    private byte[] ConvertPlanarToInterleaved(byte[] planarData, int samplesPerChannel, int bytesPerSample, int channels)
    {
        // Rearranges [L0 L1 …][R0 R1 …] into [L0 R0 L1 R1 …]. With s16 stereo, sample 3 of the
        // right channel moves to byte offset (3*2+1)*2 = 14.
        byte[] interleaveData = new byte[samplesPerChannel * channels * bytesPerSample];
        
        // Конвертируем планарные данные в перемешанный формат
        int channelPlaneSize = samplesPerChannel * bytesPerSample;
        
        for (int sample = 0; sample < samplesPerChannel; sample++)
        {
            for (int ch = 0; ch < channels; ch++)
            {
                // Из планарного формата: [AAAA...][BBBB...]
                int sourceOffset = ch * channelPlaneSize + sample * bytesPerSample;
                
                // В перемешанный формат: [A][B][A][B]...
                int destOffset = (sample * channels + ch) * bytesPerSample;
                
                // Копируем сэмпл из планарного формата в перемешанный
                for (int b = 0; b < bytesPerSample; b++)
                {
                    interleaveData[destOffset + b] = planarData[sourceOffset + b];
                }
            }
        }
        
        return interleaveData;
    }

    // Метод для обработки аудиоданных порциями согласно frame_size кодека
    private void ProcessAudioDataInChunks(byte[] audioData, int samplesPerChannel, int bytesPerSample, 
                                          int channels, int aacFrameSize, long timestamp, bool isPlanar)
    {
        // Общее количество обработанных сэмплов
        int totalProcessedSamples = 0;
        
        // Splits the input into encoder-sized frames, e.g. 2500 samples with frame size 1024 go
        // out as 1024, 1024 and 452.
        while (totalProcessedSamples < samplesPerChannel)
        {
            // Определяем сколько сэмплов отправить в текущей итерации
            int currentChunkSize = Math.Min(aacFrameSize, samplesPerChannel - totalProcessedSamples);
            
            // Если это interleaved формат, просто берем срез данных
            if (!isPlanar)
            {
                // For interleaved data one sample across all channels takes bytesPerSample *
                // channels bytes, e.g. 4 for stereo s16.
                int bytesPerSamplePerChannel = bytesPerSample * channels;
                int offset = totalProcessedSamples * bytesPerSamplePerChannel;
                int chunkSizeInBytes = currentChunkSize * bytesPerSamplePerChannel;
                
                byte[] chunk = new byte[chunkSizeInBytes];
                Buffer.BlockCopy(audioData, offset, chunk, 0, chunkSizeInBytes);
                
                // Временная метка для этой порции
                long chunkTimestamp = _settings.UsePreciseSync
                    ? GetAudioPts(currentChunkSize)
                    : timestamp + totalProcessedSamples;
                
                // Отправляем в кодировщик
                SendAudioFramePlanar(chunk, currentChunkSize, chunkTimestamp);
            }
            // Обработка планарного формата
            else
            {
                // Для каждого канала берем соответствующую часть
                int channelSize = samplesPerChannel * bytesPerSample;
                
                // The chunk keeps a planar layout: each channel's currentChunkSize samples sit one
                // after another.
                byte[] chunk = new byte[currentChunkSize * bytesPerSample * channels];
                
                for (int ch = 0; ch < channels; ch++)
                {
                    // Source planes are samplesPerChannel long, while destination planes are only
                    // currentChunkSize long, so the two offsets use different strides.
                    int channelOffset = ch * channelSize + totalProcessedSamples * bytesPerSample;
                    int destOffset = ch * currentChunkSize * bytesPerSample;
                    
                    Buffer.BlockCopy(audioData, channelOffset, chunk, destOffset, currentChunkSize * bytesPerSample);
                }
                
                long chunkTimestamp = _settings.UsePreciseSync
                    ? GetAudioPts(currentChunkSize)
                    : timestamp + totalProcessedSamples;
                SendAudioFramePlanar(chunk, currentChunkSize, chunkTimestamp);
            }
            
            // This must advance by the same amount that was sent, or the loop never ends.
            totalProcessedSamples += currentChunkSize;
            
            // Обновляем коэффициент коррекции после обработки части аудиоданных
            if (_settings.UsePreciseSync && totalProcessedSamples >= samplesPerChannel)
            {
                // Runs once per captured buffer, after its last chunk, not once per chunk.
                UpdatePlaybackSpeedCorrection();
            }
        }
    }

    // Метод для изменения временного интервала на основе компенсации
    private void UpdateFrameTimerInterval()
    {
        if (_frameTimer == null || !_settings.ApplyPlaybackSpeedCorrection)
            return;
    
        // Example: 30 FPS with factor 0.95 gives 31.67 ms. Changes of 0.5 ms or less are skipped
        // to avoid resetting the timer for tiny drifts.
        TimeSpan correctedInterval = TimeSpan.FromSeconds((1.0 / _settings.FPS) * _currentSpeedFactor);
    
        // Обновляем интервал только если он существенно изменился
        if (Math.Abs(_frameTimer.Interval.TotalMilliseconds - correctedInterval.TotalMilliseconds) > 0.5)
        {
            _frameTimer.Interval = correctedInterval;
        }
    }

    private unsafe void EncodeAudioFrame(AVFrame* frame)
    {
        // Отправляем кадр в кодировщик
        AVPacket* pkt = ffmpeg.av_packet_alloc();
        // If the packet cannot be allocated the frame is freed here. Otherwise the finally block
        // frees both, so this method always owns and releases the frame.
        if (pkt == null)
        {
            ffmpeg.av_frame_free(&frame);
            return;
        }

        try
        {
            int ret = ffmpeg.avcodec_send_frame(_audioCodecContext, frame);
            if (ret < 0)
            {
                return;
            }

            // Вычитываем закодированные пакеты и пишем их в файл
            while (ret >= 0)
            {
                ret = ffmpeg.avcodec_receive_packet(_audioCodecContext, pkt);
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                    break;
                if (ret == ffmpeg.AVERROR_EOF)
                    return;
                if (ret < 0)
                {
                    return;
                }

                // Audio packets go to the audio stream's index and are rescaled from codec to
                // stream time_base, as in the video path.
                pkt->stream_index = _audioStream->index;

                ffmpeg.av_packet_rescale_ts(pkt, _audioCodecContext->time_base, _audioStream->time_base);

                // Используем lock только для записи пакета
                lock (_writeLock)
                {
                    // Same lock as the video path, so packets from both threads are written one at
                    // a time.
                    ret = ffmpeg.av_interleaved_write_frame(_formatContext, pkt);
                }

                ffmpeg.av_packet_unref(pkt);
            }
        }
        finally
        {
            ffmpeg.av_packet_free(&pkt);
            ffmpeg.av_frame_free(&frame);
        }
    }
}

    // Вспомогательный класс - простая реализация циклического буфера
    public class CircularBuffer<T>
    {
        /// <summary>
        /// Fixed-size ring buffer. Once full, each Add overwrites the oldest item and moves _start
        /// forward with _end.
        /// </summary>
        private readonly T[] _buffer;
        private int _start;
        private int _end;
        private int _count;
    
        public CircularBuffer(int capacity)
        {
            _buffer = new T[capacity];
            _start = 0;
            _end = 0;
            _count = 0;
        }
    
        public int Count => _count;
        public int Capacity => _buffer.Length;
    
        public void Add(T item)
        {
            // When full, _end equals _start, so writing at _end replaces the oldest item.
            if (_count == _buffer.Length)
            {
                // Перезаписываем старейший элемент
                _buffer[_end] = item;
                _end = (_end + 1) % _buffer.Length;
                _start = (_start + 1) % _buffer.Length; // Перемещаем начало
            }
            else
            {
                _buffer[_end] = item;
                _end = (_end + 1) % _buffer.Length;
                _count++;
            }
        }
    
        public double Average()
        {
            if (_count == 0) return 0;
        
            double sum = 0;
            int current = _start;
        
            for (int i = 0; i < _count; i++)
            {
                sum += Convert.ToDouble(_buffer[current]);
                current = (current + 1) % _buffer.Length;
            }
        
            return sum / _count;
        }
    
        /// <summary>
        /// Old values stay in the array but are ignored, because _count is zero and Add overwrites
        /// them in order.
        /// </summary>
        public void Clear()
        {
            _start = 0;
            _end = 0;
            _count = 0;
        }
    }
