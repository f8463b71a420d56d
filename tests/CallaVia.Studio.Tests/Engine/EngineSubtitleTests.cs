/*
 * Checks that VadSegmenter splits 16 kHz audio into utterances at pauses, and that SrtAccumulator
 * turns segments into numbered cues shifted by OffsetNs. The accumulator collapses blank lines
 * inside text and drops whitespace-only segments.
 */
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine.Subtitles;
using Xunit;

namespace CallaVia.Studio.Tests.Engine;

public sealed class EngineSubtitleTests
{
    /// <summary>Scores a frame as speech when its mean absolute level passes 0.05.</summary>
    private sealed class LevelDetector : ISpeechDetector
    {
        public int FrameSize => 512;
        public float DetectSpeech(ReadOnlySpan<float> frame)
        {
            var sum = 0f;
            foreach (var s in frame) sum += Math.Abs(s);
            // A 0.3-amplitude sine has a mean absolute level of about 0.19, which counts as
            // speech. Silence scores 0.
            return sum / frame.Length > 0.05f ? 1f : 0f;
        }
        public void Reset() { }
        public void Dispose() { }
    }

    private static float[] Speech(double seconds) =>
        Enumerable.Range(0, (int)(seconds * 16_000)).Select(i => (float)(0.3 * Math.Sin(i * 0.2))).ToArray();

    [Fact]
    public void SpeechBetweenPausesBecomesCuesOfTheGivenWordsInSrt()
    {
        var segmenter = new VadSegmenter(new LevelDetector());
        // 1 s of speech, 1.5 s of silence (24,000 samples), 2 s of speech, then 1.5 s of silence.
        var audio = Speech(1).Concat(new float[24_000]).Concat(Speech(2)).Concat(new float[24_000]).ToArray();
        var utterances = segmenter.Push(audio);
        Assert.Equal(2, utterances.Count);

        var words = new[] { "hello world", "second phrase\n\nwith two lines" };
        // Every cue is shifted by 0.5 s. The first utterance ends after 31 frames of 512 samples
        // (0.992 s), so its cue ends at 1,492 ms.
        var srt = new SrtAccumulator { OffsetNs = 500_000_000 };
        for (var i = 0; i < utterances.Count; i++)
        {
            var segment = new SubtitleSegment(words[i], utterances[i].StartNs, utterances[i].EndNs);
            srt.Append(ref segment);
        }
        // A whitespace-only segment adds no cue, so the output has only two.
        var blank = new SubtitleSegment("  ", 0, 1);
        srt.Append(ref blank);

        // The second cue ends at 4.512 s + 0.5 s, where 4.512 s is 141 frames of 512 samples. The
        // "\n\n" inside its text becomes a single line break.
        Assert.Equal(
            "1\n00:00:00,500 --> 00:00:01,492\nhello world\n\n" +
            "2\n00:00:02,696 --> 00:00:05,012\nsecond phrase\nwith two lines\n\n",
            srt.ToSrtString());
    }
}
