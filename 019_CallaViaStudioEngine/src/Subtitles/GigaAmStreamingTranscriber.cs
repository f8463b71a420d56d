/*
 * Loads a CTC speech model from a local directory and turns pre-cut utterances into subtitle
 * segments. StartAsync finds the model directory (through an injected preparer, a download, or a
 * local-only lookup), reads and validates config.json, builds the tokenizer and opens a session
 * through the factory. It publishes these under the lifecycle lock only if no stop or dispose
 * happened while it was loading. TranscribeUtteranceAsync takes a snapshot of that state, runs
 * inference under a semaphore on a pool thread, greedy-decodes the CTC output and returns at most
 * one segment. StopAsync clears the state and disposes the session only after any running
 * inference has let go of the semaphore. TranscribeAsync wraps a whole WAV stream and starts and
 * stops the session around it when the session was not already running.
 */
using NAudio.Wave;
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Subtitles.GigaAm;
using CallaVia.Studio.Engine.Subtitles.Registry;

namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// GigaAM CTC wrapper conforming to the project's IStreamingTranscriber contract.
///
/// <para>Implements VadSegmented mode: the caller splits speech into short
/// utterances, this class transcribes each utterance independently. GigaAM v3_e2e_ctc
/// keeps no context between calls.</para>
/// </summary>
public sealed class GigaAmStreamingTranscriber : IStreamingTranscriber, IAsyncDisposable
{
    private readonly GigaAmModelStore _modelStore;
    private readonly ICtcSessionFactory _sessionFactory;
    private readonly bool _allowModelDownload;
    /// <summary>
    /// When set, through the internal constructor, this delegate replaces both the download and the
    /// local-only lookup in StartAsync.
    /// </summary>
    private readonly Func<GigaAmModelType, IProgress<float>?, CancellationToken, Task<string>>? _prepareModel;
    /// <summary>
    /// Held around each session.Run and around session disposal, so a session is never disposed
    /// while it is running.
    /// </summary>
    private readonly SemaphoreSlim _inferenceLock = new(1, 1);
    // Serializes TranscribeAsync calls so one call's own start and stop cannot cut across another's.
    private readonly SemaphoreSlim _transcribeLock = new(1, 1);
    /// <summary>
    /// The check counts samples, so the 25 s figure holds only when the model runs at 16 kHz:
    /// 400,000 / 16,000 = 25.
    /// </summary>
    private const int MaxSamplesPerUtterance = 400_000; // 25s @ 16kHz

    // Runtime state — populated by StartAsync
    private SubtitleModelEntry? _currentModel;
    /// <summary>
    /// Stays "ru" until a start succeeds, and then it comes from the argument or from the entry's
    /// default.
    /// </summary>
    private string _currentLanguage = "ru";
    private volatile bool _running;
    private volatile bool _starting;
    /// <summary>
    /// Every StopAsync increments this. StartAsync records it before loading and discards its
    /// session if the value has changed by the time the load finishes.
    /// </summary>
    private long _lifecycleVersion;
    private bool _disposed;
    private Task? _disposeTask;
    /// <summary>
    /// These volatile fields are read without the lock at the top of TranscribeUtteranceAsync and
    /// are then re-checked under the lock.
    /// </summary>
    private volatile ICtcSession? _session;
    private volatile GigaAmTokenizer? _tokenizer;
    private volatile GigaAmConfig? _config;
    private readonly Lock _lifecycleLock = new();
    /// <summary>
    /// Holds the last session-release task, so a StopAsync call made while already stopped still
    /// returns a pending release for the caller to await.
    /// </summary>
    private Task _stopTask = Task.CompletedTask;

    /// <summary>Invoked when an utterance exceeds the 25s limit.</summary>
    public event Action<string>? UtteranceDropped;

    public GigaAmStreamingTranscriber(
        GigaAmModelStore? modelStore = null,
        ICtcSessionFactory? sessionFactory = null,
        bool allowModelDownload = true)
    {
        _modelStore = modelStore ?? new GigaAmModelStore(null);
        _sessionFactory = sessionFactory ?? new GigaAmCtcSessionFactory();
        _allowModelDownload = allowModelDownload;
    }

    internal GigaAmStreamingTranscriber(
        GigaAmModelStore modelStore,
        ICtcSessionFactory sessionFactory,
        bool allowModelDownload,
        Func<GigaAmModelType, IProgress<float>?, CancellationToken, Task<string>> prepareModel)
        : this(modelStore, sessionFactory, allowModelDownload)
    {
        // The test-style constructor insists on a preparer, because a null one would fall back to
        // the download path without anyone noticing.
        _prepareModel = prepareModel ?? throw new ArgumentNullException(nameof(prepareModel));
    }

    public bool IsRunning => _running;
    public SubtitleModelEntry? CurrentModel => _currentModel;
    public string? CurrentLanguage => _currentLanguage;

    /// <summary>GigaAM works by consuming pre-segmented utterances (≤25s each),
    /// so it declares VadSegmented mode regardless of language.</summary>
    public TranscriberStreamingMode Mode => TranscriberStreamingMode.VadSegmented;

    /// <summary>VadSegmented mode: caller uses TranscribeUtteranceAsync instead.
    /// This method exists to satisfy the interface but throws.</summary>
    Task<IReadOnlyList<SubtitleSegment>> IStreamingTranscriber.PushSamplesAsync(
        ReadOnlyMemory<float> samples, CancellationToken cancellationToken)
        => throw new NotSupportedException(
            "GigaAM CTC работает в VadSegmented режиме — используй TranscribeUtteranceAsync");

    /// <summary>VadSegmented mode: nothing to finalize — no incremental state held.</summary>
    Task<IReadOnlyList<SubtitleSegment>> IStreamingTranscriber.FinalizeAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<SubtitleSegment>>(Array.Empty<SubtitleSegment>());

    /// <summary>Open the model session (downloads if missing). VadSegmented mode
    /// keeps the session alive across many TranscribeUtteranceAsync calls.</summary>
    public async Task StartAsync(SubtitleModelEntry entry, string language,
        IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (entry.Engine != SubtitleEngine.GigaAm)
            throw new ArgumentException($"GigaAmStreamingTranscriber requires GigaAm engine, got {entry.Engine}", nameof(entry));

        long lifecycleVersion;
        // A second start while one is running or still loading returns at once without waiting, so
        // that caller can return before IsRunning becomes true.
        lock (_lifecycleLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_running || _starting) return;
            _starting = true;
            lifecycleVersion = _lifecycleVersion;
        }
        try
        {
            // Any entry id other than the single known one throws here, before any file work is
            // done.
            var modelType = MapEnum(entry);
            string variantDir;
            if (_prepareModel is not null)
                variantDir = await _prepareModel(modelType, progress, cancellationToken).ConfigureAwait(false);
            else if (_allowModelDownload)
                variantDir = await _modelStore.EnsureDownloadedAsync(modelType, progress, cancellationToken)
                    .ConfigureAwait(false);
            else
            {
                // The local-only branch never downloads and fails with DirectoryNotFoundException
                // when the model files are absent.
                variantDir = _modelStore.GetVariantDirectory(modelType);
                if (!_modelStore.IsDownloaded(modelType))
                    throw new DirectoryNotFoundException(
                        $"Локальная модель GigaAM недоступна: {variantDir}. Фоновая обработка не выполняет загрузку.");
            }

            string configPath = Path.Combine(variantDir, "config.json");
            if (!File.Exists(configPath))
                throw new FileNotFoundException($"GigaAM config.json не найден", configPath);

            // A config.json that deserializes to null, such as the literal text "null", is turned
            // into an InvalidOperationException.
            var config = System.Text.Json.JsonSerializer.Deserialize<GigaAmConfig>(
                await File.ReadAllTextAsync(configPath, cancellationToken).ConfigureAwait(false))
                ?? throw new InvalidOperationException("GigaAM config.json parse failed");

            config.Validate();

            var tokenizer = new GigaAmTokenizer(config.Vocab);

            // Both ONNX paths come from config.json, so they are confined to variantDir before
            // anything is opened.
            string featurizerPath = ResolveSafeArtifactPath(variantDir, config.PreprocessorOnnx, "preprocessor_onnx");
            string encoderPath = ResolveSafeArtifactPath(variantDir, config.EncoderOnnx, "encoder_onnx");

            // Auto-detect optimized encoder
            var encoderDir = Path.GetDirectoryName(encoderPath)!;
            var encoderBaseName = Path.GetFileNameWithoutExtension(encoderPath);
            var encoderOptHeader = Path.Combine(encoderDir, encoderBaseName + "_opt.onnx");
            var encoderOptData   = encoderOptHeader + ".data";
            // The "_opt" encoder is used only when its header and its .data file both exist and
            // the data file is larger than 104,857,600 bytes (100 MiB).
            if (File.Exists(encoderOptHeader) && File.Exists(encoderOptData)
                && new FileInfo(encoderOptData).Length > 100 * 1024 * 1024)
            {
                encoderPath = encoderOptHeader;
            }

            // Passes the vocabulary size plus one, which leaves room for the extra blank class of
            // the CTC output.
            var session = _sessionFactory.Create(featurizerPath, encoderPath, config.VocabSize + 1);
            lock (_lifecycleLock)
            {
                // If a stop, a dispose or a completed start happened during loading, the new
                // session is thrown away and the method returns without an error.
                if (_running || _disposed || lifecycleVersion != _lifecycleVersion)
                {
                    session.Dispose();
                    return;
                }
                _session = session;
                _tokenizer = tokenizer;
                _config = config;
                _currentModel = entry;
                _currentLanguage = string.IsNullOrEmpty(language) ? entry.DefaultLanguage : language;
                _running = true;
            }
        }
        finally
        {
            lock (_lifecycleLock)
            {
                // Clears the flag only when no stop has happened in between. StopAsync already
                // cleared it, and a newer start may now own it.
                if (lifecycleVersion == _lifecycleVersion)
                    _starting = false;
            }
        }
    }

    /// <summary>Release the model session.</summary>
    public Task StopAsync()
    {
        lock (_lifecycleLock)
        {
            // Bumping the version invalidates any start that is still loading, so that start will
            // dispose its session instead of publishing it.
            _lifecycleVersion++;
            _starting = false;
            if (!_running) return _stopTask;
            _running = false;

            var session = _session;
            _session = null;
            _tokenizer = null;
            _config = null;
            // The fields are cleared before the release task runs, so new utterance calls return
            // empty straight away instead of queuing on the old session.
            _stopTask = ReleaseSessionAfterInferenceAsync(session);
            return _stopTask;
        }
    }

    private async Task ReleaseSessionAfterInferenceAsync(ICtcSession? session)
    {
        // Waits for any in-flight inference to finish. Errors from disposing the session are
        // logged, not thrown, so the stop task does not fault.
        await _inferenceLock.WaitAsync().ConfigureAwait(false);
        try
        {
            session?.Dispose();
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("GigaAm", $"session dispose: {ex}");
        }
        finally
        {
            _inferenceLock.Release();
        }
    }

    public async Task<IReadOnlyList<SubtitleSegment>> TranscribeUtteranceAsync(
        ReadOnlyMemory<float> samples,
        long offsetNs,
        CancellationToken cancellationToken = default)
    {
        // Takes local copies so that a concurrent StopAsync nulling the fields cannot change them
        // partway through the call.
        var session = _session;
        var tokenizer = _tokenizer;
        var config = _config;
        if (!_running || session is null || tokenizer is null || config is null)
            return Array.Empty<SubtitleSegment>();

        if (samples.IsEmpty)
            return Array.Empty<SubtitleSegment>();

        // Oversized input raises UtteranceDropped and yields no segments instead of being split
        // into pieces.
        if (samples.Length > MaxSamplesPerUtterance)
        {
            double durationSec = samples.Length / 16000d;
            UtteranceDropped?.Invoke($"Utterance {durationSec:F1}s превышает лимит 25s — добавьте паузу");
            return Array.Empty<SubtitleSegment>();
        }

        Task acquireTask;
        lock (_lifecycleLock)
        {
            // Checks that the session is still current and starts the semaphore wait inside the
            // same lock as StopAsync, so a stop cannot swap the session between the check and the
            // wait.
            if (!_running || !ReferenceEquals(_session, session))
                return Array.Empty<SubtitleSegment>();
            acquireTask = _inferenceLock.WaitAsync(cancellationToken);
        }
        await acquireTask.ConfigureAwait(false);
        CtcInferenceResult result;
        try
        {
            lock (_lifecycleLock)
            {
                // Checks again after acquiring the semaphore, because a stop may have run while
                // this call was waiting.
                if (!_running || !ReferenceEquals(_session, session))
                    return Array.Empty<SubtitleSegment>();
            }

            // The token only stops Task.Run from starting when it is already cancelled; once
            // session.Run has begun, it runs to the end.
            result = await Task.Run(() => session.Run(samples), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The semaphore is released before decoding, because decoding uses only the result and
            // the tokenizer, not the session.
            _inferenceLock.Release();
        }

        var ids = CtcGreedyDecoder.Decode(
            result.LogProbs.Span,
            result.NumFrames,
            result.VocabPlusBlank,
            config.BlankId,
            result.EncoderLength);

        var text = tokenizer.Decode(ids);

        // Example: 32,000 samples at 16,000 Hz gives 32,000 × 1,000,000,000 / 16,000 =
        // 2,000,000,000 ns, so the segment ends 2 s after offsetNs.
        long durationNs = samples.Length * 1_000_000_000L / config.SampleRate;
        long endNs = offsetNs + durationNs;

        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<SubtitleSegment>();

        // One segment covers the whole utterance, and its confidence is always 1.0 because greedy
        // decoding yields no score here.
        return new[]
        {
            new SubtitleSegment(text, offsetNs, endNs, Confidence: 1.0f)
        };
    }

    /// <summary>Read a WAV stream, downmix to mono float32 at the model's sample rate and
    /// transcribe it as one utterance. Returns SubtitleSegments with timestamps relative
    /// to the start of the stream.</summary>
    public async Task<IReadOnlyList<SubtitleSegment>> TranscribeAsync(
        Stream waveStream,
        SubtitleModelEntry entry,
        string language,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // This lock is acquired before the try block, so a failed start has to release it by hand
        // in the catch below.
        await _transcribeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Records whether the session was already running, so the finally block stops only a
        // session that this call itself started.
        bool wasRunning = _running;
        if (!wasRunning)
        {
            try
            {
                await StartAsync(entry, language, progress, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                _transcribeLock.Release();
                throw;
            }
        }

        try
        {
            // Buffer the source into a seekable MemoryStream so WaveFileReader
            // can walk the RIFF chunk list.
            using var ms = new MemoryStream();
            // Copies the whole source into memory first, because WaveFileReader needs a seekable
            // stream.
            await waveStream.CopyToAsync(ms, cancellationToken).ConfigureAwait(false);
            ms.Position = 0;

            // An empty stream returns no segments without WaveFileReader ever parsing a header.
            if (ms.Length == 0)
                return Array.Empty<SubtitleSegment>();

            using var reader = new WaveFileReader(ms);
            var srcFormat = reader.WaveFormat;
            // Uses the model's rate from config, or 16,000 Hz when no config is loaded.
            int targetRate = _config?.SampleRate ?? 16000;

            ISampleProvider sp = reader.ToSampleProvider();

            // Keep only the first two channels of multichannel input before the stereo downmix.
            if (sp.WaveFormat.Channels >= 3)
                sp = new NAudio.Wave.SampleProviders.MultiplexingSampleProvider([sp], 2);

            // Averages the two channels at half weight each, so a full-scale sample in both
            // channels stays at full scale.
            if (sp.WaveFormat.Channels == 2)
                sp = new NAudio.Wave.SampleProviders.StereoToMonoSampleProvider(sp)
                {
                    LeftVolume = 0.5f,
                    RightVolume = 0.5f,
                };

            if (sp.WaveFormat.SampleRate != targetRate)
                sp = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(sp, targetRate);

            // Estimates the output length as bytes × 8 / bits / channels, scaled to the target
            // rate. For 10 s of 16-bit stereo at 44.1 kHz: 1,764,000 × 8 / 16 / 2 = 441,000, ×
            // 16,000 / 44,100 = 160,000. The Max(1, …) calls guard against division by zero.
            int bd = Math.Max(1, srcFormat.BitsPerSample);
            int ch = Math.Max(1, srcFormat.Channels);
            int sr = Math.Max(1, srcFormat.SampleRate);
            var all = new List<float>(
                (int)Math.Min(reader.Length * 8L / bd / ch * targetRate / sr, 600_000_000L));
            const int ChunkSize = 16384;
            var readBuffer = new float[ChunkSize];
            int read;
            // Reads in 16,384-sample chunks and checks for cancellation between chunks.
            while ((read = sp.Read(readBuffer, 0, readBuffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                all.AddRange(readBuffer.AsSpan(0, read));
            }

            if (all.Count == 0)
                return Array.Empty<SubtitleSegment>();

            // The whole file goes in as one utterance at offset 0, so any file longer than 400,000
            // output samples is dropped by the utterance limit.
            return await TranscribeUtteranceAsync(all.ToArray(), offsetNs: 0, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Stops only a session that this call started, and then releases the lock so the next
            // TranscribeAsync call can proceed.
            if (!wasRunning)
                await StopAsync().ConfigureAwait(false);
            _transcribeLock.Release();
        }
    }

    private static GigaAmModelType MapEnum(SubtitleModelEntry entry) =>
        entry.Id switch
        {
            "gigaam-v3-e2e-ctc" => GigaAmModelType.V3EndToEndCtc,
            _ => throw new InvalidOperationException($"Unknown GigaAM model id: {entry.Id}"),
        };

    /// <summary>
    /// Resolves <paramref name="filename"/> relative to <paramref name="baseDir"/>
    /// and enforces (a) plain-filename policy — rooted paths fail early because
    /// Combine would otherwise let the rooted absolute path dominate — and
    /// (b) the resolved path stays inside baseDir, catching "../" traversal.
    /// </summary>
    public static string ResolveSafeArtifactPath(string baseDir, string filename, string configField)
    {
        // A rooted name would make Path.Combine drop baseDir entirely, so it is rejected before
        // combining.
        if (Path.IsPathRooted(filename))
            throw new InvalidOperationException(
                $"config.{configField}='{filename}' — абсолютные пути запрещены, ожидается имя файла внутри model directory.");

        // GetFullPath collapses "..", so "../x.onnx" resolves to the parent directory and then
        // fails the prefix check below.
        var resolved = Path.GetFullPath(Path.Combine(baseDir, filename));
        var baseFull = Path.GetFullPath(baseDir);
        // Without the trailing separator, a sibling such as "/m/model2/x" would pass a prefix
        // check against "/m/model".
        if (!baseFull.EndsWith(Path.DirectorySeparatorChar) &&
            !baseFull.EndsWith(Path.AltDirectorySeparatorChar))
            baseFull += Path.DirectorySeparatorChar;

        // Compares case-insensitively, so paths that differ only in letter case still count as
        // being inside baseDir.
        if (!resolved.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"config.{configField}='{filename}' resolves к '{resolved}', " +
                $"что выходит за пределы model directory '{baseFull}'. " +
                $"Подозрительный config.json — re-download model.");

        return resolved;
    }

    public ValueTask DisposeAsync()
    {
        lock (_lifecycleLock)
        {
            _disposed = true;
            // Repeated calls share the one stored dispose task, so the stop and the semaphore
            // disposal each run only once.
            _disposeTask ??= DisposeCoreAsync();
            return new ValueTask(_disposeTask);
        }
    }

    private async Task DisposeCoreAsync()
    {
        // Stops first, which waits for in-flight inference, and only then disposes the semaphore
        // that inference relies on.
        await StopAsync().ConfigureAwait(false);
        _inferenceLock.Dispose();
    }
}
