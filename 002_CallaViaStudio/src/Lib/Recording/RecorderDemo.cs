/*
 * Wires an AVRecorder to one Avalonia control, runs an AVSyncDiagnostics session beside it and
 * forwards the recorder's events after writing each one to the console. StartRecording builds
 * settings, picks an input device, subscribes to the recorder and starts it, then starts
 * diagnostics. StopRecordingAsync stops both, prints the sync report, waits a second and only then
 * unsubscribes and disposes the recorder. A null _recorder is what tells StopRecordingAsync that
 * there is nothing to stop.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Lib.Recording;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Lib.Recording
{
    /// <summary>
    /// Демонстрационный класс для записи видео из Avalonia-приложения с помощью AVRecorder
    /// </summary>
    public class RecorderDemo
    {
        private readonly string _outputPath;
        private AVRecorder _recorder;
        private Control _targetControl;
        /// <summary>
        /// One diagnostics object serves every recording made through this instance, so its log
        /// file, named and created at construction, is reused each time.
        /// </summary>
        private AVSyncDiagnostics _syncDiagnostics;

        /// <summary>
        /// Событие, возникающее при изменении статуса записи
        /// </summary>
        public event Action<RecordingStatus> StatusChanged;

        /// <summary>
        /// Событие, возникающее при прогрессе записи
        /// </summary>
        public event Action<TimeSpan> RecordingProgress;

        /// <summary>
        /// Событие, возникающее при завершении записи
        /// </summary>
        public event Action<string> RecordingCompleted;

        /// <summary>
        /// Событие, возникающее при ошибке записи
        /// </summary>
        public event Action<Exception> RecordingError;

        /// <summary>
        /// Создает новый экземпляр демо-класса для записи
        /// </summary>
        public RecorderDemo(Control targetControl, string outputDirectory = null)
        {
            _targetControl = targetControl ?? throw new ArgumentNullException(nameof(targetControl));
            // Without a directory, files go to AvaloniaRecordings under the user's Videos folder;
            // the folder is created here so that later recordings can write into it.
            _outputPath = outputDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                "AvaloniaRecordings");

            if (!Directory.Exists(_outputPath))
            {
                Directory.CreateDirectory(_outputPath);
            }

            // Инициализируем диагностику синхронизации
            _syncDiagnostics = new AVSyncDiagnostics();
        }

        /// <summary>
        /// Начинает запись
        /// </summary>
        public void StartRecording(int width = 1280, int height = 720, int fps = 30, bool withAudio = true,
            bool usePreciseSync = true)
        {
            try
            {
                // Precise sync also switches on playback-speed correction, and the file name uses
                // local time to the second.
                var settings = new AVRecorderSettings
                {
                    Width = width,
                    Height = height,
                    FPS = fps,
                    EnableAudio = withAudio,
                    UsePreciseSync = usePreciseSync,
                    ApplyPlaybackSpeedCorrection = usePreciseSync,
                    AudioDelay = 0, // Начинаем без задержки
                    OutputPath = Path.Combine(_outputPath, $"recording_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.mp4"),
                    VideoBitRate = 5000000, // 5 Мбит/с
                    AudioBitRate = 128000, // 128 Кбит/с
                    VideoCodecName = "libx264",
                    EncodingPreset = "veryfast",
                    PixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P
                };

                // Audio setup runs before the recorder is built because AVRecorder receives the
                // settings at construction; InitializeAudioDevice may turn EnableAudio off.
                if (withAudio)
                {
                    InitializeAudioDevice(settings);
                }

                _recorder = new AVRecorder(_targetControl, settings);
                // Handlers are attached before StartRecording, so any status change raised by the
                // start is forwarded.
                _recorder.StatusChanged += OnStatusChanged;
                _recorder.RecordingProgress += OnRecordingProgress;
                _recorder.RecordingCompleted += OnRecordingCompleted;
                _recorder.RecordingError += OnRecordingError;

                _recorder.StartRecording();

                // Запускаем диагностику синхронизации
                _syncDiagnostics.Start();

                Console.WriteLine($"Запись начата. Выходной файл: {settings.OutputPath}");
            }
            catch (Exception ex)
            {
                // If the recorder's StartRecording throws, _recorder stays assigned with its
                // handlers attached, so a later StopRecordingAsync still stops and disposes it.
                Console.WriteLine($"Ошибка при запуске записи: {ex.Message}");
                RecordingError?.Invoke(ex);
            }
        }

        /// <summary>
        /// Останавливает запись
        /// </summary>
        public async Task StopRecordingAsync()
        {
            // Returns at once when nothing was started or when an earlier stop already released
            // the recorder.
            if (_recorder == null)
            {
                return;
            }

            try
            {
                _recorder.StopRecording();

                // Останавливаем диагностику и генерируем отчет
                _syncDiagnostics.Stop();
                // The report is built after diagnostics Stop, so the duration it prints is frozen
                // at the moment recording stopped.
                string syncReport = _syncDiagnostics.GenerateReport();
                Console.WriteLine("Отчет о синхронизации:");
                Console.WriteLine(syncReport);

                // The handlers stay attached during this second, so events that the recorder
                // raises after StopRecording returns are still forwarded to this class's
                // subscribers.
                await Task.Delay(1000);

                _recorder.StatusChanged -= OnStatusChanged;
                _recorder.RecordingProgress -= OnRecordingProgress;
                _recorder.RecordingCompleted -= OnRecordingCompleted;
                _recorder.RecordingError -= OnRecordingError;

                _recorder.Dispose();
                _recorder = null;
            }
            catch (Exception ex)
            {
                // If any step throws, _recorder is not cleared, so a later call runs the whole
                // stop sequence again.
                Console.WriteLine($"Ошибка при остановке записи: {ex.Message}");
                RecordingError?.Invoke(ex);
            }
        }

        /// <summary>
        /// Инициализирует аудиоустройство
        /// </summary>
        private void InitializeAudioDevice(AVRecorderSettings settings)
        {
            AudioDeviceHelper audioDeviceHelper = new AudioDeviceHelper();

            // When FirstOrDefault yields null, the list is fetched a second time; a non-empty list
            // supplies its first entry, and otherwise audio is switched off for this recording.
            settings.AudioDevice = audioDeviceHelper.GetInputDevices().FirstOrDefault();

            if (settings.AudioDevice == null)
            {
                var devices = audioDeviceHelper.GetInputDevices();
                if (devices.Count > 0)
                {
                    settings.AudioDevice = devices[0];
                }
                else
                {
                    // Only EnableAudio changes here; the 44100 Hz stereo 16-bit format below is
                    // still assigned.
                    settings.EnableAudio = false;
                    Console.WriteLine("Аудиоустройства не найдены, запись будет без звука");
                }
            }

            // Устанавливаем формат аудио
            settings.AudioFormat = new AudioFormat
            {
                SampleRate = 44100,
                Channels = 2,
                SampleFormat = AVSampleFormat.AV_SAMPLE_FMT_S16
            };

            Console.WriteLine($"Используется аудиоустройство: {settings.AudioDevice?.Name ?? "Нет"}");
        }

        /// <summary>
        /// Обработчик события изменения статуса записи
        /// </summary>
        private void OnStatusChanged(RecordingStatus status)
        {
            // Each handler logs the value and then raises it unchanged to this class's own
            // subscribers.
            Console.WriteLine($"Статус записи изменен: {status}");
            StatusChanged?.Invoke(status);
        }

        /// <summary>
        /// Обработчик события прогресса записи
        /// </summary>
        private void OnRecordingProgress(TimeSpan duration)
        {
            Console.WriteLine($"Прогресс записи: {duration.TotalSeconds:F1} с");
            RecordingProgress?.Invoke(duration);
        }

        /// <summary>
        /// Обработчик события завершения записи
        /// </summary>
        private void OnRecordingCompleted(string outputPath)
        {
            Console.WriteLine($"Запись завершена. Выходной файл: {outputPath}");
            RecordingCompleted?.Invoke(outputPath);
        }

        /// <summary>
        /// Обработчик события ошибки записи
        /// </summary>
        private void OnRecordingError(Exception ex)
        {
            // Recorder errors reach the same RecordingError event as exceptions caught while
            // starting or stopping, so subscribers cannot tell them apart by event.
            Console.WriteLine($"Ошибка записи: {ex.Message}");
            RecordingError?.Invoke(ex);
        }
    }
}
