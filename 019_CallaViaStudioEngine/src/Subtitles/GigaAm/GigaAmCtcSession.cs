/*
 * Runs CTC speech recognition in two ONNX Runtime steps: raw float audio goes through a
 * preprocessor session to a mel tensor and a valid frame count, and that mel goes through an
 * encoder session to log-probabilities and an encoder length, returned as a CtcInferenceResult.
 * Sessions are wrapped in a reference-counted SharedSession and kept in a static cache keyed by
 * full path, so later instances reuse loaded models; the cache owns one reference and each
 * instance owns its own. The encoder is tried on DirectML (Windows) or CUDA (Linux), checked by a
 * probe run, and otherwise created on CPU; a static flag stops later GPU attempts once one has
 * failed. Run takes extra references under the instance lock, so FallBackEncoderToCpu or Dispose
 * can swap or release sessions while inference is still running.
 */
using System.Diagnostics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Subtitles.GigaAm;

/// <summary>
/// GigaAM v3_e2e CTC ONNX session — два артефакта (export_ctc_full.py):
/// preprocessor.onnx: (wav [1,N] fp32, wav_length [1] int64) → (mel [1,64,T], length [1] int64)
/// encoder_ctc_head.onnx: (mel [1,64,T], length [1] int64) → (log_probs [1,T',V+1], enc_len [1] int64)
///
/// Контракт: wav → CtcInferenceResult, mel считается внутри.
/// V+1 проверяется против config.vocab_size+1 из config.json.
/// Потокобезопасность: ссылки на сессии защищены Lock и счётчиком ссылок.
/// </summary>
public sealed class GigaAmCtcSession : ICtcSession, IDisposable
{
    /// <summary>
    /// Guards the two static cache fields. FallBackEncoderToCpu takes it nested inside
    /// _lifetimeLock.
    /// </summary>
    private static readonly Lock _cacheLock = new();
    /// <summary>
    /// Each cached session carries one reference owned by the cache, separate from the references
    /// held by instances.
    /// </summary>
    private static SharedSession? _cachedPreproc;
    private static SharedSession? _cachedEncoder;
    /// <summary>
    /// Once set by a failed probe or by FallBackEncoderToCpu, CreateEncoderSession attaches no GPU
    /// provider for the rest of the process. Nothing shown here resets it.
    /// </summary>
    private static volatile bool _gpuEncoderUnusable;

    /// <summary>
    /// Guards _disposed and the _encoder swap, so Run, FallBackEncoderToCpu and Dispose each see a
    /// consistent encoder reference.
    /// </summary>
    private readonly Lock _lifetimeLock = new();
    private readonly SharedSession _preprocessor;
    /// <summary>
    /// Not readonly because FallBackEncoderToCpu replaces it with a CPU session.
    /// </summary>
    private SharedSession _encoder;
    private bool _disposed;

    /// <summary>
    /// Full path. Fallback uses it both to reopen the model on CPU and to match it against the
    /// cached encoder.
    /// </summary>
    private readonly string _encoderPath;
    /// <summary>
    /// The tensor names below are resolved once in the constructor from session metadata, by name
    /// match with a positional fallback. They are reused on every run.
    /// </summary>
    private readonly string _audioInputName;
    private readonly string _audioLengthInputName;
    private readonly string _melOutputName;
    private readonly string _melLengthOutputName;
    private readonly string _encMelInputName;
    private readonly string _encMelLengthInputName;
    private readonly string _logProbsOutputName;
    private readonly string _encLenOutputName;
    private readonly string[] _preprocessorOutputs;
    private readonly string[] _encoderOutputs;
    /// <summary>
    /// Float16 when the encoder's mel input is declared Float16, otherwise Float. RunCore converts
    /// the float32 mel to match.
    /// </summary>
    private readonly TensorElementType _encoderMelDtype;
    /// <summary>
    /// 0 until the first run completes, then 1. It is an int so Interlocked.CompareExchange can
    /// flip it exactly once.
    /// </summary>
    private int _firstRunCompleted;
    /// <summary>
    /// Volatile so IsGpuEncoder can read it without taking _lifetimeLock.
    /// </summary>
    private volatile bool _encoderIsGpu;

    /// <summary>
    /// Expected size of the last log_probs dimension. RunCore throws when the encoder output
    /// differs.
    /// </summary>
    public int VocabPlusBlank { get; }

    /// <summary>
    /// true, если энкодер сейчас на GPU-EP (DirectML / CUDA). Энкодер может быть пересоздан на CPU
    /// (<see cref="FallBackEncoderToCpu"/>).
    /// </summary>
    public bool IsGpuEncoder => _encoderIsGpu;

    /// <summary>
    /// Освобождает обе кэшированные ORT-сессии (preprocessor и encoder).
    /// Уже созданные экземпляры держат свои ссылки до собственного Dispose.
    /// </summary>
    public static void ClearSessionCache()
    {
        // The fields are detached under the lock and disposed after it is released. Disposing
        // drops only the cache's reference, so a handle closes only when no instance still holds
        // it.
        SharedSession? preproc;
        SharedSession? encoder;
        using (_cacheLock.EnterScope())
        {
            preproc = _cachedPreproc;
            _cachedPreproc = null;
            encoder = _cachedEncoder;
            _cachedEncoder = null;
        }

        preproc?.Dispose();
        encoder?.Dispose();
    }

    public GigaAmCtcSession(string preprocessorPath, string encoderPath, int expectedVocabPlusBlank)
    {
        // Validates the arguments before any session is loaded, so a bad argument or missing file
        // leaves the cache untouched.
        if (expectedVocabPlusBlank <= 0) throw new ArgumentOutOfRangeException(nameof(expectedVocabPlusBlank));
        if (!File.Exists(preprocessorPath))
            throw new FileNotFoundException("GigaAM preprocessor.onnx not found", preprocessorPath);
        if (!File.Exists(encoderPath))
            throw new FileNotFoundException("GigaAM encoder_ctc_head.onnx not found", encoderPath);

        // Normalising to full paths lets two spellings of the same file hit the same cache entry.
        preprocessorPath = Path.GetFullPath(preprocessorPath);
        encoderPath = Path.GetFullPath(encoderPath);
        VocabPlusBlank = expectedVocabPlusBlank;
        _encoderPath = encoderPath;

        // Kept outside the try so the catch can release any reference this constructor took before
        // it failed.
        SharedSession? preproc = null;
        SharedSession? encoder = null;
        // Sessions pushed out of the cache are released in finally, after the lock is gone, so the
        // native close does not happen while the lock is held.
        SharedSession? evictedPreproc = null;
        SharedSession? evictedEncoder = null;
        try
        {
            // Кэш по пути к модели: повторное создание берёт уже загруженные сессии.
            using (_cacheLock.EnterScope())
            {
                // On a path match, AddRef gives this instance its own reference. Otherwise a new
                // SharedSession starts at count 1, owned by the instance. The preprocessor is
                // always marked non-GPU.
                preproc = _cachedPreproc is not null &&
                          string.Equals(_cachedPreproc.Path, preprocessorPath, PathComparison)
                    ? _cachedPreproc.AddRef()
                    : new SharedSession(CreatePreprocessorSession(preprocessorPath), preprocessorPath, false);
                // A cached encoder is reused whatever its provider. After another instance's
                // fallback, the cached entry is a CPU session, so new instances also start on CPU.
                if (_cachedEncoder is not null &&
                    string.Equals(_cachedEncoder.Path, encoderPath, PathComparison))
                {
                    encoder = _cachedEncoder.AddRef();
                }
                else
                {
                    var encoderSession = CreateEncoderSession(encoderPath, out var encoderGpu);
                    encoder = new SharedSession(encoderSession, encoderPath, encoderGpu);
                }

                _preprocessor = preproc;
                _encoder = encoder;
                // Mirrors the session's flag, which is true only after a successful GPU probe.
                _encoderIsGpu = encoder.IsGpu;

                var preIn = preproc.Session.InputMetadata.Keys.ToArray();
                var preOut = preproc.Session.OutputMetadata.Keys.ToArray();
                // A metadata check that throws here lands in the catch, which releases both
                // references taken above.
                if (preIn.Length < 2)
                    throw new InvalidOperationException(
                        $"GigaAM preprocessor.onnx ожидает ≥2 inputs (audio, length), нашли {preIn.Length}: [{string.Join(", ", preIn)}]. Re-download model.");
                if (preOut.Length < 2)
                    throw new InvalidOperationException(
                        $"GigaAM preprocessor.onnx ожидает ≥2 outputs (mel, mel_length), нашли {preOut.Length}: [{string.Join(", ", preOut)}]. Re-download model.");

                // The audio input is the one named exactly "audio", else the first input. The
                // length input is the first name containing "len", which also covers "length",
                // else the second input. For inputs [wav, wav_length] this gives audio = wav and
                // length = wav_length.
                _audioInputName = preIn.FirstOrDefault(n => n.Equals("audio", StringComparison.OrdinalIgnoreCase)) ?? preIn[0];
                _audioLengthInputName = preIn.FirstOrDefault(n => n.Contains("length", StringComparison.OrdinalIgnoreCase) || n.Contains("len", StringComparison.OrdinalIgnoreCase)) ?? preIn[1];
                _melOutputName = preOut.FirstOrDefault(n => n.Equals("mel", StringComparison.OrdinalIgnoreCase)) ?? preOut[0];
                _melLengthOutputName = preOut.FirstOrDefault(n => n.Contains("length", StringComparison.OrdinalIgnoreCase) || n.Contains("len", StringComparison.OrdinalIgnoreCase)) ?? preOut[1];
                // Asking for these two outputs by name makes Run return only them, in this order.
                _preprocessorOutputs = new[] { _melOutputName, _melLengthOutputName };

                var session = encoder.Session;
                var encIn = session.InputMetadata.Keys.ToArray();
                var encOut = session.OutputMetadata.Keys.ToArray();
                if (encIn.Length < 2)
                    throw new InvalidOperationException(
                        $"GigaAM encoder_ctc_head.onnx ожидает ≥2 inputs (mel, mel_length), нашли {encIn.Length}: [{string.Join(", ", encIn)}]. Re-download model.");
                if (encOut.Length < 2)
                    throw new InvalidOperationException(
                        $"GigaAM encoder_ctc_head.onnx ожидает ≥2 outputs (log_probs, enc_len), нашли {encOut.Length}: [{string.Join(", ", encOut)}]. Re-download model.");

                // Имя mel-входа отличается между экспортами (mel/length или features/length).
                // Сопоставляем по шаблону: "mel" или input[0], длина — по ключевому слову.
                _encMelInputName = ResolveMelInputName(encIn);
                _encMelLengthInputName = ResolveMelLengthInputName(encIn);
                // For outputs [log_probs, enc_len], log_probs matches on "log" and enc_len on
                // "len". Without matches, the outputs fall back to positions 0 and 1.
                _logProbsOutputName = encOut.FirstOrDefault(n => n.Contains("log", StringComparison.OrdinalIgnoreCase) || n.Contains("prob", StringComparison.OrdinalIgnoreCase)) ?? encOut[0];
                _encLenOutputName = encOut.FirstOrDefault(n => n.Contains("len", StringComparison.OrdinalIgnoreCase)) ?? encOut[1];
                _encoderOutputs = new[] { _logProbsOutputName, _encLenOutputName };

                var melInMeta = session.InputMetadata[_encMelInputName];
                // The dtype is read from the resolved mel input's declared metadata, not from the
                // first input.
                _encoderMelDtype = melInMeta.ElementType == typeof(Float16) ? TensorElementType.Float16 : TensorElementType.Float;

                // Shared preprocessor остаётся кэшированным независимо от encoder EP.
                // Это важно для fallback: после probe-failure мы переоткроем только encoder.
                if (!ReferenceEquals(_cachedPreproc, preproc))
                {
                    evictedPreproc = _cachedPreproc;
                    _cachedPreproc = preproc.AddRef();
                }
                if (!ReferenceEquals(_cachedEncoder, encoder))
                {
                    evictedEncoder = _cachedEncoder;
                    _cachedEncoder = encoder.AddRef();
                }
            }
        }
        catch
        {
            // Only this instance's references are released. References already added to the cache
            // stay with the cache.
            encoder?.Dispose();
            preproc?.Dispose();
            throw;
        }
        finally
        {
            // Runs on success and on failure, after the lock scope has ended.
            evictedPreproc?.Dispose();
            evictedEncoder?.Dispose();
        }
    }

    /// <summary>
    /// Shared with ProbeEncoder, so the probe feeds the same inputs RunCore will use. Callers check
    /// for at least two inputs first, which keeps the index fallback in range.
    /// </summary>
    private static string ResolveMelInputName(string[] encInputs)
    {
        // Вход с именем "mel", иначе input[0].
        return encInputs.FirstOrDefault(n => n.Equals("mel", StringComparison.OrdinalIgnoreCase))
            ?? encInputs[0];
    }

    private static string ResolveMelLengthInputName(string[] encInputs)
    {
        return encInputs.FirstOrDefault(n => n.Contains("length", StringComparison.OrdinalIgnoreCase) || n.Contains("len", StringComparison.OrdinalIgnoreCase))
            ?? encInputs[1];
    }

    /// <summary>
    /// No execution provider is appended, so the preprocessor always runs on ONNX Runtime's default
    /// CPU provider. The options are disposed when the method returns.
    /// </summary>
    private static InferenceSession CreatePreprocessorSession(string path)
    {
        using var opts = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING,
        };

        var sw = Stopwatch.StartNew();
        return new InferenceSession(path, opts);
    }

    /// <summary>Общие опции сессии энкодера (не больше 8 потоков).</summary>
    private static SessionOptions CreateEncoderOptions() => new()
    {
        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
        LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING,
        IntraOpNumThreads = Math.Min(Environment.ProcessorCount, 8),
    };

    /// <summary>Энкодер на CPU — осознанный фоллбэк после провала GPU-EP.</summary>
    private static InferenceSession CreateCpuEncoderSession(string path)
    {
        // Appends no provider, so the session uses the default CPU provider. It serves both the
        // probe fallback and FallBackEncoderToCpu.
        using var opts = CreateEncoderOptions();
        var sw = Stopwatch.StartNew();
        return new InferenceSession(path, opts);
    }

    /// <summary>Энкодер. DirectML-EP на Windows, CUDA на Linux — с CPU-фоллбэком при провале probe.</summary>
    /// <param name="gpuActive">true, если сессия обслуживается реальным DML/CUDA-EP.</param>
    private static InferenceSession CreateEncoderSession(string path, out bool gpuActive)
    {
        // gpuActive becomes true only after a probe succeeds. A provider that attaches but fails
        // at run time still reports false.
        gpuActive = false;
        using var opts = CreateEncoderOptions();
        var epName = "CPU";
        var attachedGpuEp = false;

        // Авто-EP: однажды проваленный probe-прогон не повторяем.
        if (!_gpuEncoderUnusable)
        {
            // On other operating systems no GPU provider is attached and the encoder is created on
            // CPU.
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    opts.AppendExecutionProvider_DML(0);
                    attachedGpuEp = true;
                    epName = "DirectML";
                }
                catch (Exception ex)
                {
                    DiagnosticsLogger.Warn("GigaAm",
                        $"encoder: DirectML EP недоступен ({ex.GetType().Name}: {ex.Message}) → CPU (~250-485 мс на 5 с аудио)");
                }
            }
            else if (OperatingSystem.IsLinux())
            {
                try
                {
                    opts.AppendExecutionProvider_CUDA(0);
                    attachedGpuEp = true;
                    epName = "CUDA";
                }
                catch (Exception ex)
                {
                    DiagnosticsLogger.Warn("GigaAm",
                        $"encoder: CUDA EP недоступен на Linux ({ex.GetType().Name}: {ex.Message}) → CPU");
                }
            }
        }

        // If the session constructor itself throws while a GPU provider is attached, the filtered
        // catch handles it like a probe failure. On the CPU path (attachedGpuEp false) exceptions
        // propagate to the caller.
        var sw = Stopwatch.StartNew();
        InferenceSession? session = null;
        try
        {
            session = new InferenceSession(path, opts);
            // Probe: GPU-EP может создать сессию, но отвалиться на первом запуске.
            // Энкодер считается GPU-шным только после успешного probe.
            if (attachedGpuEp)
            {
                ProbeEncoder(session);
                gpuActive = true;
            }
        }
        catch (Exception ex) when (attachedGpuEp)
        {
            // Probe провалился — освобождаем GPU-сессию и переходим на CPU.
            DiagnosticsLogger.Warn("GigaAm",
                $"{epName} EP отвалился на probe-инференсе ({ex.GetType().Name}: {ex.Message}) → энкодер на CPU " +
                "(распознавание работает, ~250-485 мс на 5 с аудио)");
            try { session?.Dispose(); } catch (Exception d) { DiagnosticsLogger.Warn("GigaAm", "dispose неисправной " + epName + "-сессии: " + d.Message); }
            // Setting the static flag makes later encoder creations skip GPU without paying for
            // another probe.
            _gpuEncoderUnusable = true;
            gpuActive = false;
            epName = "CPU";
            // If the CPU session also fails to load, that exception escapes from the catch block.
            session = CreateCpuEncoderSession(path);
        }
        // The session is non-null here: either the try assigned it or the catch replaced it with a
        // CPU session.
        return session!;
    }

    /// <summary>Один дешёвый инференс (нули + T=100) — выявляет отваливающийся GPU-EP до боевого использования.</summary>
    private static void ProbeEncoder(InferenceSession sess)
    {
        // The probe resolves names and dtype the same way the constructor does, so its inputs
        // match what real runs send.
        var encIn = sess.InputMetadata.Keys.ToArray();
        if (encIn.Length < 2)
            throw new InvalidOperationException($"GigaAM encoder: для probe нужно ≥2 inputs (mel, mel_length), нашли {encIn.Length}.");

        var melName = ResolveMelInputName(encIn);
        var lenName = ResolveMelLengthInputName(encIn);
        var melInMeta = sess.InputMetadata[melName];
        // Dynamic dimensions are not positive, so a declared shape of [1, 64, -1] or an unknown
        // shape gives a feature dimension of 64. The zero buffer then has 64 × 100 = 6400
        // elements.
        var featDim = melInMeta.Dimensions.Length >= 2 && melInMeta.Dimensions[1] > 0
            ? melInMeta.Dimensions[1]
            : 64;
        const int probeT = 100;
        var melElementType = melInMeta.ElementType == typeof(Float16)
            ? TensorElementType.Float16
            : TensorElementType.Float;
        NamedOnnxValue melValue;
        if (melElementType == TensorElementType.Float16)
        {
            var halfMel = new Float16[featDim * probeT];
            var melTensor = new DenseTensor<Float16>(halfMel, new[] { 1, featDim, probeT });
            melValue = NamedOnnxValue.CreateFromTensor(melName, melTensor);
        }
        else
        {
            var melBuffer = new float[featDim * probeT];
            var melTensor = new DenseTensor<float>(melBuffer, new[] { 1, featDim, probeT });
            melValue = NamedOnnxValue.CreateFromTensor(melName, melTensor);
        }
        // The length equals the full probe width, so every zero frame counts as valid.
        var lengthTensor = new DenseTensor<long>(new[] { (long)probeT }, new[] { 1 });
        var inputs = new List<NamedOnnxValue>(2)
        {
            melValue,
            NamedOnnxValue.CreateFromTensor(lenName, lengthTensor),
        };

        var swProbe = Stopwatch.StartNew();
        // Outputs are discarded. The probe only checks whether Run throws.
        using var results = sess.Run(inputs);
    }

    /// <summary>
    /// Понижает EP энкодера с GPU на CPU: берёт кэшированную CPU-сессию или создаёт новую,
    /// и помечает GPU-EP непригодным до перезапуска приложения.
    /// </summary>
    public void FallBackEncoderToCpu()
    {
        // Both references are released in finally, outside both locks.
        SharedSession? eviction = null;
        SharedSession? closedLastReference = null;
        try
        {
            using (_lifetimeLock.EnterScope())
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Returns early when already on CPU. The warning at the end is then skipped, so it
                // is logged only after a real swap.
                if (!_encoderIsGpu) return;
                using (_cacheLock.EnterScope())
                {
                    // Set before creating the CPU session. If that creation throws, _encoder stays
                    // on GPU but later constructors will still avoid GPU.
                    _gpuEncoderUnusable = true;
                    SharedSession cpu;
                    // A CPU session for the same path may already be cached, for example after
                    // another instance fell back. It is shared instead of loading the model again.
                    if (_cachedEncoder is not null &&
                        !_cachedEncoder.IsGpu &&
                        string.Equals(_cachedEncoder.Path, _encoderPath, PathComparison))
                    {
                        cpu = _cachedEncoder.AddRef();
                    }
                    else
                    {
                        // The new session starts with this instance's reference, and the cache
                        // takes a second one. The previous cache entry, typically the GPU encoder,
                        // is released in finally.
                        var cpuSession = CreateCpuEncoderSession(_encoderPath);
                        cpu = new SharedSession(cpuSession, _encoderPath, false);
                        eviction = _cachedEncoder;
                        _cachedEncoder = cpu.AddRef();
                    }
                    // Only this instance's GPU reference is dropped. Runs in progress hold their
                    // own references from Run, so the GPU session closes only after they finish
                    // and the cache has let go.
                    closedLastReference = _encoder;
                    _encoder = cpu;
                    _encoderIsGpu = false;
                }
            }
        }
        finally
        {
            eviction?.Dispose();
            closedLastReference?.Dispose();
        }

        DiagnosticsLogger.Warn("GigaAm",
            "Энкодер пересоздан на CPU EP — GPU EP помечен непригодным до перезапуска приложения.");
    }

    /// <summary>
    /// References are taken under the lock, but inference runs outside it, so concurrent calls do
    /// not serialise on the lock. A run that started before a fallback finishes on the old encoder.
    /// </summary>
    public CtcInferenceResult Run(ReadOnlyMemory<float> audio)
    {
        SharedSession preprocessor;
        SharedSession encoder;
        using (_lifetimeLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            preprocessor = _preprocessor.AddRef();
            encoder = _encoder.AddRef();
        }

        try
        {
            return RunCore(audio, preprocessor.Session, encoder.Session);
        }
        finally
        {
            encoder.Dispose();
            preprocessor.Dispose();
        }
    }

    private CtcInferenceResult RunCore(
        ReadOnlyMemory<float> audio,
        InferenceSession preprocessor,
        InferenceSession encoder)
    {
        // An empty buffer is rejected before any tensor is built.
        if (audio.IsEmpty) throw new ArgumentException("audio is empty", nameof(audio));

        // Only runs that start before the first completion are timed.
        Stopwatch? swFirst = Volatile.Read(ref _firstRunCompleted) == 0 ? Stopwatch.StartNew() : null;

        // DenseTensor needs writable memory, so the read-only input is copied. N samples become
        // shape [1, N] with a length tensor holding N.
        var audioBuffer = audio.ToArray();
        var audioTensor = new DenseTensor<float>(audioBuffer, new[] { 1, audio.Length });
        var lengthTensor = new DenseTensor<long>(new[] { (long)audio.Length }, new[] { 1 });

        var inputs = new List<NamedOnnxValue>(2)
        {
            NamedOnnxValue.CreateFromTensor(_audioInputName, audioTensor),
            NamedOnnxValue.CreateFromTensor(_audioLengthInputName, lengthTensor),
        };

        float[] melBuffer;
        int melFeatDim;
        int melFrames;
        long validMelFrames;
        using (var preResults = preprocessor.Run(inputs, _preprocessorOutputs))
        {
            // The mel is copied into a managed array inside the using block, because the native
            // result values are freed when it ends. Its dimensions are read as [1, F, T].
            var melTensor = preResults.First(r => r.Name == _melOutputName).AsTensor<float>();
            var melDims = melTensor.Dimensions;
            melFeatDim = melDims[1];
            melFrames = melDims[2];
            melBuffer = melTensor.ToArray();

            // The length may come back as int64 or int32. A null from AsTensor is taken as a dtype
            // mismatch, and the other type is tried.
            var melLenResult = preResults.First(r => r.Name == _melLengthOutputName);
            var melLenLong = melLenResult.AsTensor<long>();
            if (melLenLong is not null)
            {
                validMelFrames = melLenLong.GetValue(0);
            }
            else
            {
                var melLenInt = melLenResult.AsTensor<int>();
                if (melLenInt is not null)
                    validMelFrames = melLenInt.GetValue(0);
                else
                    throw new InvalidOperationException("preprocessor mel_length has unexpected dtype");
            }
        }

        var encInputs = new List<NamedOnnxValue>(2);
        // The encoder gets the valid frame count reported by the preprocessor, not the tensor's T
        // dimension.
        var encMelLengthTensor = new DenseTensor<long>(new[] { validMelFrames }, new[] { 1 });
        // The Float16 path converts element by element into a new buffer. The Float path wraps
        // melBuffer without copying.
        if (_encoderMelDtype == TensorElementType.Float16)
        {
            var halfBuffer = new Float16[melBuffer.Length];
            for (int i = 0; i < melBuffer.Length; i++) halfBuffer[i] = (Float16)melBuffer[i];
            var melTensorHalf = new DenseTensor<Float16>(halfBuffer, new[] { 1, melFeatDim, melFrames });
            encInputs.Add(NamedOnnxValue.CreateFromTensor(_encMelInputName, melTensorHalf));
        }
        else
        {
            var melTensor = new DenseTensor<float>(melBuffer, new[] { 1, melFeatDim, melFrames });
            encInputs.Add(NamedOnnxValue.CreateFromTensor(_encMelInputName, melTensor));
        }
        encInputs.Add(NamedOnnxValue.CreateFromTensor(_encMelLengthInputName, encMelLengthTensor));

        // dim1 receives T' and dim2 receives V+1 from the log_probs shape. encLen stays 0 if the
        // length output is never matched.
        int dim1 = 0, dim2 = 0;
        int encLen = 0;
        float[]? logProbsData = null;
        using (var results = encoder.Run(encInputs, _encoderOutputs))
        {
            // Outputs are matched by the names resolved in the constructor. The order of the
            // results does not matter.
            foreach (var r in results)
            {
                if (r.Name == _logProbsOutputName)
                {
                    var lpTensor = r.AsTensor<float>();
                    if (lpTensor is null)
                        throw new InvalidOperationException(
                        $"encoder log_probs has unexpected dtype (expected float32). " +
                        $"Output name='{r.Name}'. Re-export model через export_ctc_full.py.");
                    var lpDims = lpTensor.Dimensions;
                    dim1 = lpDims[1];
                    dim2 = lpDims[2];
                    logProbsData = lpTensor.ToArray();
                }
                else if (r.Name == _encLenOutputName)
                {
                    var lenTensor = r.AsTensor<long>();
                    if (lenTensor is not null)
                    {
                        // The int64 length is narrowed to int for the result.
                        encLen = (int)lenTensor.GetValue(0);
                    }
                    else
                    {
                        var lenTensorInt = r.AsTensor<int>();
                        if (lenTensorInt is not null)
                        {
                            encLen = lenTensorInt.GetValue(0);
                        }
                        else
                        {
                            throw new InvalidOperationException(
                                $"GigaAM encoder enc_len has unexpected dtype (expected int64/int32). " +
                                $"Output name='{r.Name}'. Re-export model.");
                        }
                    }
                }
            }
        }

        // The compare-and-swap lets only one of several concurrent first runs mark completion. The
        // elapsed time is read and discarded.
        if (swFirst is not null && Interlocked.CompareExchange(ref _firstRunCompleted, 1, 0) == 0)
        {
            _ = swFirst.ElapsedMilliseconds;
        }

        // Thrown when no output matched the log_probs name.
        if (logProbsData is null)
            throw new InvalidOperationException("ONNX run did not return log_probs");

        // A zero or missing encoder length falls back to the full frame count. log_probs of shape
        // [1, 25, 34] with no enc_len gives encLen = 25.
        if (encLen == 0) encLen = dim1;

        // With config.vocab_size = 33, VocabPlusBlank is 34, so an output of [1, T', 34] passes
        // and [1, T', 35] throws.
        if (dim2 != VocabPlusBlank)
        {
            throw new InvalidOperationException(
                $"GigaAM encoder output vocab+blank={dim2} != expected {VocabPlusBlank} (from config.vocab_size+1). " +
                "Несовместимые ONNX + config артефакты — re-download model.");
        }

        // logProbsData is the row-major flattening of [1, T', V+1], so frame t and class c sit at
        // index t × dim2 + c.
        return new CtcInferenceResult(logProbsData, dim1, dim2, encLen);
    }

    /// <summary>
    /// Освобождает ссылки этого экземпляра на сессии. Реальный ORT handle закроется, когда
    /// будут освобождены последние ссылки, включая ссылки кэша.
    /// </summary>
    public void Dispose()
    {
        // The _disposed flag makes repeated calls no-ops. _encoder is read under the lock because
        // a fallback may be swapping it.
        SharedSession encoder;
        using (_lifetimeLock.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
            encoder = _encoder;
        }

        // Released outside the lock. The cache's own references keep the handles open for other
        // and future instances.
        encoder.Dispose();
        _preprocessor.Dispose();
    }

    /// <summary>
    /// Paths match case-insensitively on Windows and exactly elsewhere.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// ORT-сессия со счётчиком ссылок. AddRef/Dispose используют CAS, чтобы ORT handle
    /// физически закрывался только один раз, даже при конкурентных перемещениях ссылок.
    /// </summary>
    private sealed class SharedSession : IDisposable
    {
        /// <summary>
        /// Starts at 1 for the creator. Each AddRef adds one, each Dispose removes one, and the
        /// count never goes below zero.
        /// </summary>
        private int _references;

        public SharedSession(InferenceSession session, string path, bool isGpu)
        {
            _references = 1;
            Session = session;
            Path = path;
            IsGpu = isGpu;
        }

        public InferenceSession Session { get; }
        public string Path { get; }
        public bool IsGpu { get; }

        public SharedSession AddRef()
        {
            while (true)
            {
                var observed = Volatile.Read(ref _references);
                // A count of zero means the session is already closed, so a released session
                // cannot be revived.
                if (observed <= 0) throw new ObjectDisposedException(nameof(SharedSession));
                var compare = Interlocked.CompareExchange(ref _references, observed + 1, observed);
                if (compare == observed) return this;
            }
        }

        public void Dispose()
        {
            while (true)
            {
                var observed = Volatile.Read(ref _references);
                // Calls that arrive after the count reached zero do nothing.
                if (observed <= 0) return;
                var compare = Interlocked.CompareExchange(ref _references, observed - 1, observed);
                if (compare != observed) continue;
                // Only the caller that moves the count from 1 to 0 closes the native session. A
                // failure to close is logged instead of thrown.
                if (observed == 1)
                {
                    try { Session.Dispose(); }
                    catch (Exception ex)
                    {
                        DiagnosticsLogger.Warn("GigaAm", $"Session dispose failed ({Path}): {ex}");
                    }
                }
                return;
            }
        }
    }
}
