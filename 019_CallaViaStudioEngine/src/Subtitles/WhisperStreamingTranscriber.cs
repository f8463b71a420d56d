/*
 * Wraps a Whisper.net model for subtitle transcription in two ways: a long-lived processor that
 * turns each voice-activity-detected utterance into timestamped segments, and a one-shot
 * TranscribeAsync that loads its own model for a whole stream. StartAsync finds the model file
 * (downloading it, or requiring a local copy when downloads are off), builds the factory and
 * processor outside the lock, then publishes them under _lifecycleLock. StopAsync detaches them
 * under the same lock and disposes them on a background task. Utterance results pass a no-speech
 * threshold and a deduper, and their times are shifted by the caller's nanosecond offset.
 */
using System.Diagnostics;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.Domain.Subtitles;
using Whisper.net;

namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// Whisper.cpp transcriber в VadSegmented режиме — одна загруженная модель,
/// каждое VAD-utterance передаётся в WhisperProcessor.ProcessAsync().
/// Каждый result segment выдаётся как SubtitleSegment.
/// </summary>
public sealed class WhisperStreamingTranscriber : IStreamingTranscriber, IAsyncDisposable
{
    private readonly WhisperModelStore _modelStore;
    private readonly bool _allowModelDownload;
    /// <summary>
    /// _factory and _processor are swapped and cleared only under _lifecycleLock;
    /// TranscribeUtteranceAsync reads _processor without the lock and works on that snapshot.
    /// </summary>
    private WhisperFactory? _factory;
    private WhisperProcessor? _processor;
    private SubtitleModelEntry? _currentModel;
    /// <summary>
    /// Volatile, so TranscribeUtteranceAsync sees a stop without taking the lock.
    /// </summary>
    private volatile bool _running;

    /// <summary>
    /// Качественный фильтр: отбрасываем сегменты, где Whisper-decoder
    /// уверен что тишина. NoSpeechProb — встроенный сигнал bg-noise.
    /// </summary>
    public float NoSpeechThreshold { get; init; } = 0.6f;

    public bool IsRunning => _running;

    /// <summary>Текущая модель — для UI/диагностики.</summary>
    public SubtitleModelEntry? CurrentModel => _currentModel;

    /// <summary>Активный язык — от последнего StartAsync.</summary>
    public string CurrentLanguage => _currentLanguage;

    /// <summary>Whisper всегда VadSegmented — utterance-driven.</summary>
    public TranscriberStreamingMode Mode => TranscriberStreamingMode.VadSegmented;

    /// <summary>
    /// Calling through the interface always throws here; utterance audio must go through
    /// TranscribeUtteranceAsync instead.
    /// </summary>
    Task<IReadOnlyList<SubtitleSegment>> IStreamingTranscriber.PushSamplesAsync(
        ReadOnlyMemory<float> samples, CancellationToken cancellationToken)
        => throw new NotSupportedException("Whisper работает в VadSegmented режиме — используй TranscribeUtteranceAsync");

    /// <summary>
    /// Returns nothing because each utterance's segments are already returned by the call that
    /// transcribed it.
    /// </summary>
    Task<IReadOnlyList<SubtitleSegment>> IStreamingTranscriber.FinalizeAsync(
        CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<SubtitleSegment>>(Array.Empty<SubtitleSegment>());
    /// <summary>
    /// Reset on every successful StartAsync, so repeats are judged only within one run;
    /// TranscribeAsync never consults it.
    /// </summary>
    private readonly SubtitleSegmentDeduper _filter = new();
    /// <summary>
    /// "ru" until the first StartAsync; after that an empty language reports entry.DefaultLanguage.
    /// </summary>
    private string _currentLanguage = "ru";
    private readonly Lock _lifecycleLock = new();
    /// <summary>
    /// Keeps the last disposal task so repeated StopAsync calls return the same task.
    /// </summary>
    private Task _stopTask = Task.CompletedTask;

    public WhisperStreamingTranscriber(
        WhisperModelStore? modelStore = null,
        bool allowModelDownload = true)
    {
        _modelStore = modelStore ?? new WhisperModelStore();
        _allowModelDownload = allowModelDownload;
    }

    /// <summary>
    /// Запускает transcriber с указанной моделью, скачивает при необходимости.
    /// Если transcriber уже запущен — ничего не делает.
    /// </summary>
    public async Task StartAsync(
        SubtitleModelEntry entry,
        string language,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        if (entry.Engine != SubtitleEngine.Whisper)
            throw new ArgumentException($"WhisperStreamingTranscriber requires Whisper engine, got {entry.Engine}", nameof(entry));

        // This early check avoids a model download when already running; it is checked again after
        // the awaits because another StartAsync may have finished in between.
        lock (_lifecycleLock)
        {
            if (_running) return;
        }

        // Resolving and loading happen outside the lock because they await and may be slow.
        var modelPath = await ResolveModelPathAsync(entry, progress, cancellationToken).ConfigureAwait(false);
        var factory = WhisperFactory.FromPath(modelPath);
        var proc = BuildProcessor(factory, language);

        lock (_lifecycleLock)
        {
            // Another start won the race: the freshly built processor and factory are disposed and
            // the running ones are kept.
            if (_running)
            {
                proc.Dispose();
                factory.Dispose();
                return;
            }

            // Normally null here, since StopAsync clears both fields before a new start can
            // publish.
            _processor?.Dispose();
            _factory?.Dispose();
            _factory = factory;
            _processor = proc;
            _currentModel = entry;
            // For an empty language CurrentLanguage reports entry.DefaultLanguage, while
            // BuildProcessor above chose language detection for that same input.
            _currentLanguage = string.IsNullOrEmpty(language) ? entry.DefaultLanguage : language;
            _filter.Reset();
            _running = true;
        }
    }

    public Task StopAsync()
    {
        lock (_lifecycleLock)
        {
        // When not running, the previous stop task is returned, so a caller can still await a
        // disposal that is under way.
        if (!_running) return _stopTask;
        _running = false;
        var factory = _factory;
        var processor = _processor;
        _factory = null;
        _processor = null;
        // Disposal runs on the thread pool outside the lock; the processor is disposed before the
        // factory it was built from.
        _stopTask = Task.Run(async () =>
        {
            if (processor is not null)
                await processor.DisposeAsync().ConfigureAwait(false);
            factory?.Dispose();
        });
        return _stopTask;
        }
    }

    /// <summary>
    /// Utterance-driven API для VadSegmented режима.
    /// Принимает PCM samples из VAD-detected utterance, транскрибирует, возвращает
    /// SubtitleSegments. Повторный вызов с новым utterance — OK.
    /// </summary>
    public async Task<IReadOnlyList<SubtitleSegment>> TranscribeUtteranceAsync(
        ReadOnlyMemory<float> samples,
        long offsetNs,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var processor = _processor;
        if (processor is null || !_running)
            return Array.Empty<SubtitleSegment>();

        if (samples.IsEmpty)
            return Array.Empty<SubtitleSegment>();

        // Offset корректируем на utterance start.
        return await ReadUtteranceAsync(processor.ProcessAsync(samples, cancellationToken), offsetNs, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads a segment sequence, dropping likely silence and anything the deduper rejects, and
    /// returns what is left in order.
    /// </summary>
    internal async Task<IReadOnlyList<SubtitleSegment>> ReadUtteranceAsync(
        IAsyncEnumerable<SegmentData> source, long offsetNs, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        var result = new List<SubtitleSegment>(2);
        var segCount = 0;
        var droppedSilence = 0;
        var droppedFilter = 0;

        await foreach (var seg in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            segCount++;

            // Сегменты с высокой NoSpeechProbability — фоновый шум, отбрасываем сразу.
            if (seg.NoSpeechProbability > NoSpeechThreshold)
            {
                droppedSilence++;
                continue;
            }

            // Conversion comes before classification so the deduper sees trimmed text and absolute
            // times.
            var domainSeg = ToDomain(seg, offsetNs);

            // Filter: отбрасываем повторы и мусорный текст от Whisper
            var cls = _filter.Classify(in domainSeg);
            // Only Drop removes a segment; every other decision keeps it.
            if (cls == SubtitleSegmentDecision.Drop)
            {
                droppedFilter++;
                continue;
            }

            result.Add(domainSeg);
        }

        // A cancellation that lands after the last segment still throws instead of returning a
        // partial list.
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// Loads its own factory and processor for this call and disposes them at the end, leaving the
    /// running state untouched; it applies neither the no-speech threshold nor the deduper, and
    /// times start at zero.
    /// </summary>
    public async Task<IReadOnlyList<SubtitleSegment>> TranscribeAsync(
        Stream waveStream,
        SubtitleModelEntry entry,
        string language,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        if (entry.Engine != SubtitleEngine.Whisper) throw new ArgumentException("Whisper engine required", nameof(entry));
        var modelPath = await ResolveModelPathAsync(entry, progress, cancellationToken).ConfigureAwait(false);
        using var factory = WhisperFactory.FromPath(modelPath);
        using var processor = BuildProcessor(factory, language);

        var output = new List<SubtitleSegment>();

        await foreach (var seg in processor.ProcessAsync(waveStream, cancellationToken).ConfigureAwait(false))
        {
            output.Add(ToDomain(seg, offsetNs: 0));
        }
        return output;
    }

    /// <summary>
    /// Возвращает путь к модели, скачивая её при необходимости.
    /// Если entry defines Mirrors → EnsureDownloadedFromMirrorsAsync;
    /// иначе EnsureDownloadedAsync по SubtitleModelType.
    /// Без разрешения на загрузку используется только локальный файл.
    /// </summary>
    private async Task<string> ResolveModelPathAsync(SubtitleModelEntry entry, IProgress<float>? progress, CancellationToken cancellationToken)
    {
        if (!_allowModelDownload)
        {
            // With mirrors, the file name is EngineSpecific under ModelsDirectory; otherwise the
            // store's path for the mapped model type, so an unknown id throws there.
            var localPath = entry.Mirrors.Length > 0
                ? Path.Combine(_modelStore.ModelsDirectory, entry.EngineSpecific)
                : _modelStore.GetModelPath(MapEnum(entry));
            if (!File.Exists(localPath))
                throw new FileNotFoundException("Локальная модель Whisper недоступна; фоновая обработка не выполняет загрузку.", localPath);
            return localPath;
        }

        if (entry.Mirrors.Length > 0)
        {
            var urls = new List<string>(entry.Mirrors.Length);
            foreach (var m in entry.Mirrors) urls.Add(m.Url);
            return await _modelStore.EnsureDownloadedFromMirrorsAsync(
                entry.EngineSpecific,
                urls,
                entry.SizeMB * 1024L * 1024L,
                progress,
                cancellationToken).ConfigureAwait(false);
        }

        return await _modelStore.EnsureDownloadedAsync(
            MapEnum(entry), progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Маппит registry entry id в SubtitleModelType.
    /// </summary>
    private static SubtitleModelType MapEnum(SubtitleModelEntry entry) => entry.Id switch
    {
        "whisper-tiny" => SubtitleModelType.Tiny,
        "whisper-base" => SubtitleModelType.Base,
        "whisper-small" => SubtitleModelType.Small,
        "whisper-medium" => SubtitleModelType.Medium,
        "whisper-large" => SubtitleModelType.Large,
        "whisper-large-v2" => SubtitleModelType.LargeV2,
        "whisper-large-v3" => SubtitleModelType.LargeV3,
        "whisper-large-v3-turbo" => SubtitleModelType.LargeV3Turbo,
        _ => throw new InvalidOperationException($"Unknown Whisper model id: {entry.Id}")
    };

    private static WhisperProcessor BuildProcessor(WhisperFactory factory, string language)
    {
        var builder = factory.CreateBuilder()
            .WithProbabilities();
        // Both an empty language and "auto" select automatic language detection.
        if (!string.IsNullOrEmpty(language) && language != "auto")
            builder = builder.WithLanguage(language);
        else
            builder = builder.WithLanguageDetection();
        return builder.Build();
    }

    private static SubtitleSegment ToDomain(SegmentData seg, long offsetNs)
    {
        // Null text becomes an empty string rather than failing.
        var text = seg.Text?.Trim() ?? string.Empty;
        // Milliseconds are cast to long, dropping fractions: a start of 1234.5 ms gives
        // 1,234,000,000 ns plus offsetNs.
        var start = offsetNs + (long)seg.Start.TotalMilliseconds * 1_000_000L;
        var end = offsetNs + (long)seg.End.TotalMilliseconds * 1_000_000L;
        return new SubtitleSegment(text, start, end, seg.Probability);
    }

    public async ValueTask DisposeAsync()
    {
        // Awaits the background disposal started by StopAsync, or the earlier one if already
        // stopped.
        await StopAsync().ConfigureAwait(false);
    }
}
