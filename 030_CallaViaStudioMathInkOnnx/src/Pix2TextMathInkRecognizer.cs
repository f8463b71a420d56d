/*
 * Recognizes a handwritten formula with a two-stage ONNX encoder–decoder model and returns its
 * text and timings. The constructor chooses CPU or DirectML sessions, checks the model files
 * against SHA-256 hashes embedded in the assembly, loads the tokenizer, and checks the graphs'
 * input names. RecognizeAsync registers with a drain counter, waits for the single admission slot,
 * and runs Recognize on the thread pool. Recognize rasterizes the ink, encodes the image once,
 * then decodes greedily one token per step. Dispose and CompleteProfiling use the same gate and
 * drain counter, so sessions are released or profiles closed only after in-flight requests finish.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using OnnxTensor = Microsoft.ML.OnnxRuntime.OrtValue;
using SharpGen.Runtime;
using CallaVia.Studio.Domain.MathInk;
using Vortice.DXGI;

namespace CallaVia.Studio.MathInk.Onnx;

/// <summary>
/// DirectMl and Gpu produce identical sessions; Hybrid runs only the encoder on DirectML and the
/// decoder on the CPU.
/// </summary>
public enum MathInkExecutionMode { Cpu, DirectMl, Hybrid, Gpu }

public sealed class Pix2TextMathInkRecognizer : IMathInkRecognizer, IDisposable
{
    private readonly InferenceSession _encoder;
    private readonly InferenceSession _decoder;
    private readonly MathTokenizer _tokenizer;
    /// <summary>
    /// Makes the _disposed check and the drain registration in RecognizeAsync one atomic step
    /// against Dispose and CompleteProfiling.
    /// </summary>
    private readonly Lock _lifetimeGate = new();
    /// <summary>
    /// One permit: only one recognition runs against the sessions at a time, and later callers
    /// queue for it.
    /// </summary>
    private readonly SemaphoreSlim _admission = new(1, 1);
    /// <summary>
    /// Starts at 1 for the instance itself; each active request adds one, so a count of 1 means no
    /// request is in flight.
    /// </summary>
    private readonly CountdownEvent _drain = new(1);
    private bool _disposed;
    private bool _profileActive;

    public string ProviderDescription { get; }
    public string? GpuDevice { get; }

    public Pix2TextMathInkRecognizer(string modelDirectory,
        MathInkExecutionMode executionMode = MathInkExecutionMode.Cpu,
        int deviceId = 0,
        string? diagnostics = null)
    {
        // diagnostics names the directory that receives the ONNX Runtime profiles.
        string? profileDirectory = diagnostics;
        if (!Enum.IsDefined(executionMode)) throw new ArgumentOutOfRangeException(nameof(executionMode));
        ArgumentOutOfRangeException.ThrowIfNegative(deviceId);
        bool gpu = executionMode != MathInkExecutionMode.Cpu;
        // Every non-CPU mode needs a real DXGI adapter at deviceId, even Hybrid, where only the
        // encoder uses it.
        if (gpu)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DirectML требует Windows.");
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            Result result = factory.EnumAdapters1((uint)deviceId, out IDXGIAdapter1 adapter);
            // CheckError throws when no adapter exists at that index, before any model file is
            // read.
            result.CheckError();
            using (adapter)
            {
                // A software adapter is rejected, so DirectML is never silently emulated on the
                // CPU.
                if ((adapter.Description1.Flags & AdapterFlags.Software) != 0)
                    throw new ArgumentException("Нужен аппаратный GPU, выбран software adapter.", nameof(deviceId));
                GpuDevice = adapter.Description1.Description;
            }
        }

        ProviderDescription = executionMode switch
        {
            MathInkExecutionMode.DirectMl or MathInkExecutionMode.Gpu => "DirectML (encoder + decoder)",
            MathInkExecutionMode.Hybrid => "DirectML encoder + CPU decoder",
            _ => "CPU",
        };
        if (profileDirectory is not null)
        {
            profileDirectory = Path.GetFullPath(profileDirectory);
            Directory.CreateDirectory(profileDirectory);
        }
        using (Stream manifest = typeof(Pix2TextMathInkRecognizer).Assembly.GetManifestResourceStream(
                   "CallaVia.Studio.MathInk.Onnx.model-manifest.json")
               ?? throw new InvalidDataException("Нет встроенного model manifest."))
        using (JsonDocument document = JsonDocument.Parse(manifest))
        {
            // All three files are hashed before any of them is parsed or loaded, so a mismatch
            // stops construction early.
            foreach (string name in new[] { "encoder_model.onnx", "decoder_model.onnx", "tokenizer.json" })
            {
                string expectedHash = document.RootElement.GetProperty("files").GetProperty(name).GetString()!;
                if (!expectedHash.StartsWith("sha256:", StringComparison.Ordinal))
                    throw new InvalidDataException("Manifest не содержит SHA-256.");
                // The 7-character prefix is cut off; the remaining hash must be lowercase hex,
                // because VerifyModel compares it ordinally with a lowercase digest.
                VerifyModel(Path.Combine(modelDirectory, name), expectedHash[7..]);
            }
        }
        _tokenizer = new MathTokenizer(Path.Combine(modelDirectory, "tokenizer.json"));
        using var encoderOptions = CreateOptions(gpu, "encoder", ref profileDirectory, deviceId);
        // Fixing channels, height and width to the rasterizer's 3×384×384 makes every encoder
        // dimension static apart from the batch size set in CreateOptions.
        encoderOptions.AddFreeDimensionOverrideByName("num_channels", 3);
        encoderOptions.AddFreeDimensionOverrideByName("height", InkRasterizer.ImageSize);
        encoderOptions.AddFreeDimensionOverrideByName("width", InkRasterizer.ImageSize);
        _encoder = new InferenceSession(Path.Combine(modelDirectory, "encoder_model.onnx"), encoderOptions);
        // From here on the encoder session exists, so any failure must dispose it before
        // rethrowing.
        try
        {
            using SessionOptions decoderOptions = CreateOptions(
                executionMode is MathInkExecutionMode.DirectMl or MathInkExecutionMode.Gpu, "decoder", ref profileDirectory, deviceId);
            _decoder = new InferenceSession(Path.Combine(modelDirectory, "decoder_model.onnx"), decoderOptions);
            // Checked after both sessions load: these are the exact input names Recognize binds.
            if (!_encoder.InputMetadata.ContainsKey("pixel_values") ||
                !_decoder.InputMetadata.ContainsKey("input_ids") ||
                !_decoder.InputMetadata.ContainsKey("encoder_hidden_states"))
                throw new InvalidDataException("Сигнатура ONNX не соответствует Pix2Text-MFR.");
            _profileActive = profileDirectory is not null;
        }
        catch
        {
            // _decoder is still null when its own construction failed, hence the null-conditional
            // call.
            _decoder?.Dispose();
            _encoder.Dispose();
            throw;
        }
    }

    public IReadOnlyList<string> CompleteProfiling()
    {
        using (_lifetimeGate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_profileActive) return Array.Empty<string>();
            // Profiling can end only with no request in flight; the count is read under the gate,
            // so no new request can register meanwhile.
            if (_drain.CurrentCount != 1)
                throw new InvalidOperationException("Profiling завершается после всех запросов.");
            _profileActive = false;
            // Both profiles end in one step and _profileActive is cleared first, so a second call
            // returns an empty list.
            return [_encoder.EndProfiling(), _decoder.EndProfiling()];
        }
    }

    public async Task<MathInkRecognition> RecognizeAsync(MathInkDocument document, CancellationToken cancellationToken)
    {
        using (_lifetimeGate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // AddCount runs under the gate only while the instance is not disposed, so the counter
            // never reaches zero while requests still register.
            _drain.AddCount();
        }
        try
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 15-second budget covers both the wait for the admission slot and the inference
            // itself, and the caller's token can end it earlier.
            budget.CancelAfter(TimeSpan.FromSeconds(15));
            await _admission.WaitAsync(budget.Token).ConfigureAwait(false);
            try
            {
                return await Task.Run(() => Recognize(document, budget.Token), budget.Token).ConfigureAwait(false);
            }
            finally
            {
                _admission.Release();
            }
        }
        finally
        {
            // Signals even on cancellation or failure, so a Dispose waiting on the drain is never
            // left blocked.
            _drain.Signal();
        }
    }

    private MathInkRecognition Recognize(MathInkDocument document, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var clock = Stopwatch.StartNew();
        float[] pixels = InkRasterizer.Prepare(document);
        // A white pixel is exactly 1, so finding any value below 1 proves that some ink survived
        // erasing.
        if (!Array.Exists(pixels, static value => value < 1))
            throw new ArgumentException("После стирания не осталось видимых штрихов.", nameof(document));
        double preprocess = clock.Elapsed.TotalMilliseconds;
        cancellationToken.ThrowIfCancellationRequested();

        using var run = new RunOptions();
        using CancellationTokenRegistration registration = cancellationToken.Register(() => run.Terminate = true);
        try
        {
            using var input = OnnxTensor.CreateTensorValueFromMemory(
                pixels, new long[] { 1, 3, InkRasterizer.ImageSize, InkRasterizer.ImageSize });
            clock.Restart();
            using var encoded = _encoder.Run(run,
                new Dictionary<string, OnnxTensor> { ["pixel_values"] = input },
                _encoder.OutputNames);
            double encoder = clock.Elapsed.TotalMilliseconds;
            clock.Restart();

            // The sequence starts with id 2, and the loop stops when the model predicts 2 again.
            var tokens = new List<long> { 2 };
            bool endedNaturally = false;
            for (int i = 0; i < 128; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // There is no key-value cache: each step sends the whole prefix, shape [1, n],
                // with the same encoder output.
                using var ids = OnnxTensor.CreateTensorValueFromMemory(tokens.ToArray(), new long[] { 1, tokens.Count });
                using var output = _decoder.Run(run,
                    new Dictionary<string, OnnxTensor>
                    {
                        ["input_ids"] = ids,
                        ["encoder_hidden_states"] = encoded[0],
                    },
                    _decoder.OutputNames);
                ReadOnlySpan<float> logits = output[0].GetTensorDataAsSpan<float>();
                OrtTensorTypeAndShapeInfo shape = output[0].GetTensorTypeAndShape();
                // The last dimension is the vocabulary size, so the final vocabulary-sized slice
                // holds the logits for the newest position.
                int vocabulary = checked((int)shape.Shape[^1]);
                ReadOnlySpan<float> last = logits.Slice(logits.Length - vocabulary, vocabulary);
                int next = 0;
                float best = float.NegativeInfinity;
                for (int index = 0; index < last.Length; index++)
                {
                    if (!float.IsFinite(last[index]))
                        throw new InvalidDataException("Модель вернула non-finite logits.");
                    // Strict greater-than keeps the lowest index on ties, making the greedy choice
                    // deterministic.
                    if (last[index] > best) { best = last[index]; next = index; }
                }
                if (next == 2) { endedNaturally = true; break; }
                tokens.Add(next);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // A formula that is not finished after 128 generated tokens is an error, not a
            // truncated result.
            if (!endedNaturally)
                throw new InvalidDataException("Формула не завершена за 128 tokens; ответ не вычислен.");
            // The start id is skipped for decoding and excluded from the token count; the stop id
            // was never added.
            return new MathInkRecognition(
                _tokenizer.Decode(tokens.Skip(1)),
                preprocess,
                encoder,
                clock.Elapsed.TotalMilliseconds,
                tokens.Count - 1);
        }
        catch (OnnxRuntimeException exception) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException("ONNX inference отменён.", exception, cancellationToken);
        }
    }

    private static void VerifyModel(string path, string expectedHash)
    {
        using FileStream stream = File.OpenRead(path);
        // The file is streamed into the hash, so large models are not read into memory at once.
        string actual = Convert.ToHexStringLower(SHA256.HashData(stream));
        if (!string.Equals(actual, expectedHash, StringComparison.Ordinal))
            throw new InvalidDataException($"SHA-256 модели не совпадает: {Path.GetFileName(path)}");
    }

    public void Dispose()
    {
        using (_lifetimeGate.EnterScope())
        {
            // A second Dispose returns immediately, and the flag blocks new requests before
            // draining starts.
            if (_disposed) return;
            _disposed = true;
        }
        // Removes the instance's own count, then Wait blocks until every in-flight request has
        // signalled, before the sessions are released.
        _drain.Signal();
        _drain.Wait();
        _decoder.Dispose();
        _encoder.Dispose();
        _admission.Dispose();
        _drain.Dispose();
    }

    private static SessionOptions CreateOptions(
        bool directMl, string stage, ref string? profileDirectory, int deviceId)
    {
        var options = new SessionOptions
        {
            IntraOpNumThreads = Math.Min(4, Environment.ProcessorCount),
            InterOpNumThreads = 1,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            EnableMemoryPattern = !directMl,
            GraphOptimizationLevel = directMl
                ? GraphOptimizationLevel.ORT_ENABLE_BASIC
                : GraphOptimizationLevel.ORT_ENABLE_ALL,
        };
        try
        {
            options.AddFreeDimensionOverrideByName("batch_size", 1);
            if (profileDirectory is not null)
            {
                // The stage name prefixes the profile file, so the encoder and decoder write
                // separate profiles into the same directory.
                options.ProfileOutputPathPrefix = Path.Combine(profileDirectory, stage);
                options.EnableProfiling = true;
            }
            if (directMl) options.AppendExecutionProvider_DML(deviceId);
            return options;
        }
        catch
        {
            // Options that fail while being set up are disposed here; on success the caller owns
            // them.
            options.Dispose();
            throw;
        }
    }
}
