/*
 * Holds a session's Program health counters as one immutable value. HasDamage reduces them to a
 * yes or no, and Describe renders all of them as culture-independent text with the peak in dBFS.
 */
using System.Globalization;

namespace CallaVia.Studio.Engine.Output;

/// <summary>Immutable session health counters for retained Program frames.</summary>
public readonly record struct ProgramHealth(
    float MaxPreClampPeak,
    long ClippedSamples,
    long NonFiniteSamples,
    long SourceReadDiscontinuities,
    long StaleFramesDropped,
    long BufferedFramesDiscarded,
    long PlacementDiscontinuityResets,
    long BufferingLimitReached,
    long SourceTimingRestarts,
    double MaxProgramBufferingMs,
    long LimiterOverloadFrames,
    double MaxLimiterGainReductionDb)
{
    /// <summary>
    /// Only clipping, non-finite samples, read discontinuities, stale drops, buffering-limit hits
    /// and timing restarts count as damage; discards, placement resets, buffering time and limiter
    /// figures do not.
    /// </summary>
    public bool HasDamage =>
        ClippedSamples > 0 || NonFiniteSamples > 0 || SourceReadDiscontinuities > 0 ||
        StaleFramesDropped > 0 || BufferingLimitReached > 0 || SourceTimingRestarts > 0;

    public string Describe()
    {
        // The linear peak becomes 20 times log10 of the peak, so 0.5 prints -6.0 and 2.0 prints
        // +6.0; zero, negative and NaN peaks fail the comparison and print -inf.
        string peak = MaxPreClampPeak > 0
            ? (20 * Math.Log10(MaxPreClampPeak)).ToString("+0.0;-0.0", CultureInfo.InvariantCulture)
            : "-inf";
        // Invariant culture fixes the decimal separator in the F0 and F1 fields whatever the
        // thread culture is.
        return string.Create(CultureInfo.InvariantCulture,
            $"max pre-clamp peak {peak} dBFS, clipped samples {ClippedSamples}, non-finite samples {NonFiniteSamples}, " +
            $"source read discontinuities {SourceReadDiscontinuities}, stale frames dropped {StaleFramesDropped}, " +
            $"buffered frames discarded {BufferedFramesDiscarded}, placement resets {PlacementDiscontinuityResets}, " +
            $"buffering limit reached {BufferingLimitReached}, source timing restarts {SourceTimingRestarts}, " +
            $"max program buffering {MaxProgramBufferingMs:F0} ms, limiter overload frames {LimiterOverloadFrames}, " +
            $"max limiter gain reduction {MaxLimiterGainReductionDb:F1} dB");
    }
}
