/*
 * Forwards each window to the wrapped sink, then folds the mixer's health counters and peaks into
 * run-wide maxima and feeds either the selected bus or the program bus to a loudness meter. Health
 * totals are the latest counters minus a baseline. The baseline is taken at the first Emit from
 * the counters before that window, so events in the first window still count. A format mismatch
 * with the meter is logged once and disables metering for the rest of the run, so
 * SummarizeLoudness returns null.
 */
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Wraps an output sink, tracks the program's health counters over the run and measures the
/// loudness of what the output emits.
/// </summary>
internal sealed class ProgramSummarySink : IAudioOutputSink, IAudioOutputTerminalSink
{
    private readonly IAudioOutputSink _inner;
    private readonly LoudnessMeter _meter;
    private readonly string _name;
    private readonly AudioOutputSelection? _selection;
    /// <summary>
    /// Once set this is never cleared, so later windows in a matching format are not metered
    /// either.
    /// </summary>
    private bool _formatMismatch;
    private bool _hasBaseline;
    private AudioHealthCounters _baseline;
    private AudioHealthCounters _latest;
    private float _maxPreClampPeak;
    private long _maxProgramBufferingFrames;
    private double _maxLimiterGainReductionDb;
    /// <summary>
    /// The rate of the most recent window, used to turn the largest buffering frame count into
    /// milliseconds. It stays zero until the first Emit, which makes that duration zero.
    /// </summary>
    private int _meterSampleRate;

    internal ProgramSummarySink(
        IAudioOutputSink inner,
        string name,
        int sampleRate,
        int channels,
        AudioOutputSelection? selection = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _name = name;
        _selection = selection;
        _meter = new LoudnessMeter(sampleRate, channels);
    }

    internal IAudioOutputSink Inner => _inner;

    public void Emit(AudioMixer mixer, long outputTimestampNs)
    {
        ArgumentNullException.ThrowIfNull(mixer);
        // The inner sink emits before any tracking, so if it throws, that window is neither
        // tracked nor metered.
        _inner.Emit(mixer, outputTimestampNs);
        TrackHealth(mixer);
        if (_formatMismatch)
        {
            return;
        }

        if (mixer.SampleRate != _meter.SampleRate || mixer.Channels != _meter.Channels)
        {
            _formatMismatch = true;
            DiagnosticsLogger.Warn(
                "AudioProgram",
                $"{_name}: program bus is {mixer.SampleRate} Hz/{mixer.Channels} ch, " +
                $"meter expects {_meter.SampleRate} Hz/{_meter.Channels} ch; " +
                "loudness of this output is not measured.");
            return;
        }

        _meter.AddFrames(_selection is null ? mixer.GetProgramBuffer() : mixer.GetBusBuffer(_selection.BusId));
    }

    public void ReportTerminalFailure(Exception failure)
    {
        if (_inner is IAudioOutputTerminalSink terminal)
        {
            terminal.ReportTerminalFailure(failure);
        }
    }

    internal LoudnessReading? SummarizeLoudness() => _formatMismatch ? null : _meter.Read();

    /// <summary>
    /// The buffering duration is frames times 1000 over the rate: 480 frames at 48000 Hz gives 10
    /// ms.
    /// </summary>
    internal ProgramHealth SummarizeHealth() => new(
        _maxPreClampPeak,
        _latest.ClippedSamples - _baseline.ClippedSamples,
        _latest.NonFiniteSamples - _baseline.NonFiniteSamples,
        _latest.SourceReadDiscontinuities - _baseline.SourceReadDiscontinuities,
        _latest.StaleFramesDropped - _baseline.StaleFramesDropped,
        _latest.BufferedFramesDiscarded - _baseline.BufferedFramesDiscarded,
        _latest.PlacementDiscontinuityResets - _baseline.PlacementDiscontinuityResets,
        _latest.BufferingLimitReached - _baseline.BufferingLimitReached,
        _latest.SourceTimingRestarts - _baseline.SourceTimingRestarts,
        _meterSampleRate > 0 ? _maxProgramBufferingFrames * 1000.0 / _meterSampleRate : 0,
        _latest.LimiterOverloadFrames - _baseline.LimiterOverloadFrames,
        _maxLimiterGainReductionDb);

    private void TrackHealth(AudioMixer mixer)
    {
        var placement = mixer.PlacementMetrics;
        var counters = AudioHealthCounters.Capture(mixer);
        if (!_hasBaseline)
        {
            _baseline = mixer.HealthBeforeCurrentWindow;
            _hasBaseline = true;
        }

        _latest = counters;
        _maxPreClampPeak = Math.Max(_maxPreClampPeak, mixer.LastProgramPreClampPeak);
        _maxProgramBufferingFrames = Math.Max(_maxProgramBufferingFrames, placement.ProgramBufferingFrames);
        // GainToDecibels returns 0 for a gain of 1 or more, so an unlimited window adds nothing. A
        // gain of 0.5 records about 6.02 dB of reduction.
        _maxLimiterGainReductionDb = Math.Max(
            _maxLimiterGainReductionDb,
            -ProgramLimiter.GainToDecibels(mixer.LastProgramLimiterGain));
        _meterSampleRate = mixer.SampleRate;
    }
}
