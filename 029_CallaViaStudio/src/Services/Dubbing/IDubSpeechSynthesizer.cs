namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Loaded-model dubbing synthesizer (Qwen3 in 1.0). The model-backed implementation (wrapper,
/// adapters) arrives at dubbing Task 2, so no model is loaded here. The interface is the
/// engine's load-once boundary: download progress before Prepare, free text (the translated/edited
/// segment) + language + voice (design manual or base cloned voice) during Synthesize, then
/// Release before the shared Qwen session is reused by a subsequent call.
/// </summary>
public interface IDubSpeechSynthesizer : IDisposable
{
    /// <summary>Verify (downloading missing/corrupt files) and load the model once per round.</summary>
    Task PrepareAsync(IProgress<float> downloadProgress, CancellationToken cancellationToken);

    /// <summary>Output sample rate of Synthesize's mono buffer (24 kHz Qwen3-TTS).</summary>
    int SampleRate { get; }

    /// <summary>
    /// Synthesizes free text with the voice resolved per segment at the call site:
    /// a designed manual voice (base prompt + language-instruction suffix) or a cloned base voice.
    /// Returns mono PCM at SampleRate.
    /// </summary>
    float[] Synthesize(string text, string language, string voice, float speed);

    /// <summary>Drop the session held by the loaded model.</summary>
    void Release();
}
