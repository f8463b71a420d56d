using System.Runtime.InteropServices;
using Vosk;
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine.Subtitles.Registry;

namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// Vosk tabanli yerel (offline) CPU transcriber.
///
/// Native streaming — bu "voice keyboard" deneyimini verir:
///   Audio frame'leri PushSamplesAsync'e akar.
///   AcceptWaveform true dondugunde "Result" JSON'undan yeni text segment gelir.
///   "Partial" event tuslama aninda devam eden text — UI'da overlay preview.
/// </summary>
public sealed class VoskStreamingTranscriber : IStreamingTranscriber, IAsyncDisposable, IStreamingTranscriberDiscontinuityHandler
{
    private readonly VoskModelStore _modelStore;
    private readonly bool _allowModelDownload;
    private VoskRecognizer? _recognizer;
    private SubtitleModelEntry? _currentModel;
    private volatile bool _running;
    // Static cached model — model dizini degisince yeniden yukleme.
    private static string? _cachedModelDir;
    private static Model? _cachedModel;
    private static Task<Model>? _pendingLoad;
    private static string? _pendingLoadDir;
    private static readonly Lock _cacheLock = new();
    private long _pushCallCount;
    private long _lastPartialPollMs;
    // Per-instance lock — recognizer uzerindeki AcceptWaveform/FinalResult/Reset/Dispose cagrilarini serilestirir.
    private readonly SemaphoreSlim _inferenceLock = new(1, 1);
    private string _currentLanguage = "ru";
    private readonly Lock _lifecycleLock = new();
    private string _lastPartialText = string.Empty;

    public VoskStreamingTranscriber(VoskModelStore? modelStore = null, bool allowModelDownload = true)
    {
        _modelStore = modelStore ?? new VoskModelStore();
        _allowModelDownload = allowModelDownload;
        Vosk.Vosk.SetLogLevel(-1);
    }

    public bool IsRunning => _running;
    public SubtitleModelEntry? CurrentModel => _currentModel;
    public string? CurrentLanguage => _currentLanguage;
    /// <summary>
    /// Native streaming — yerel Vosk recognizer'ina dogrudan akis.
    /// </summary>
    public TranscriberStreamingMode Mode => TranscriberStreamingMode.NativeStreaming;

    /// <summary>
    /// Modeli onceden yukler; yukleme suresini onProgressMs ile raporlar.
    /// Yukleme ThreadPool.LongRunning thread'inde yapilir.
    /// </summary>
    public async Task PreloadAsync(
        SubtitleModelEntry entry,
        Action<long>? onProgressMs = null,
        CancellationToken cancellationToken = default)
    {
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        if (entry.Engine != SubtitleEngine.Vosk)
            throw new ArgumentException("Vosk engine required", nameof(entry));

        var modelDir = await ResolveModelDirAsync(entry, cancellationToken).ConfigureAwait(false);
        await GetOrLoadModelAsync(modelDir, onProgressMs, cancellationToken)
            .ConfigureAwait(false);
    }

    private Task<string> ResolveModelDirAsync(SubtitleModelEntry entry, CancellationToken cancellationToken)
    {
        var modelEnum = MapEnum(entry);
        if (!_allowModelDownload)
        {
            var modelDir = _modelStore.GetModelDirectory(modelEnum);
            if (!_modelStore.IsDownloaded(modelEnum))
            {
                throw new DirectoryNotFoundException(
                    $"Локальная модель Vosk недоступна: {modelDir}. Фоновая обработка не выполняет загрузку.");
            }

            return Task.FromResult(modelDir);
        }

        return _modelStore.EnsureDownloadedAsync(modelEnum, cancellationToken: cancellationToken);
    }

    // ThreadPool.LongRunning — native Model() constructor blocks a thread while loading.
    // Return Task; caller handles where it awaits.
    // Tek model static cache'te tutulur; ayni dizin icin devam eden yukleme paylasilir.
    private static Task<Model> GetOrLoadModelAsync(string modelDir, Action<long>? onProgressMs, CancellationToken ct)
    {
        // A model load is shared across all instances, and only one model directory is held at a
        // time. Asking for a different directory disposes the cached model right away, even if
        // another instance's recognizer was built from it.
        lock (_cacheLock)
        {
            if (_cachedModel != null && string.Equals(_cachedModelDir, modelDir, StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(_cachedModel);

            // The same directory with a load already in progress gets the same task, so two
            // callers never construct the native model twice.
            if (_pendingLoad != null && string.Equals(_pendingLoadDir, modelDir, StringComparison.OrdinalIgnoreCase))
                return _pendingLoad;

            var oldModel = _cachedModel;
            _cachedModel = null;
            _cachedModelDir = null;
            // _pendingLoad is replaced only after StartNew returns. Until then, a second caller
            // for this directory still sees the previous pending task, or none, and may start
            // another load.
            _pendingLoadDir = modelDir;

            if (oldModel != null)
            {
                try { oldModel.Dispose(); } catch { }
            }

            var loadTask = Task.Factory.StartNew(() =>
            {
                var loadSw = System.Diagnostics.Stopwatch.StartNew();
                // The first progress tick is at 500 ms and then every 1000 ms, so loads under half
                // a second only report the final value from onLoaded.
                using var timer = new System.Threading.Timer(_ =>
                {
                    try { onProgressMs?.Invoke(loadSw.ElapsedMilliseconds); } catch { }
                }, null, 500, 1000);
                return LoadAndPublishModel(
                    () => new Model(modelDir),
                    onLoaded: () =>
                    {
                        loadSw.Stop();
                        onProgressMs?.Invoke(loadSw.ElapsedMilliseconds);
                    },
                    publish: model =>
                    {
                        // Publishing takes the cache lock again because this runs on the load
                        // thread, after the outer lock has been released.
                        lock (_cacheLock)
                        {
                            _cachedModel = model;
                            _cachedModelDir = modelDir;
                            _pendingLoad = null;
                            _pendingLoadDir = null;
                        }
                    },
                    ct);
            }, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            _pendingLoad = loadTask;
            // If the load task is cancelled or faults, clear _pendingLoad so
            // subsequent callers don't receive the stale faulted task.
            _ = loadTask.ContinueWith(t =>
            {
                if (t.IsCanceled || t.IsFaulted)
                {
                    lock (_cacheLock)
                    {
                        if (ReferenceEquals(_pendingLoad, t)) { _pendingLoad = null; _pendingLoadDir = null; }
                    }
                }
            }, TaskScheduler.Default);

            return loadTask;
        }
    }

    /// <summary>
    /// Loads the model, then reports it and publishes it. If any step after load throws, the model
    /// is disposed so it does not leak native memory, and the original exception is rethrown.
    /// Cancellation is checked before load and again after onLoaded, but never during load().
    /// </summary>
    internal static TModel LoadAndPublishModel<TModel>(
        Func<TModel> load,
        Action onLoaded,
        Action<TModel> publish,
        CancellationToken cancellationToken)
        where TModel : class, IDisposable
    {
        cancellationToken.ThrowIfCancellationRequested();
        var model = load();
        try
        {
            onLoaded();
            cancellationToken.ThrowIfCancellationRequested();
            publish(model);
            return model;
        }
        catch (Exception original)
        {
            try { model.Dispose(); }
            catch (Exception cleanup) { throw new AggregateException("Vosk model load and cleanup failed.", original, cleanup); }
            throw;
        }
    }

    public async Task StartAsync(
        SubtitleModelEntry entry,
        string language,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        if (entry.Engine != SubtitleEngine.Vosk)
            throw new ArgumentException($"Vosk required, got {entry.Engine}", nameof(entry));
        // This early check only avoids a redundant load. The check is repeated under the lock
        // below, because two concurrent StartAsync calls can both pass this point.
        lock (_lifecycleLock) { if (_running) return; }

        var modelDir = await ResolveModelDirAsync(entry, cancellationToken).ConfigureAwait(false);
        var model = await GetOrLoadModelAsync(modelDir, null, cancellationToken).ConfigureAwait(false);
        // The rate must stay 16000, because PushSamplesAsync converts float samples to int16
        // without resampling.
        var recognizer = new VoskRecognizer(model, 16000);
        recognizer.SetWords(true);
        lock (_lifecycleLock)
        {
            // Another StartAsync finished first, so this recognizer is discarded and the running
            // session stays as it is.
            if (_running) { recognizer.Dispose(); return; }
            _recognizer?.Dispose();
            _recognizer = recognizer;
            _currentModel = entry;
            _currentLanguage = string.IsNullOrEmpty(language) ? entry.DefaultLanguage : language;
            _running = true;
        }
    }

    public Task<IReadOnlyList<SubtitleSegment>> TranscribeUtteranceAsync(
        ReadOnlyMemory<float> samples,
        long offsetNs,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException(
            "Vosk работает в NativeStreaming режиме — используй PushSamplesAsync");

    /// <summary>
    /// Partial text degistiginde tetiklenir; discontinuity sonrasi bos string ile temizlenir.
    /// </summary>
    public event Action<string>? PartialTextChanged;

    // ====================================================================
    // NATIVE STREAMING - voice keyboard style
    // ====================================================================

    /// <summary>
    /// Feed audio chunk directly into Vosk recognizer: <c>16kHz mono float32</c>.
    /// Result hazirsa segment dondurur; aksi halde en fazla 500ms'de bir partial text yayinlanir.
    /// </summary>
    public async Task<IReadOnlyList<SubtitleSegment>> PushSamplesAsync(
        ReadOnlyMemory<float> samples,
        CancellationToken cancellationToken = default)
    {
        // Unlocked fast path. _recognizer is checked again under _inferenceLock, because StopAsync
        // may null it at any time.
        if (!_running || _recognizer is null || samples.IsEmpty)
            return Array.Empty<SubtitleSegment>();

        // 1. float32 PCM -> int16 PCM (VoskRecognizer yalnizca int16 16kHz mono kabul eder)
        var shortBuf = System.Buffers.ArrayPool<short>.Shared.Rent(samples.Length);
        var span = samples.Span;
        for (int i = 0; i < span.Length; i++)
        {
            // Clamp: float32 [-1, 1] -> int16 [-32768, 32767]
            float f = span[i];
            if (f > 1.0f) f = 1.0f;
            else if (f < -1.0f) f = -1.0f;
            // The value is scaled by 32767, not 32768, so -1.0 maps to -32767 and the int16
            // minimum is never produced.
            shortBuf[i] = (short)(f * 32767f);
        }

        string? finalJson = null;
        string? partialJson = null;

        // Diagnostics: session baslangicindan beri kac kez PushSamplesAsync cagrildi?
        Interlocked.Increment(ref _pushCallCount);

        await _inferenceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var rec = _recognizer;
            if (rec is null) return Array.Empty<SubtitleSegment>();

            // AcceptWaveform agir CPU isi — thread pool'da calisir.
            if (await Task.Run(() => rec.AcceptWaveform(shortBuf, samples.Length), cancellationToken).ConfigureAwait(false))
            {
                finalJson = rec.Result();
            }
            else
            {
                // Result yok — bu frame icin yalnizca partial.
                // Partial polling 500ms'de bir ile sinirli.
                var nowMs = Environment.TickCount64;
                // Fires at most once every 500 ms. After a reset (_lastPartialPollMs = 0), the
                // next frame polls immediately.
                if (nowMs - _lastPartialPollMs >= 500)
                {
                    _lastPartialPollMs = nowMs;
                    partialJson = rec.PartialResult();
                }
            }
        }
        finally
        {
            _inferenceLock.Release();
            System.Buffers.ArrayPool<short>.Shared.Return(shortBuf);
        }

        // Partial callback lock disinda cagrilir.
        if (partialJson is not null)
        {
            var partialText = TryExtractPartial(partialJson);
            // Empty partials never overwrite the last text. Clearing happens only through a final
            // result or a discontinuity reset.
            if (!string.IsNullOrEmpty(partialText) && partialText != _lastPartialText)
            {
                _lastPartialText = partialText;
                try { PartialTextChanged?.Invoke(partialText); } catch { /* UI handler hatasi — service'i durdurma */ }
            }
        }

        if (finalJson != null)
        {
            // Segment times count from 0 at each call. Vosk's own start/end values are used, and
            // no stream offset is added here.
            var segs = ParseVoskResult(finalJson, sessionOffsetNs: 0);
            // A final result ends the current utterance, so the next partial is reported even if
            // its text matches the previous one.
            _lastPartialText = string.Empty;
            return segs;
        }

        return Array.Empty<SubtitleSegment>();
    }

    public async Task ResetAfterAudioDiscontinuityAsync(CancellationToken cancellationToken = default)
    {
        var shouldClearPartial = false;
        await _inferenceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var rec = _recognizer;
            if (!_running || rec is null)
                return;

            // Drops the recognizer's buffered audio, so words from before the gap are not joined
            // to words after it.
            rec.Reset();
            shouldClearPartial = !string.IsNullOrEmpty(_lastPartialText);
            _lastPartialText = string.Empty;
            _lastPartialPollMs = 0;
        }
        finally
        {
            _inferenceLock.Release();
        }

        if (!shouldClearPartial)
            return;
        // Listeners hear the empty string only if a non-empty partial was shown, so a reset with
        // nothing on screen raises no event.
        try { PartialTextChanged?.Invoke(string.Empty); }
        catch { /* UI handler hatasi — service'i durdurma */ }
    }

    private static string TryExtractPartial(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return string.Empty;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("partial", out var p))
                return p.GetString()?.Trim() ?? string.Empty;
        }
        catch { }
        return string.Empty;
    }

    /// <summary>
    /// Recognizer'daki son sonucu (FinalResult) segment olarak dondurur.
    /// </summary>
    public async Task<IReadOnlyList<SubtitleSegment>> FinalizeAsync(CancellationToken cancellationToken = default)
    {
        // Does not stop the session. The recognizer stays usable after FinalResult.
        if (!_running || _recognizer is null)
            return Array.Empty<SubtitleSegment>();

        await _inferenceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? finalJson;
        try
        {
            var rec = _recognizer;
            if (rec is null) return Array.Empty<SubtitleSegment>();
            finalJson = rec.FinalResult();
        }
        finally
        {
            _inferenceLock.Release();
        }

        return finalJson is not null ? ParseVoskResult(finalJson, sessionOffsetNs: 0) : Array.Empty<SubtitleSegment>();
    }

    /// <summary>
    /// Stop voice keyboard session. _recognizer disposed, _running flag false.
    /// Model (native memory) static cache'te kalir — hizli restart icin.
    /// </summary>
    public Task StopAsync()
    {
        VoskRecognizer? recognizer;
        lock (_lifecycleLock)
        {
            if (!_running) return Task.CompletedTask;
            _running = false;
            recognizer = _recognizer;
            _recognizer = null;
        }
        return DisposeRecognizerSafelyAsync(recognizer);
    }

    /// <summary>
    /// Guvenli recognizer dispose: SemaphoreSlim _inferenceLock uzerinden on-flight
    /// AcceptWaveform bekler.
    /// </summary>
    private async Task DisposeRecognizerSafelyAsync(VoskRecognizer? recognizer)
    {
        if (recognizer is null) return;
        await _inferenceLock.WaitAsync().ConfigureAwait(false);
        try
        {
            recognizer.Dispose();
        }
        catch
        {
            // already disposed?
        }
        finally
        {
            _inferenceLock.Release();
        }
    }

    // ====================================================================
    // (Legacy) Whole-file transcription path.
    // ====================================================================

    /// <summary>
    /// LEGACY whole-file batch transcription. Yeni akis: PushSamplesAsync.
    /// </summary>
    public async Task<IReadOnlyList<SubtitleSegment>> TranscribeAsync(
        Stream waveStream,
        SubtitleModelEntry entry,
        string language,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        if (entry.Engine != SubtitleEngine.Vosk)
            throw new ArgumentException("Vosk engine required", nameof(entry));

        // This path loads its own Model and disposes it at the end, without using the static
        // cache. The stream must already be 16 kHz mono int16 PCM bytes.
        using var model = new Model(await ResolveModelDirAsync(entry, cancellationToken).ConfigureAwait(false));
        using var rec = new VoskRecognizer(model, 16000);
        rec.SetWords(true);

        var buffer = new byte[81920];
        var output = new List<SubtitleSegment>();
        int read;
        while ((read = await waveStream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Each completed utterance is collected as soon as AcceptWaveform reports it; text
            // still pending at the end comes from FinalResult.
            if (rec.AcceptWaveform(buffer, read))
                output.AddRange(ParseVoskResult(rec.Result(), sessionOffsetNs: 0));
        }

        var resultJson = rec.FinalResult();
        output.AddRange(ParseVoskResult(resultJson, sessionOffsetNs: 0));
        return output;
    }

    private static VoskModelType MapEnum(SubtitleModelEntry entry) => entry.Id switch
    {
        "vosk-small-ru-0.22" => VoskModelType.SmallRu,
        "vosk-big-ru-0.42" => VoskModelType.BigRu,
        "vosk-small-en-0.15" => VoskModelType.SmallEn,
        "vosk-big-en-0.22" => VoskModelType.BigEn,
        _ => throw new InvalidOperationException($"Unknown Vosk model id: {entry.Id}")
    };

    /// <summary>
    /// Vosk JSON formati:
    /// { "result": [{"conf":0.95,"end":2.0,"start":1.0,"text":"привет"}, ...],
    ///   "text": "привет" }
    /// <para>
    /// We keep conf = 1.0 for every segment that has any text.
    /// </para>
    /// </summary>
    private static List<SubtitleSegment> ParseVoskResult(string json, long sessionOffsetNs)
    {
        var output = new List<SubtitleSegment>();
        if (string.IsNullOrWhiteSpace(json)) return output;

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;

            // "text" alani yoksa veya bossa segment uretilmez.
            if (!root.TryGetProperty("text", out var textProp))
                return output;

            var text = textProp.GetString()?.Trim();
            if (string.IsNullOrEmpty(text))
                return output;

            // Counting start/end property over result item (if any).
            long startNs = sessionOffsetNs;
            long endNs = sessionOffsetNs;
            if (root.TryGetProperty("result", out var resultArr) && resultArr.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                bool firstFound = false;
                foreach (var word in resultArr.EnumerateArray())
                {
                    // Start comes from the first word that has a numeric start. End comes from the
                    // last word that has a numeric end. Example: words at 1.0–1.4 s and 1.5–2.0 s
                    // give 1_000_000_000 to 2_000_000_000 ns.
                    if (word.TryGetProperty("start", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number && !firstFound)
                    {
                        startNs = sessionOffsetNs + (long)(s.GetDouble() * 1_000_000_000.0);
                        firstFound = true;
                    }
                    if (word.TryGetProperty("end", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number)
                    {
                        endNs = sessionOffsetNs + (long)(e.GetDouble() * 1_000_000_000.0);
                    }
                }

                // Hicbir word'de start yoksa sabit sureli segment.
                if (!firstFound)
                {
                    startNs = sessionOffsetNs;
                    endNs = sessionOffsetNs + 1_000_000_000L; // fallback: 1 saniyelik segment
                }
            }
            else
            {
                // result alani yok — start=session offset, end=offset+1s.
                endNs = sessionOffsetNs + 1_000_000_000L;
            }

            // Confidence is fixed at 1.0, and per-word conf values are ignored.
            output.Add(new SubtitleSegment(text, startNs, endNs, Confidence: 1.0f));
        }
        catch
        {
        }

        return output;
    }

    /// <summary>
    /// await using ile session cleanup.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // _cachedModel dispose edilmez — static cache, diger instance'lar ile paylasilir.
        _inferenceLock.Dispose();
    }
}
