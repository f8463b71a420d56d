namespace CallaVia.Studio.Domain.Dubbing;

/// <summary>
/// Deterministic source-anchored planner for dubbing segments.
/// 
/// Given an ordered list of translated segments (each with a source start/end
/// interval and the natural duration the TTS engine produced for its translation)
/// the planner computes a per-segment render plan:
/// 
///  * a *source-anchored* planned start (cues never pile up at time zero),
///  * a bounded time-stretch factor s ∈ [0.8333…, 1.2] applied uniformly,
///  * the fitted duration D = round(natural_synth_duration × s),
///  * the running timing drift at the end of that segment.
/// 
/// Each segment starts at SourceStart_i plus the drift carried from the
/// previous segment.
/// 
/// SignificantPauseNs is the pause threshold (≥ 300 ms), TargetMaxStartDriftNs
/// the per-segment drift target, and HardMaxDriftNs the absolute overflow bound.
/// All values are pure functions of the inputs — no RNG, no clock, no I/O.
/// </summary>
public static class BoundedFitPlanner
{
    // Speed bounds. Faster than MinScale gets clamped; slower than MaxScale likewise.
    public const double MinScale = 1.0 / 1.2;   // ≈ 0.8333…
    public const double MaxScale = 1.2;

    // Pause threshold: a gap between the last synthesized sample and the next
    // dub start that exceeds this value is treated as a meaningful silence.
    public const long SignificantPauseNs = 300_000_000L;   // 300 ms

    // Target trailing drift per segment, in nanoseconds.
    public const long TargetMaxStartDriftNs = 100_000_000L; // 100 ms

    // Absolute upper bound on per-segment drift.
    public const long HardMaxDriftNs = 2_000_000_000L; // 2 s

    /// <summary>
    /// Computes fit plans for an ordered list of segments. Fitted durations are
    /// rounded to the nearest integer via
    /// <see cref="Math.Round(double, MidpointRounding)"/> with
    /// <see cref="MidpointRounding.AwayFromZero"/>.
    /// </summary>
    public static IReadOnlyList<DubSegmentPlan> Compute(IReadOnlyList<DubSegmentInput> segments)
    {
        if (segments is null || segments.Count == 0)
            return Array.Empty<DubSegmentPlan>();

        var count = segments.Count;
        var plans = new DubSegmentPlan[count];

        long drift = 0;
        long maxDrift = 0;

        for (int i = 0; i < count; i++)
        {
            var seg = segments[i];

            // Each cue is anchored to its own source start plus only the overrun carried from the
            // previous segment, so drift never builds up across gaps.
            var plannedStart = seg.SourceStartNs + drift;
            var sourceWindow = seg.SourceEndNs - seg.SourceStartNs;

            double rawScale;
            bool clamped;
            long fittedNs;

            var naturalNs = seg.NaturalSynthDurationNs;
            // Empty or negative synthesis gives a zero-length plan at speed 1, marked unclamped.
            if (naturalNs <= 0L)
            {
                rawScale = 1.0;
                clamped = false;
                fittedNs = 0L;
            }
            else
            {
                // Example: a 3 s window for 4 s of speech gives 0.75, clamped to 0.8333; fitted is
                // about 3.333 s, so it overruns by about 0.333 s.
                var compressionRatio = (double)sourceWindow / naturalNs;
                var clampedRatio = Math.Clamp(compressionRatio, MinScale, MaxScale);
                // Only the too-long case is flagged, and that is the case that can create drift; a
                // short line that is stretched to 1.2 just leaves silence after it.
                clamped = compressionRatio < MinScale;
                rawScale = clampedRatio;

                // Multiplying by the clamped ratio makes the fitted length equal the source window
                // whenever the ratio is inside the bounds.
                fittedNs = (long)Math.Round(naturalNs * clampedRatio, MidpointRounding.AwayFromZero);
            }

            // Speed is the inverse of the clamped compression ratio:
            // speed = 1.0 fits exactly, speed > 1 plays compressed,
            // speed < 1 stretches.
            var speedFactor = 1.0 / rawScale;

            var plannedEnd = plannedStart + fittedNs;
            // The last segment compares with its own end, so its drift is always zero.
            var nextStart = i + 1 < count ? segments[i + 1].SourceStartNs : plannedEnd;
            // Finishing early produces no negative drift, because the next cue keeps its source
            // start.
            var driftAfter = Math.Max(0L, plannedEnd - nextStart);

            // maxDrift is tracked but not returned; the per-segment DriftAfterNs carries the
            // result.
            if (driftAfter > maxDrift) maxDrift = driftAfter;

            plans[i] = new DubSegmentPlan(plannedStart, speedFactor, fittedNs, driftAfter, clamped);
            drift = driftAfter;
        }

        return plans;
    }
}

public readonly record struct DubSegmentInput(
    long SourceStartNs,
    long SourceEndNs,
    long NaturalSynthDurationNs);

public readonly record struct DubSegmentPlan(
    long PlannedStartNs,
    double SpeedFactor,
    long FittedDurationNs,
    long DriftAfterNs,
    bool OverflowClamped);
