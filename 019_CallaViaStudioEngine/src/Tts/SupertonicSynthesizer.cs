#pragma warning disable CS8632
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Text.Json;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Tts;

/// <summary>
/// <b>Supertonic</b> — локальный офлайн-TTS на 4 ONNX-моделях:
/// duration_predictor → text_encoder → vector_estimator (×diffusion steps) → vocoder.
/// Голос выбирается из готовых стилей <c>voice_styles/*.json</c>.
///
/// <para>
/// Сессии ORT загружаются с <c>GraphOptimizationLevel=ORT_ENABLE_ALL</c> и <c>IntraOpNumThreads</c>
/// ≤8 (см. <c>CreateSession</c>). <b>Статический кэш</b> (<see cref="ClearSessionCache"/>) держит
/// готовые сессии между синтезаторами в одном процессе, чтобы следующие синтезы переиспользовали
/// загруженные модели. <see cref="Dispose"/> НЕ удаляет кэшированные сессии.
/// </para>
/// <para>
/// <b>Параллельность</b>: внутри одного синтезатора параллельные <see cref="Synthesize"/>
/// сериализуются <c>_inferenceLock</c>. <see cref="ClearSessionCache"/> ждёт завершения активных
/// синтезов (не дольше 5с) и выгружает кэш под <c>_cacheLock</c> — той же блокировкой, что
/// защищает создание и чтение кэша.
/// </para>
/// </summary>
public sealed class SupertonicSynthesizer : IDisposable
{
    // ── Статический кэш ONNX-сессий Supertonic ──
    // Сессии создаются один раз на каталог модели и общие для всех `SupertonicSynthesizer`.
    // `_cacheLock` сериализует создание, чтение и уборку кэша. `_inFlightRuns` — счётчик
    // активных `Synthesize`: `ClearSessionCache()` ждёт его обнуления перед выгрузкой.
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>Имена входов/выходов ONNX-моделей Supertonic.</summary>
    private const string InText = "text_ids";
    private const string InStyleDp = "style_dp";
    private const string InStyleTtl = "style_ttl";
    private const string InTextMask = "text_mask";
    private const string OutDuration = "duration";
    private const string OutTextEmb = "text_emb";
    private const string InNoisyLatent = "noisy_latent";
    private const string InTextEmb = "text_emb";
    private const string InLatentMask = "latent_mask";
    private const string InTotalStep = "total_step";
    private const string InCurrentStep = "current_step";
    private const string OutDenoised = "denoised_latent";
    private const string InVocoderLatent = "latent";
    private const string OutWav = "wav_tts";
    private const int DefaultTotalStep = 8;
    private const float SilenceDurationSec = 0.3f;   // пауза между чанками

    private readonly SemaphoreSlim _inferenceLock = new(1, 1);
    private readonly Dictionary<string, SupertonicVoiceStyle> _styleCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _styleLock = new();

    private readonly int _sampleRate;
    private readonly int _baseChunkSize;
    private readonly int _chunkCompressFactor;
    private readonly int _ldim;
    private readonly int _totalStep;
    private readonly SupertonicTextProcessor _text;
    private readonly string _voiceStyleDir;

    private readonly InferenceSession _dp;            // duration_predictor.onnx
    private readonly InferenceSession _textEnc;       // text_encoder.onnx
    private readonly InferenceSession _vectorEst;     // vector_estimator.onnx
    private readonly InferenceSession _vocoder;       // vocoder.onnx

    // ── ONNX-сессии (КЭШИРУЮТСЯ как static между синтезами, НЕ Disposed в конце) ──
    // `_cacheLock` — тот же, что в конструкторе и DisposeCachedLocked (сериализует чтение/уборку кэша).
    private static readonly Lock _cacheLock = new();
    private static string? _cachedDir;
    private static InferenceSession? _cDp, _cTextEnc, _cVectorEst, _cVocoder;
    /// <summary>Счётчик активных <c>Synthesize</c>; <c>ClearSessionCache()</c> спин-ждёт 0.</summary>
    private static int _inFlightRuns;
    /// <summary>Число живых (не Disposed) синтезаторов; меняется под <c>_cacheLock</c>.</summary>
    private static int _liveInstances;
    /// <summary>Сессии, отцепленные от кэша, пока ими ещё владеют живые синтезаторы.</summary>
    private static readonly List<InferenceSession> _orphaned = new();
    private bool _released;

    /// <summary>Частота дискретизации TTS (Hz) из <c>tts.json</c>.</summary>
    public int SampleRate => _sampleRate;

    /// <summary>
    /// Поднять синтезатор из каталога бандла Supertonic.
    /// Должен содержать <c>duration_predictor.onnx</c>, <c>text_encoder.onnx</c>,
    /// <c>vector_estimator.onnx</c>, <c>vocoder.onnx</c>, <c>tts.json</c>,
    /// <c>unicode_indexer.json</c>, <c>voice_styles/*.json</c>.
    /// </summary>
    /// <param name="modelDir">Каталог бандла Supertonic.</param>
    /// <param name="totalStep">Шаги диффузии vector_estimator (default 8).</param>
    public SupertonicSynthesizer(string modelDir, int totalStep = DefaultTotalStep)
    {
        // A blank path or a missing folder fails before any file is read, so the error names the
        // folder and not a single model file.
        if (string.IsNullOrWhiteSpace(modelDir) || !Directory.Exists(modelDir))
            throw new InvalidOperationException($"Бандл Supertonic не найден: '{modelDir}'. Скачайте модель (TtsModelStore.EnsureDownloadedAsync).");
        // At least one diffusion step is required. Zero steps would pass the untouched noise
        // straight to the vocoder.
        if (totalStep <= 0) throw new ArgumentOutOfRangeException(nameof(totalStep), totalStep, "totalStep должен быть > 0");
        _totalStep = totalStep;

        var dpPath = Path.Combine(modelDir, "duration_predictor.onnx");
        var teiPath = Path.Combine(modelDir, "text_encoder.onnx");
        var vePath = Path.Combine(modelDir, "vector_estimator.onnx");
        var vocPath = Path.Combine(modelDir, "vocoder.onnx");
        var cfgPath = Path.Combine(modelDir, "tts.json");
        var idxPath = Path.Combine(modelDir, "unicode_indexer.json");

        // All six files are checked up front, so an incomplete download fails with the name of the
        // missing file instead of failing inside ORT or JSON parsing.
        foreach (var (p, n) in new[]
        {
            (dpPath, "duration_predictor.onnx"), (teiPath, "text_encoder.onnx"), (vePath, "vector_estimator.onnx"),
            (vocPath, "vocoder.onnx"), (cfgPath, "tts.json"), (idxPath, "unicode_indexer.json"),
        })
        {
            if (!File.Exists(p)) throw new InvalidOperationException($"Бандл Supertonic неполон: нет '{n}' в {modelDir}. Пере-скачайте модель.");
        }

        (_sampleRate, _baseChunkSize, _chunkCompressFactor, _ldim) = LoadConfig(cfgPath);
        _text = SupertonicTextProcessor.FromIndexerFile(idxPath);
        _voiceStyleDir = Path.Combine(modelDir, "voice_styles");

        // Кэшированные сессии между синтезами — иначе каждый новый синтезатор заново
        // загружает все ONNX-модели.
        using (_cacheLock.EnterScope())
        {
            // The cache is reused only when all four sessions exist and the folder matches,
            // ignoring case. Any other folder replaces the cache.
            if (_cDp is not null && _cTextEnc is not null && _cVectorEst is not null && _cVocoder is not null
                && string.Equals(_cachedDir, modelDir, StringComparison.OrdinalIgnoreCase))
            {
                _dp = _cDp; _textEnc = _cTextEnc; _vectorEst = _cVectorEst; _vocoder = _cVocoder; _liveInstances++; return;
            }
            // Другой/первый запуск — выгружаем старые и создаём новые.
            ReleaseCachedLocked();
            // These are locals so that sessions created before a failure can be disposed in the
            // catch block.
            InferenceSession? dp = null, textEnc = null, ve = null, voc = null;
            try
            {
                dp = CreateSession(dpPath);
                textEnc = CreateSession(teiPath);
                ve = CreateSession(vePath);
                voc = CreateSession(vocPath);
                _dp = dp; _textEnc = textEnc; _vectorEst = ve; _vocoder = voc;
                _cDp = dp; _cTextEnc = textEnc; _cVectorEst = ve; _cVocoder = voc; _cachedDir = modelDir;
                _liveInstances++;
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                dp?.Dispose(); textEnc?.Dispose(); ve?.Dispose(); voc?.Dispose();
                throw new InvalidOperationException(
                    $"Не удалось загрузить ONNX-модели Supertonic из {modelDir}: {ex.Message}. "
                    + "Файл повреждён — пере-скачайте бандл.", ex);
            }
        }
    }

    /// <summary>
    /// Создаёт <see cref="InferenceSession"/> с полной графовой оптимизацией (<c>ORT_ENABLE_ALL</c>),
    /// последовательным исполнением и <c>IntraOpNumThreads</c>, ограниченным 8 потоками.
    /// </summary>
    private static InferenceSession CreateSession(string path)
    {
        using var opts = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING,
            IntraOpNumThreads = Math.Min(Environment.ProcessorCount, 8),
        };
        _ = System.Diagnostics.Stopwatch.StartNew();
        return new InferenceSession(path, opts);
    }

    /// <summary>Поднять подсеть <c>ae</c> (sample_rate + base_chunk_size) и <c>ttl</c> (chunk_compress_factor + latent_dim) из tts.json.</summary>
    private static (int sampleRate, int baseChunkSize, int chunkCompressFactor, int ldim) LoadConfig(string cfgPath)
    {
        try
        {
            // A missing section, a missing key or a non-integer value is rethrown as
            // InvalidOperationException.
            using var doc = JsonDocument.Parse(File.ReadAllText(cfgPath));
            var root = doc.RootElement;
            var ae = root.GetProperty("ae");
            var ttl = root.GetProperty("ttl");
            return (ae.GetProperty("sample_rate").GetInt32(), ae.GetProperty("base_chunk_size").GetInt32(),
                    ttl.GetProperty("chunk_compress_factor").GetInt32(), ttl.GetProperty("latent_dim").GetInt32());
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Не удалось прочитать tts.json ({cfgPath}): {ex.Message}. Файл повреждён — пере-скачайте бандл.", ex);
        }
    }

    /// <summary>
    /// Синтез речи: текст на <paramref name="language"/> с голосом <paramref name="voiceStyle"/>
    /// (id, напр. <c>"F1"</c>/<c>"M1"</c>). Длинный текст режется на чанки ≤300 символов
    /// (≤120 для ko/ja) с паузой 0.3с между фрагментами.
    /// <paramref name="speed"/> — множитель скорости речи.
    /// </summary>
    /// <returns>Моно PCM 32-bit float, частота <see cref="SampleRate"/> Hz.</returns>
    public float[] Synthesize(string text, string language, string voiceStyle, float speed = 1.0f)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Текст синтеза пуст", nameof(text));
        if (string.IsNullOrWhiteSpace(language)) throw new ArgumentException("Язык не задан", nameof(language));
        if (string.IsNullOrWhiteSpace(voiceStyle)) throw new ArgumentException("Голос (voiceStyle) не задан", nameof(voiceStyle));
        // NaN and infinity are rejected because speed divides the predicted duration. Zero or
        // negative values would give an infinite or negative length.
        if (speed <= 0 || float.IsNaN(speed) || float.IsInfinity(speed))
            throw new ArgumentOutOfRangeException(nameof(speed), speed, "speed должен быть конечным > 0");

        // The style loads before the run counter goes up, so ClearSessionCache does not wait for
        // style loading or chunking.
        var style = GetStyle(voiceStyle);
        // The comparison is exact and case-sensitive, so only lowercase "ko" and "ja" get the
        // 120-character limit.
        int maxLen = (language == "ko" || language == "ja") ? 120 : 300;
        var chunks = SupertonicTextProcessor.ChunkText(text, maxLen);

        // The counter is raised before waiting on the lock, so callers queued behind another
        // synthesis also count as in flight.
        Interlocked.Increment(ref _inFlightRuns);
        try
        {
            _inferenceLock.Wait();
            try
            {
                var allAudio = new List<float>();
                // For example, at 44100 Hz this is 13230 zero samples.
                int silenceSamples = (int)(SilenceDurationSec * _sampleRate);
                foreach (var chunk in chunks)
                {
                    var wav = InferChunk(chunk, language, style, speed);
                    // A pause is inserted only after audio already exists. There is no leading
                    // pause, and there is none after an empty first chunk. If there are no chunks,
                    // the result is an empty array.
                    if (allAudio.Count > 0 && silenceSamples > 0)
                        allAudio.AddRange(new float[silenceSamples]);  // пауза между фрагментами
                    allAudio.AddRange(wav);
                }
                return allAudio.ToArray();
            }
            finally { _inferenceLock.Release(); }
        }
        finally
        {
            Interlocked.Decrement(ref _inFlightRuns);
        }
    }

    /// <summary>Синтез + упаковка 16-bit PCM WAV-контейнера (для записи на диск / отдачи HTTP).</summary>
    public byte[] SynthesizeWav(string text, string language, string voiceStyle, float speed = 1.0f)
        => WriteWav(Synthesize(text, language, voiceStyle, speed), _sampleRate);

    /// <summary>
    /// Поиск голоса по id: <c>F1</c>, <c>F2</c>, …, <c>M1</c>, … — имя JSON-файла в <c>voice_styles</c>.
    /// Загружает и кэширует (<c>_styleCache</c>) при первом обращении.
    /// </summary>
    private SupertonicVoiceStyle GetStyle(string voiceStyle)
    {
        using (_styleLock.EnterScope())
        {
            // Keys ignore case, so "f1" and "F1" share one entry. The file name comes from
            // whichever spelling arrived first.
            if (_styleCache.TryGetValue(voiceStyle, out var cached)) return cached;
            var path = Path.Combine(_voiceStyleDir, voiceStyle + ".json");
            var loaded = SupertonicVoiceStyle.Load(path);
            // The style is stored only after Load returns, so a failed load is retried on the next
            // call.
            _styleCache[voiceStyle] = loaded;
            return loaded;
        }
    }

    /// <summary>
    /// Синтез одного чанка (≤maxLen). style_dp/style_ttl подаются батчом из одного voice-JSON.
    /// </summary>
    private float[] InferChunk(string chunk, string language, SupertonicVoiceStyle style, float speed)
    {
        // ── Tokenize + mask ─────────────────────────────────────────────────
        var ids = _text.Encode(chunk, language);
        int textLen = ids.Length;
        // The mask is all ones because one unpadded sequence is sent as a batch of one.
        var textMaskData = new float[textLen];
        Array.Fill(textMaskData, 1.0f);

        var textIdsT = new DenseTensor<long>(ids, new[] { 1, textLen });
        var textMaskT1 = new DenseTensor<float>(textMaskData, new[] { 1, 1, textLen });
        var styleDpT = new DenseTensor<float>(style.DpData, style.DpDims);
        var styleTtlT = new DenseTensor<float>(style.TtlData, style.TtlDims);

        // ── Шаг 1: duration_predictor → длительность речи (сек) ─────────────
        float durSec;
        using (var o = _dp.Run(new[]
        {
            NamedOnnxValue.CreateFromTensor(InText, textIdsT),
            NamedOnnxValue.CreateFromTensor(InStyleDp, styleDpT),
            NamedOnnxValue.CreateFromTensor(InTextMask, textMaskT1),
        }, new[] { OutDuration }))
        {
            // Only the first value is read, which matches the batch size of one.
            var dur = o.First(x => x.Name == OutDuration).AsTensor<float>().ToArray();
            if (dur.Length == 0) throw new InvalidOperationException("duration_predictor вернул пустой выход");
            // For example, a 3.0 s prediction at speed 1.5 becomes 2.0 s.
            durSec = dur[0] / speed;   // speed>1 → короче речь, <1 → длиннее
        }

        // ── Шаг 2: text_encoder → эмбеддинги символов ───────────────────────
        float[] textEmb;
        int[] embDims;
        using (var o = _textEnc.Run(new[]
        {
            NamedOnnxValue.CreateFromTensor(InText, textIdsT),
            NamedOnnxValue.CreateFromTensor(InStyleTtl, styleTtlT),
            NamedOnnxValue.CreateFromTensor(InTextMask, textMaskT1),
        }, new[] { OutTextEmb }))
        {
            var emb = o.First(x => x.Name == OutTextEmb).AsTensor<float>();
            embDims = emb.Dimensions.ToArray();
            textEmb = emb.ToArray();
        }
        var textEmbT = new DenseTensor<float>(textEmb, embDims);

        // ── Шаг 3: латентная сетка + N шагов diffusion ──────────────────────
        int chunkSize = _baseChunkSize * _chunkCompressFactor;
        // For example, ldim 24 with compress factor 6 gives 144 channels.
        int latentDim = _ldim * _chunkCompressFactor;
        float wavLenSamples = durSec * _sampleRate;
        // Ceiling division with at least one frame. For example, 2.0 s at 44100 Hz is 88200
        // samples. With a chunk size of 3072 that gives 29 frames.
        int latentLen = Math.Max(1, (int)((wavLenSamples + chunkSize - 1f) / chunkSize));
        int latentDur = (int)(((long)(durSec * _sampleRate) + chunkSize - 1) / chunkSize);   // кол-во валидных кадров
        // latentDur never exceeds latentLen, so the mask and the zeroed tail stay in range.
        if (latentDur > latentLen) latentDur = latentLen;

        var xt = new float[latentDim * latentLen];     // [1, latentDim, latentLen]
        FillNoisyLatent(xt, latentDim, latentLen, latentDur);

        var latentMaskD = new float[latentLen];        // [1, 1, latentLen], 1 на валидных кадрах, 0 на padding
        for (int i = 0; i < latentLen; i++) latentMaskD[i] = i < latentDur ? 1f : 0f;
        var latentMaskT = new DenseTensor<float>(latentMaskD, new[] { 1, 1, latentLen });

        var xtT = new DenseTensor<float>(xt, new[] { 1, latentDim, latentLen });
        // The step count is passed as a float tensor of shape [1], in the same form as
        // current_step.
        var totalStepT = new DenseTensor<float>(new[] { (float)_totalStep }, new[] { 1 });
        var curStepBuf = new float[1];
        var curStepT = new DenseTensor<float>(curStepBuf, new[] { 1 });

        // Один набор DenseTensor-обёрток на все шаги; `xt` и `curStepBuf` обновляются in-place каждую
        // итерацию. Vocoder запускается ОДИН раз ПОСЛЕ цикла.
        var inputs = new[]
        {
            NamedOnnxValue.CreateFromTensor(InNoisyLatent, xtT),
            NamedOnnxValue.CreateFromTensor(InTextEmb, textEmbT),
            NamedOnnxValue.CreateFromTensor(InStyleTtl, styleTtlT),
            NamedOnnxValue.CreateFromTensor(InTextMask, textMaskT1),
            NamedOnnxValue.CreateFromTensor(InLatentMask, latentMaskT),
            NamedOnnxValue.CreateFromTensor(InTotalStep, totalStepT),
            NamedOnnxValue.CreateFromTensor(InCurrentStep, curStepT),
        };
        var outs = new[] { OutDenoised };

        for (int step = 0; step < _totalStep; step++)
        {
            // The DenseTensor wraps curStepBuf, so writing the buffer changes the current_step
            // input without rebuilding the inputs.
            curStepBuf[0] = step;
            using var o = _vectorEst.Run(inputs, outs);
            // Each step's output overwrites xt, which xtT wraps, so the next step denoises the
            // previous result. The output must have exactly latentDim*latentLen elements.
            CopyTensorInto(o.First(x => x.Name == OutDenoised).AsTensor<float>(), xt);   // denoised → xt, без аллокации
        }

        // ── Шаг 4: vocoder → WAV, один раз после всех diffusion-шагов [1, latentDim, latentLen]
        var latentT = new DenseTensor<float>(xt, new[] { 1, latentDim, latentLen });
        var vocIn = new[] { NamedOnnxValue.CreateFromTensor(InVocoderLatent, latentT) };
        using var vocOut = _vocoder.Run(vocIn, new[] { OutWav });
        return vocOut.First(x => x.Name == OutWav).AsTensor<float>().ToArray();
    }

    /// <summary>
    /// Заполнить noisy_latent свежим N(0,1) (Box-Muller), затем обнулить хвост за длиной чанка.
    /// Раскладка [d=0: l0,l1,...][d=1: l0,l1,...] — по каждому измерению подряд кадры по time-axis.
    /// </summary>
    private static void FillNoisyLatent(float[] xt, int latentDim, int latentLen, int validLatent)
    {
        var rnd = Random.Shared;
        // Span<float> — без bounds-check на каждое присваивание в горячем цикле.
        var span = xt.AsSpan();
        for (int i = 0; i < span.Length; i++)
        {
            // Using 1 - NextDouble gives values in (0, 1], so Math.Log(u1) never receives zero.
            double u1 = 1.0 - rnd.NextDouble(), u2 = 1.0 - rnd.NextDouble();
            span[i] = (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2));
        }
        // Frames past the valid length are zeroed in every channel, which matches the zeros in
        // latent_mask.
        if (validLatent < latentLen)
        {
            for (int d = 0; d < latentDim; d++)
            {
                int baseIdx = d * latentLen;
                for (int l = validLatent; l < latentLen; l++) span[baseIdx + l] = 0f;
            }
        }
    }

    /// <summary>Скопировать ONNX-тензор в preallocated буфер. Для DenseTensor — копия через <c>Buffer.Span</c>; остальное — fallback-индексатор.</summary>
    private static void CopyTensorInto(Tensor<float> src, float[] dest)
    {
        if (src is DenseTensor<float> dense)
        {
            var span = dense.Buffer.Span;
            // A size mismatch throws before copying, so xt is never partly overwritten.
            if (span.Length != dest.Length) throw new InvalidOperationException($"denoised_latent длина {span.Length} != ожидаемой {dest.Length} (несовместимая модель).");
            span.CopyTo(dest);
            return;
        }
        if (src.Length != dest.Length) throw new InvalidOperationException($"denoised_latent длина {src.Length} != ожидаемой {dest.Length} (несовместимая модель).");
        for (int i = 0; i < dest.Length; i++) dest[i] = src.GetValue(i);   // fallback для не-Dense тензоров
    }

    /// <summary>16-bit PCM WAV из float32 [-1,1] (mono, fmt sr/bits).</summary>
    private static byte[] WriteWav(float[] samples, int sampleRate)
    {
        // For example, 44100 Hz mono 16-bit gives 88200 bytes per second.
        int byteRate = sampleRate * 2 * 1;                     // sr * bits(16) * channels(1) / 8
        const short blockAlign = 2;                             // 1ch * 2 byte
        int dataSize = samples.Length * 2;
        using var ms = new MemoryStream(44 + dataSize);
        using var bw = new BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true);
        // The RIFF size excludes its first 8 bytes: the 44-byte header plus the data, minus 8,
        // equals 36 + dataSize.
        bw.Write("RIFF"u8.ToArray()); bw.Write(36 + dataSize); bw.Write("WAVE"u8.ToArray());
        bw.Write("fmt "u8.ToArray()); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
        bw.Write(sampleRate); bw.Write(byteRate); bw.Write(blockAlign); bw.Write((short)16);
        bw.Write("data"u8.ToArray()); bw.Write(dataSize);
        foreach (var s in samples)
        {
            // Values outside [-1, 1] are clamped, so 1.0 maps to 32767 and -1.0 maps to -32767,
            // with no short overflow.
            var v = Math.Clamp(s, -1f, 1f);
            bw.Write((short)(v * 32767f));
        }
        bw.Flush();
        return ms.ToArray();
    }

    #region Статический кэш ONNX-сессий

    /// <summary>Выгрузить 4 кэшированных сессии и обнулить кэш. Вызывается под `_cacheLock`.
    /// Ошибки Dispose отдельных сессий только логируются.</summary>
    private static void DisposeCachedLocked()
    {
        foreach (var s in new[] { _cDp, _cTextEnc, _cVectorEst, _cVocoder })
        {
            // A failing Dispose is logged and the loop continues, so the remaining sessions are
            // still released and the fields are still cleared.
            try { s?.Dispose(); } catch (Exception ex) { DiagnosticsLogger.Warn("SupertonicTts", $"session dispose error: {ex.Message}"); }
        }
        _cVocoder = _cVectorEst = _cTextEnc = _cDp = null;
        _cachedDir = null;
    }

    /// <summary>Отцепить кэш под `_cacheLock`. Пока живы синтезаторы, сессии откладываются
    /// до Dispose последнего из них, иначе выгружаются сразу.</summary>
    private static void ReleaseCachedLocked()
    {
        if (_liveInstances == 0) { DisposeCachedLocked(); return; }
        foreach (var s in new[] { _cDp, _cTextEnc, _cVectorEst, _cVocoder }) if (s is not null) _orphaned.Add(s);
        _cVocoder = _cVectorEst = _cTextEnc = _cDp = null;
        _cachedDir = null;
    }

    /// <summary>
    /// Выгрузить закешированные ONNX-сессии Supertonic. После вызова новый синтезатор
    /// загрузит сессии с нуля.
    /// </summary>
    public static void ClearSessionCache()
    {
        // 1) Дождаться завершения всех активных Synthesize (не дольше 5с), чтобы не Dispose-ить
        // сессии на лету.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Volatile.Read makes each pass see the latest count from other threads.
        while (Volatile.Read(ref _inFlightRuns) > 0)
        {
            // After 5 s the loop logs and stops waiting, and the disposal below runs even with
            // runs still counted.
            if (sw.ElapsedMilliseconds > 5000)
            {
                DiagnosticsLogger.Warn("SupertonicTts", $"ClearSessionCache timeout: {_inFlightRuns} in-flight runs after 5s, force disposing");
                break;
            }
            Thread.SpinWait(1000);
        }
        // 2) `_cacheLock` — та же блокировка, что в конструкторе (создание/чтение кэша) и DisposeCachedLocked.
        using (_cacheLock.EnterScope())
        {
            ReleaseCachedLocked();
        }
    }
    #endregion

    /// <summary>
    /// The cached static sessions are left alive. After this call the semaphore is disposed, so a
    /// later Synthesize on this instance throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        // Кэшированные сессии (_cDp/_cTextEnc/_cVectorEst/_cVocoder) НЕ Disposed: живут до
        // ClearSessionCache() и Dispose последнего синтезатора. Локальные _inferenceLock/_styleCache — освобождаем сами.
        _inferenceLock.Dispose();
        using (_styleLock.EnterScope()) { _styleCache.Clear(); }
        using (_cacheLock.EnterScope())
        {
            if (_released) return;
            _released = true;
            if (--_liveInstances > 0) return;
            foreach (var s in _orphaned)
            {
                try { s.Dispose(); } catch (Exception ex) { DiagnosticsLogger.Warn("SupertonicTts", $"session dispose error: {ex.Message}"); }
            }
            _orphaned.Clear();
        }
    }
}
