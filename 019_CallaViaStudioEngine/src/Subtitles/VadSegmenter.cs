/*
 * Turns a stream of 16 kHz mono samples into utterances. Push cuts incoming samples into frames of
 * the detector's size, asks the detector for a speech probability per frame and hands each frame
 * to ProcessFrame, which switches between idle and triggered states. While idle, frames below the
 * threshold fill a rolling pre-roll queue, and the first frame at or above the threshold starts an
 * utterance seeded with that pre-roll. An utterance closes after enough low-probability silence or
 * is cut at the length cap. Flush closes a pending utterance at end of stream, and Reset clears
 * everything, including the detector.
 */
using System;
using System.Collections.Generic;

namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// Streaming VAD segmentation поверх ISpeechDetector. Принимает PCM 16kHz mono float,
/// emit'ит Utterance'ы — непрерывные фразы между паузами "≥ MinSilenceDurationMs".
/// Pre-roll по SpeechPadMs чтобы Whisper получал целые слоги.
/// State machine: Idle → Speaking (после первого frame'а где prob &gt;= Threshold)
///                → Idle (после проигрыша silence ≥ MinSilenceDurationMs).
/// Конец utterance'а эмиттится обратно как finished segment, состояние reset.
/// </summary>
public sealed class VadSegmenter
{
    private readonly ISpeechDetector _detector;
    private readonly int _frameSize;
    /// <summary>
    /// Holds incoming samples until a full frame exists; a remainder shorter than one frame waits
    /// here for the next Push.
    /// </summary>
    private readonly List<float> _frameBuffer;
    private readonly float[] _frameReuse;
    private bool _triggered;
    /// <summary>
    /// Absolute count of samples passed to the detector since construction or Reset; every start
    /// and end index is measured against it.
    /// </summary>
    private long _processedSamples;
    private long _utteranceStartSampleIndex;
    /// <summary>
    /// Zero means no silence run is pending; otherwise it holds the index of the frame where the
    /// current low-probability run began.
    /// </summary>
    private long _silenceStartSampleIndex;

    public float SpeechThreshold { get; init; } = 0.5f;
    public int MinSilenceDurationMs { get; init; } = 900;
    public int MinSpeechDurationMs { get; init; } = 500;
    public int SpeechPadMs { get; init; } = 300;
    public int MaxUtteranceMs { get; init; } = 25_000;

    private readonly List<float> _utteranceBuffer = new(64_000);
    private readonly Queue<float> _prePad = new(16_000);
    /// <summary>
    /// Pre-roll length in samples at 16 kHz; with the default 300 ms this is 16000 * 300 / 1000 =
    /// 4800 samples.
    /// </summary>
    private int PrePadCapacity => 16_000 * SpeechPadMs / 1_000;

    public VadSegmenter(ISpeechDetector detector)
    {
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
        _frameSize = detector.FrameSize;
        _frameBuffer = new List<float>(_frameSize * 4);
        _frameReuse = new float[_frameSize];
    }

    public IReadOnlyList<Utterance> Push(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty) return Array.Empty<Utterance>();
        // Allocated only when a first utterance closes, so a Push that emits nothing allocates no
        // list.
        List<Utterance>? emit = null;

        for (int i = 0; i < samples.Length; i++) _frameBuffer.Add(samples[i]);

        while (_frameBuffer.Count >= _frameSize)
        {
            // Reuse single scratch array — frame consumed сразу VAD'ом (copy в tensor
            // внутри), жить ему дольше не нужно.
            _frameBuffer.CopyTo(0, _frameReuse, 0, _frameSize);
            _frameBuffer.RemoveRange(0, _frameSize);
            float prob = _detector.DetectSpeech(_frameReuse);
            ProcessFrame(_frameReuse, prob, ref emit);
        }

        // When nothing closed, a shared empty array is returned, so callers never get null.
        return emit ?? (IReadOnlyList<Utterance>)Array.Empty<Utterance>();
    }

    public Utterance? Flush()
    {
        // Emits whatever has been gathered, skipping the MinSpeechDurationMs check and ending at
        // the last processed sample; samples still waiting in the frame buffer short of a full
        // frame are not included.
        if (!_triggered || _utteranceBuffer.Count == 0) return null;
        var utt = BuildUtterance(_utteranceStartSampleIndex, _processedSamples);
        ResetUtteranceState();
        return utt;
    }

    public void Reset()
    {
        // The detector is reset too, so any state it carries between frames starts fresh along
        // with the counters.
        _detector.Reset();
        _frameBuffer.Clear();
        _utteranceBuffer.Clear();
        _prePad.Clear();
        _triggered = false;
        _processedSamples = 0;
        _utteranceStartSampleIndex = 0;
        _silenceStartSampleIndex = 0;
    }

    private void ProcessFrame(float[] frame, float prob, ref List<Utterance>? emit)
    {
        long frameStart = _processedSamples;
        // The stream position advances first, so this frame covers [frameStart,
        // _processedSamples).
        _processedSamples += frame.Length;

        if (_triggered)
        {
            // While triggered, every frame is appended whatever its probability, so pauses inside
            // a phrase stay in the audio.
            _utteranceBuffer.AddRange(frame);
            // Hard cap — VAD не дождался тишины → принудительный emit чтобы Hallucination
            // Filter нормально сработал (длинные чанки провоцируют зацикливание Whisper).
            int capSamples = 16_000 * MaxUtteranceMs / 1_000;
            // The count includes the pre-roll; with defaults the cap is 16000 * 25000 / 1000 =
            // 400000 samples.
            if (_utteranceBuffer.Count >= capSamples)
            {
                var cutUtt = BuildUtterance(_utteranceStartSampleIndex, _processedSamples);
                (emit ??= new List<Utterance>(1)).Add(cutUtt);
                ResetUtteranceState();
                // Returning here also skips the trigger check, so the next frame starts idle with
                // an empty pre-roll.
                return; // frame уже в эмитнутом utterance, не повторяем в новом
            }
        }
        else if (prob < SpeechThreshold)
        {
            int cap = PrePadCapacity;
            foreach (float s in frame)
            {
                _prePad.Enqueue(s);
                // Oldest samples drop first, so the queue always holds the most recent quiet audio
                // before speech.
                if (_prePad.Count > cap) _prePad.Dequeue();
            }
        }

        if (prob >= SpeechThreshold && !_triggered)
        {
            _triggered = true;
            _silenceStartSampleIndex = 0;
            _utteranceBuffer.Clear();
            foreach (float s in _prePad) _utteranceBuffer.Add(s);
            _utteranceBuffer.AddRange(frame);
            // The start moves back by the pre-roll length: a frame at sample 32000 with a full
            // 4800-sample pre-roll gives a start of 27200.
            _utteranceStartSampleIndex = frameStart - _prePad.Count;
            if (_utteranceStartSampleIndex < 0) _utteranceStartSampleIndex = 0;
        }
        else if (prob < SpeechThreshold - 0.15f && _triggered)
        {
            // Silence counts only below SpeechThreshold - 0.15 (0.35 by default); probabilities
            // between that and the threshold neither extend nor cancel a pending silence run.
            if (_silenceStartSampleIndex == 0) _silenceStartSampleIndex = frameStart;
            long silenceDurationSamples = _processedSamples - _silenceStartSampleIndex;
            long minSilenceSamples = 16_000 * MinSilenceDurationMs / 1_000;

            // With defaults the run must reach 16000 * 900 / 1000 = 14400 samples.
            if (silenceDurationSamples >= minSilenceSamples)
            {
                // Speech length excludes the silence run; phrases under 8000 samples (500 ms by
                // default) are discarded, but the state still resets.
                long utteranceDurationSamples = _silenceStartSampleIndex - _utteranceStartSampleIndex;
                long minSpeechSamples = 16_000 * MinSpeechDurationMs / 1_000;
                if (utteranceDurationSamples >= minSpeechSamples)
                {
                    // EndNs is the silence start, while Samples also holds the quiet frames
                    // appended while the run was being measured.
                    var utt = BuildUtterance(_utteranceStartSampleIndex, _silenceStartSampleIndex);
                    (emit ??= new List<Utterance>(1)).Add(utt);
                }
                ResetUtteranceState();
            }
        }
        else if (prob >= SpeechThreshold && _triggered)
        {
            // Speech resuming cancels a pending silence run.
            _silenceStartSampleIndex = 0;
        }
    }

    private Utterance BuildUtterance(long startSampleIndex, long endSampleIndex)
    {
        var samples = _utteranceBuffer.ToArray();
        // Sample index to nanoseconds at 16 kHz: sample 16000 becomes 1000000000 ns.
        long startNs = startSampleIndex * 1_000_000_000L / 16_000L;
        long endNs = endSampleIndex * 1_000_000_000L / 16_000L;
        return new Utterance(samples, startNs, endNs);
    }

    private void ResetUtteranceState()
    {
        _triggered = false;
        _utteranceBuffer.Clear();
        _silenceStartSampleIndex = 0;
        // Clearing the pre-roll means the next utterance can only be padded with audio heard after
        // this point.
        _prePad.Clear();
    }
}

/// <summary>Finished mono 16kHz utterance с абсолютными границами в PCM stream'е (ns).</summary>
public readonly record struct Utterance(float[] Samples, long StartNs, long EndNs)
{
    /// <summary>
    /// Integer division truncates: a span of 1999999 ns gives 1 ms.
    /// </summary>
    public int DurationMs => (int)((EndNs - StartNs) / 1_000_000L);
}
