namespace CallaVia.Studio.Engine.Subtitles.GigaAm;

/// <summary>
/// Per-frame CTC log-probabilities, NumFrames rows of VocabPlusBlank values; only the first
/// EncoderLength frames carry audio.
/// </summary>
public sealed record CtcInferenceResult(ReadOnlyMemory<float> LogProbs, int NumFrames, int VocabPlusBlank, int EncoderLength);
