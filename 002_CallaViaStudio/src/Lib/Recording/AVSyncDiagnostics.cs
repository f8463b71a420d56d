/*
 * Records when video and audio timestamps are reported during a session and turns them into a CSV
 * log and a text report on their relative timing. Start resets state and restarts a stopwatch.
 * Each Register call is ignored unless a session is active; otherwise it builds a SyncSample
 * stamped with milliseconds since Start and hands it to AddSample, which keeps it in a capped list
 * and appends a CSV row. Stop freezes the stopwatch and rewrites the CSV from memory unless
 * samples were trimmed. GenerateReport works from the in-memory list, so it can be called before
 * or after Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace CallaVia.Studio.Lib.Recording;

/// <summary>
/// Класс для отладки синхронизации аудио и видео во время записи
/// </summary>
public class AVSyncDiagnostics
{
    private readonly string _logFilePath;
    private readonly List<SyncSample> _samples = new();
    private readonly Stopwatch _recordingTimer = new();
    private bool _isActive;
    /// <summary>
    /// The PTS bases count as unset while they are 0, so each is captured from the first non-zero
    /// pts of its stream.
    /// </summary>
    private long _videoPtsBase;
    private long _audioPtsBase;
    /// <summary>
    /// Wall times in milliseconds since Start of the latest sample of each stream; each new sample
    /// copies the other stream's value so that one row shows both.
    /// </summary>
    private long _lastVideoTimestamp;
    private long _lastAudioTimestamp;
    /// <summary>
    /// Set once the list has been cut; it makes Stop keep the incremental log instead of rewriting
    /// it.
    /// </summary>
    private bool _samplesTrimmed;

    /// <summary>
    /// Создает новый экземпляр диагностики синхронизации
    /// </summary>
    public AVSyncDiagnostics(string logDirectory = null)
    {
        string logDir = logDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CallaVia", "Logs");

        if (!Directory.Exists(logDir))
        {
            Directory.CreateDirectory(logDir);
        }

        // The name carries local time to the second, and every later append or rewrite in this
        // instance targets this same path.
        _logFilePath = Path.Combine(logDir, $"sync-log-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.csv");
        // The header is written at construction, so a file exists even if Start is never called;
        // Stop later rewrites it with the samples kept in memory, unless some were dropped.
        File.WriteAllText(_logFilePath, "RecordingTime,VideoTimestamp,AudioTimestamp,VideoPts,AudioPts,DeltaTime,DriftRatio\n");
    }

    /// <summary>
    /// Начинает диагностику синхронизации
    /// </summary>
    public void Start()
    {
        // Memory and counters are reset but the file is not, so rows from an earlier session stay
        // in it until Stop rewrites the file from the new samples.
        _samples.Clear();
        _recordingTimer.Restart();
        _isActive = true;
        _samplesTrimmed = false;
        _videoPtsBase = 0;
        _audioPtsBase = 0;
        _lastVideoTimestamp = 0;
        _lastAudioTimestamp = 0;
    }

    /// <summary>
    /// Останавливает диагностику синхронизации
    /// </summary>
    public void Stop()
    {
        // Stop does nothing unless Start ran since the last Stop, so calling it twice writes the
        // file once.
        if (!_isActive)
        {
            return;
        }

        _isActive = false;
        // Stopping the timer freezes the duration that GenerateReport prints afterwards.
        _recordingTimer.Stop();
        SaveAllSamples();
    }

    /// <summary>
    /// Регистрирует временную метку видеокадра
    /// </summary>
    public void RegisterVideoTimestamp(long pts)
    {
        if (!_isActive)
        {
            return;
        }

        long recordingTime = _recordingTimer.ElapsedMilliseconds;

        // Because 0 means unset, a first pts of 0 leaves the base at 0 and the next non-zero pts
        // becomes the base; pts 0, 100, 200 are stored as 0, 0, 100.
        if (_videoPtsBase == 0)
        {
            _videoPtsBase = pts;
        }

        long normalizedPts = pts - _videoPtsBase;
        _lastVideoTimestamp = recordingTime;

        // AudioPts -1 marks that this row carries no audio pts, and AudioTimestamp is the time of
        // the last audio sample, or 0 if there has been none yet.
        var sample = new SyncSample
        {
            RecordingTime = recordingTime,
            VideoTimestamp = recordingTime,
            AudioTimestamp = _lastAudioTimestamp,
            VideoPts = normalizedPts,
            AudioPts = -1,
            Type = SyncSampleType.Video
        };

        AddSample(sample);
    }

    /// <summary>
    /// Регистрирует временную метку аудиосемпла
    /// </summary>
    public void RegisterAudioTimestamp(long pts)
    {
        if (!_isActive)
        {
            return;
        }

        long recordingTime = _recordingTimer.ElapsedMilliseconds;

        if (_audioPtsBase == 0)
        {
            _audioPtsBase = pts;
        }

        long normalizedPts = pts - _audioPtsBase;
        _lastAudioTimestamp = recordingTime;

        // Mirror of the video row: VideoPts -1 marks the missing video pts, and VideoTimestamp is
        // 0 until the first video sample arrives.
        var sample = new SyncSample
        {
            RecordingTime = recordingTime,
            VideoTimestamp = _lastVideoTimestamp,
            AudioTimestamp = recordingTime,
            VideoPts = -1,
            AudioPts = normalizedPts,
            Type = SyncSampleType.Audio
        };

        AddSample(sample);
    }

    /// <summary>
    /// Добавляет новый образец синхронизации
    /// </summary>
    private void AddSample(SyncSample sample)
    {
        _samples.Add(sample);
        AppendSampleToLog(sample);

        // Memory is capped at 1000 samples: on the 1001st, the oldest 500 are dropped, leaving
        // 501. The report sees only this window, while the incremental log keeps every line
        // and is then left as is by Stop.
        if (_samples.Count > 1000)
        {
            _samples.RemoveRange(0, 500);
            _samplesTrimmed = true;
        }
    }

    /// <summary>
    /// Добавляет образец в лог-файл
    /// </summary>
    private void AppendSampleToLog(SyncSample sample)
    {
        try
        {
            long deltaTime = 0;
            double driftRatio = 0;

            // The delta is computed only when both streams have a non-zero time, so rows before
            // the first sample of either stream show 0 and 0. Example: a video row at 2000 ms with
            // the last audio at 1980 ms gives DeltaTime 20 and DriftRatio 20 / 2000 = 0.010000.
            if (sample.VideoTimestamp > 0 && sample.AudioTimestamp > 0)
            {
                deltaTime = sample.VideoTimestamp - sample.AudioTimestamp;
                if (sample.RecordingTime > 0)
                {
                    driftRatio = (double) deltaTime / sample.RecordingTime;
                }
            }

            string line = $"{sample.RecordingTime},{sample.VideoTimestamp},{sample.AudioTimestamp},{sample.VideoPts},{sample.AudioPts},{deltaTime},{driftRatio:F6}\n";
            // Each row opens and closes the file, and a failure is swallowed, so a row can be
            // missing from the file while it is still held in memory.
            File.AppendAllText(_logFilePath, line);
        }
        catch (Exception)
        {
            // Игнорируем ошибки записи в лог-файл
        }
    }

    /// <summary>
    /// Сохраняет все собранные образцы в файл
    /// </summary>
    private void SaveAllSamples()
    {
        if (_samplesTrimmed)
        {
            return;
        }

        try
        {
            var sb = new StringBuilder();

            foreach (var sample in _samples)
            {
                long deltaTime = 0;
                double driftRatio = 0;

                if (sample.VideoTimestamp > 0 && sample.AudioTimestamp > 0)
                {
                    deltaTime = sample.VideoTimestamp - sample.AudioTimestamp;
                    if (sample.RecordingTime > 0)
                    {
                        driftRatio = (double) deltaTime / sample.RecordingTime;
                    }
                }

                // Same formula as AppendSampleToLog, but AppendLine ends rows with
                // Environment.NewLine, while the incremental log uses \n.
                sb.AppendLine($"{sample.RecordingTime},{sample.VideoTimestamp},{sample.AudioTimestamp},{sample.VideoPts},{sample.AudioPts},{deltaTime},{driftRatio:F6}");
            }

            string header = "RecordingTime,VideoTimestamp,AudioTimestamp,VideoPts,AudioPts,DeltaTime,DriftRatio\n";
            // Rewrites the whole file with the samples in memory; only reached when none were dropped.
            File.WriteAllText(_logFilePath, header + sb.ToString());
        }
        catch (Exception)
        {
            // Игнорируем ошибки сохранения
        }
    }

    /// <summary>
    /// Генерирует отчет о синхронизации аудио и видео
    /// </summary>
    public string GenerateReport()
    {
        if (_samples.Count == 0)
        {
            return "Нет данных для анализа";
        }

        var sb = new StringBuilder();
        sb.AppendLine("=== Отчет о синхронизации аудио и видео ===");
        sb.AppendLine($"Всего собрано образцов: {_samples.Count}");
        // Elapsed time is live while a session is active and frozen after Stop; trimming does not
        // reset it, so it can cover more time than the samples counted above.
        sb.AppendLine($"Длительность записи: {_recordingTimer.ElapsedMilliseconds / 1000.0:F1} секунд");

        var videoSamples = _samples.Where(s => s.Type == SyncSampleType.Video).ToList();
        var audioSamples = _samples.Where(s => s.Type == SyncSampleType.Audio).ToList();

        // Interval and pairing statistics need both streams; with only one, the report holds just
        // the count, the duration and the file path.
        if (videoSamples.Count > 0 && audioSamples.Count > 0)
        {
            // The consecutive gaps add up to last minus first, so the average is (last - first) /
            // (n - 1); video rows at 0, 33, 67 and 100 ms give 100 / 3 = 33.33 ms.
            double avgVideoInterval = 0;
            if (videoSamples.Count > 1)
            {
                double totalInterval = 0;
                for (int i = 1; i < videoSamples.Count; i++)
                {
                    totalInterval += videoSamples[i].RecordingTime - videoSamples[i - 1].RecordingTime;
                }
                avgVideoInterval = totalInterval / (videoSamples.Count - 1);
            }

            double avgAudioInterval = 0;
            if (audioSamples.Count > 1)
            {
                double totalInterval = 0;
                for (int i = 1; i < audioSamples.Count; i++)
                {
                    totalInterval += audioSamples[i].RecordingTime - audioSamples[i - 1].RecordingTime;
                }
                avgAudioInterval = totalInterval / (audioSamples.Count - 1);
            }

            sb.AppendLine($"Количество видео кадров: {videoSamples.Count}");
            sb.AppendLine($"Количество аудио фреймов: {audioSamples.Count}");
            sb.AppendLine($"Средний интервал между видео кадрами: {avgVideoInterval:F2} мс");
            sb.AppendLine($"Средний интервал между аудио фреймами: {avgAudioInterval:F2} мс");

            var syncPairs = new List<(SyncSample VideoSample, SyncSample AudioSample)>();

            // Each video sample is matched to the audio sample nearest in wall time, counting only
            // gaps under 1000 ms; ties go to the earlier audio sample because OrderBy keeps list
            // order, and one audio sample can be matched by several video samples. The work grows
            // with video count times audio count, which the sample cap bounds.
            foreach (var videoSample in videoSamples)
            {
                var closestAudio = audioSamples
                    .Where(a => Math.Abs(a.RecordingTime - videoSample.RecordingTime) < 1000)
                    .OrderBy(a => Math.Abs(a.RecordingTime - videoSample.RecordingTime))
                    .FirstOrDefault();

                if (closestAudio != null)
                {
                    syncPairs.Add((videoSample, closestAudio));
                }
            }

            if (syncPairs.Count > 0)
            {
                // Delta is video time minus audio time, so a positive value means the video sample
                // was registered after its nearest audio sample.
                double avgDelta = syncPairs.Average(p => p.VideoSample.RecordingTime - p.AudioSample.RecordingTime);
                double maxDelta = syncPairs.Max(p => p.VideoSample.RecordingTime - p.AudioSample.RecordingTime);
                double minDelta = syncPairs.Min(p => p.VideoSample.RecordingTime - p.AudioSample.RecordingTime);

                // Population standard deviation: the squared distances from avgDelta are averaged
                // over the pair count, not the count minus one.
                double stdDev = Math.Sqrt(syncPairs.Average(p =>
                    Math.Pow(p.VideoSample.RecordingTime - p.AudioSample.RecordingTime - avgDelta, 2)));

                sb.AppendLine($"Проанализировано {syncPairs.Count} пар видео/аудио");
                sb.AppendLine($"Средняя дельта синхронизации: {avgDelta:F2} мс");
                sb.AppendLine($"Минимальная дельта: {minDelta:F2} мс");
                sb.AppendLine($"Максимальная дельта: {maxDelta:F2} мс");
                sb.AppendLine($"Стандартное отклонение: {stdDev:F2} мс");

                sb.AppendLine("\nРекомендации:");
                // The suggestion negates the mean, so an average delta of 150 ms prints AudioDelay
                // = -150; magnitudes of 100 ms or less print no delay advice.
                if (Math.Abs(avgDelta) > 100)
                {
                    sb.AppendLine($"Установите AudioDelay = {-avgDelta:F0} мс для компенсации рассинхронизации");
                }

                if (stdDev > 50)
                {
                    sb.AppendLine("Высокая нестабильность синхронизации. Рекомендуется включить UsePreciseSync и ApplyPlaybackSpeedCorrection");
                }
            }
            else
            {
                sb.AppendLine("Не удалось найти парные видео/аудио образцы для анализа синхронизации");
            }
        }

        sb.AppendLine("\nДанные синхронизации сохранены в файл: " + _logFilePath);
        return sb.ToString();
    }
}
