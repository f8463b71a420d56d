namespace CallaVia.Studio.Engine.Subtitles.GigaAm;

/// <summary>
/// Inference-only CTC session: run() maps fp32 PCM to per-frame log-probs —
/// no tokenizer, no I/O beyond ONNX file loading.
/// </summary>
public interface ICtcSession : IDisposable
{
    /// <summary>Width of each per-frame log-prob row (vocab incl. blank).</summary>
    int VocabPlusBlank { get; }

    bool IsGpuEncoder { get; }

    /// <summary>
    /// Output rows are VocabPlusBlank wide, one per audio frame.
    /// </summary>
    CtcInferenceResult Run(ReadOnlyMemory<float> audio);

    /// <summary>
    /// Called by the backend once a GPU-encoder run throws — permanent switch
    /// to the CPU encoder.
    /// </summary>
    void FallBackEncoderToCpu();
}
