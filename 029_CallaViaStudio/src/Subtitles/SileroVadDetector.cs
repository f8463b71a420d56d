/*
 * Scores one 512-sample frame at a time for speech probability through a single-threaded ONNX
 * session. DetectSpeech writes the frame after a 64-sample context in a reused buffer and runs the
 * model with the carried state. It then keeps the returned state and shifts the frame's tail to
 * the front, and Reset zeroes both. Calls on one instance must come one after another, since the
 * buffer and the state are shared.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// Silero VAD v5 over ONNX Runtime: 16 kHz mono, 512-sample frames, each run with the previous
/// frame's last 64 samples prepended and the recurrent state carried between frames.
/// </summary>
public sealed class SileroVadDetector : ISpeechDetector
{
    private const int SampleRate = 16_000;
    private const int WindowSize = 512;
    private const int ContextSize = 64;

    private readonly InferenceSession _session;
    /// <summary>
    /// 576 floats in all: the context at 0..63 and the frame at 64..575.
    /// </summary>
    private readonly float[] _input = new float[ContextSize + WindowSize];
    private float[] _state = new float[2 * 1 * 128];
    /// <summary>
    /// The sample rate passed as a scalar tensor with no dimensions.
    /// </summary>
    private readonly DenseTensor<long> _sampleRate = new(new[] { (long)SampleRate }, ReadOnlySpan<int>.Empty);

    public SileroVadDetector(string modelPath)
    {
        if (!File.Exists(modelPath))
            throw new FileNotFoundException("Silero VAD model not found.", modelPath);
        using var options = new SessionOptions { InterOpNumThreads = 1, IntraOpNumThreads = 1 };
        _session = new InferenceSession(modelPath, options);
    }

    public int FrameSize => WindowSize;

    public float DetectSpeech(ReadOnlySpan<float> frame)
    {
        if (frame.Length != WindowSize)
            throw new ArgumentException($"Silero VAD takes {WindowSize} samples per frame.", nameof(frame));
        frame.CopyTo(_input.AsSpan(ContextSize));
        var inputs = new[]
        {
            NamedOnnxValue.CreateFromTensor("input", new DenseTensor<float>(_input, [1, _input.Length])),
            NamedOnnxValue.CreateFromTensor("state", new DenseTensor<float>(_state, [2, 1, 128])),
            NamedOnnxValue.CreateFromTensor("sr", _sampleRate),
        };
        float probability;
        using (var results = _session.Run(inputs))
        {
            // "output" holds the probability, and "stateN" replaces _state for the next frame.
            probability = results.First(r => r.Name == "output").AsEnumerable<float>().First();
            _state = results.First(r => r.Name == "stateN").AsEnumerable<float>().ToArray();
        }
        // The next frame sees this frame's tail as its context.
        _input.AsSpan(_input.Length - ContextSize).CopyTo(_input);
        return probability;
    }

    public void Reset()
    {
        // Zeroing restores the first-frame condition of an empty context and a zero recurrent
        // state.
        Array.Clear(_state);
        Array.Clear(_input);
    }

    public void Dispose() => _session.Dispose();
}
