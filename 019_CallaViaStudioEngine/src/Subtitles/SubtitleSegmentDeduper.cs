using System.Collections.Generic;
using System.Text.RegularExpressions;
using CallaVia.Studio.Domain.Subtitles;

namespace CallaVia.Studio.Engine.Subtitles;

// Маске Whisper-hallucination в тишине/фоне: одинаковый сегмент ("Спасибо за просмотр.",
// "Подписывайтесь на канал.") повторяется для каждого VAD-utterance'а.
//
// Каждый OnSegment-претендент проходит через Classify, и pipeline не эмиттит subtitle
// если Classify вернул Drop.
public sealed class SubtitleSegmentDeduper
{
    /// <summary>
    /// Segments shorter than 150,000,000 ns are dropped even when the text looks valid.
    /// </summary>
    private const long MinDurationNs = 150_000_000L; // 150ms — короче = фоновый шум, не речь

    // Rules-only classifier — без state.
    // Known-hallucination list покрывает RU + EN Whisper bias-сигнатуры; plus все [...] / (...)
    // marker'ы как искусственные.
    private static readonly Regex HallucinationPattern = new(
        @"^\s*[\[\(].*[\]\)]\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Both punctuated and bare variants are listed because only whitespace is trimmed before
    /// lookup; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> KnownHallucinations = new(new[]
    {
        "спасибо за просмотр.", "спасибо за просмотр",
        "до скорых встреч!", "до скорых встреч",
        "подписывайтесь на канал.", "подписывайтесь на канал",
        "продолжение следует.", "продолжение следует",
        "thanks for watching.", "thanks for watching",
        "thank you for watching.", "thank you for watching",
        "subscribe to my channel.",
    }, System.StringComparer.OrdinalIgnoreCase);

    public SubtitleSegmentDecision Classify(in SubtitleSegment segment)
    {
        // Text is checked before duration, so empty or null text is dropped whatever its length.
        string? text = segment.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return SubtitleSegmentDecision.Drop;
        if (HallucinationPattern.IsMatch(text)) return SubtitleSegmentDecision.Drop;
        if (KnownHallucinations.Contains(text)) return SubtitleSegmentDecision.Drop;
        if (segment.DurationNs < MinDurationNs) return SubtitleSegmentDecision.Drop;
        return SubtitleSegmentDecision.Pass;
    }

    /// <summary>
    /// No-op kept because the classifier has no state to clear.
    /// </summary>
    public void Reset() { }
}
