using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Subtitles;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>Интервал речи дубляж-дорожки (наносекунды), иммутабельная запись.</summary>
internal readonly record struct DubSpeechRegion(long StartNs, long EndNs) {
    public long DurationNs => EndNs - StartNs;
}

/// <summary>
/// Детект регионов речи в аудио дубляж-дорожки: кьюи SRT/VTT — лишь слоты,
/// а настоящие начала речи дают VAD-регионы. Регионы сопоставляет с кьюами
/// <see cref="DubOnsetAligner"/>.
/// </summary>
internal static class DubSpeechRegions {

    /// <summary>
    /// PCM float → детектор речи → <see cref="VadSegmenter"/> с порогами из
    /// <paramref name="tuning"/>. sampleRate — только 16 кГц.
    /// </summary>
    public static IReadOnlyList<DubSpeechRegion> Detect(
        ReadOnlySpan<float> samples,
        int sampleRate,
        ISpeechDetector detector,
        VadTuning tuning) {
        ArgumentNullException.ThrowIfNull(detector);

        // VadSegmenter and the detectors are set up only for 16 kHz, so any other rate is
        // rejected.
        if(sampleRate != 16000) {
            throw new ArgumentException(
                $"VAD-детекция речи требует {16000} Гц, получено {sampleRate}",
                nameof(sampleRate));
        }

        if(samples.IsEmpty) {
            return [];
        }

        var segmenter = new VadSegmenter(detector) {
            SpeechThreshold          = tuning.SpeechThreshold,
            MinSilenceDurationMs     = tuning.MinSilenceMs,
            MinSpeechDurationMs      = tuning.MinSpeechMs,
            // Паддинг VadSegmenter расширяет границы наружу — регионам нужны точные начала речи.
            SpeechPadMs              = 0,
        };
        // The segmenter starts fresh, with no state left over from a previous track.
        segmenter.Reset();

        var regions = new List<DubSpeechRegion>();
        int frameSize = detector.FrameSize;
        for(int offset = 0; offset < samples.Length; offset += frameSize) {
            // The last frame may be shorter than FrameSize.
            int count = Math.Min(frameSize, samples.Length - offset);
            foreach(Utterance utterance in segmenter.Push(samples.Slice(offset, count))) {
                regions.Add(new DubSpeechRegion(utterance.StartNs, utterance.EndNs));
            }
        }

        // Речь, не закрытая тишиной до конца аудио.
        if(segmenter.Flush() is { } tail) {
            regions.Add(new DubSpeechRegion(tail.StartNs, tail.EndNs));
        }
        return regions;
    }
}
