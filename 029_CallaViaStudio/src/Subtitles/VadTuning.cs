namespace CallaVia.Studio.Subtitles;

/// <summary>
/// Silero VAD operating parameters. Higher <see cref="SpeechThreshold"/> = more conservative speech
/// detection; larger <see cref="MinSilenceMs"/> = fewer, longer chunks and fewer mid-sentence splits.
/// </summary>
public readonly record struct VadTuning(float SpeechThreshold, int MinSilenceMs, int MinSpeechMs, int SpeechPadMs)
{
    /// <summary>General-purpose setting.</summary>
    public static VadTuning Balanced { get; } = new(SpeechThreshold: 0.50f, MinSilenceMs: 700, MinSpeechMs: 500, SpeechPadMs: 300);

    /// <summary>For lectures / long-form speech: lower threshold, long pauses, 400 ms padding — larger chunks, fewer mid-sentence splits.</summary>
    public static VadTuning Lecture { get; } = new(SpeechThreshold: 0.45f, MinSilenceMs: 1200, MinSpeechMs: 400, SpeechPadMs: 400);

    /// <summary>Short, rapid replies: higher threshold, shorter silences — faster subtitles.</summary>
    public static VadTuning FastConversation { get; } = new(SpeechThreshold: 0.55f, MinSilenceMs: 400, MinSpeechMs: 300, SpeechPadMs: 200);

    /// <summary>
    /// Returns Balanced, so changing the default means changing this one line, not the presets.
    /// </summary>
    public static VadTuning Default => Balanced;
}
