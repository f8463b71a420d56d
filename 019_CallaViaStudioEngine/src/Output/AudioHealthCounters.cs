/*
 * Copies the mixer's running health totals, both its own counters and the ones held in its
 * timeline placement metrics, into one immutable value so that two captures can be compared or
 * reported together.
 */
namespace CallaVia.Studio.Engine.Output;

/// <summary>Value snapshot of the cumulative mixer health counters at one capture point.</summary>
internal readonly record struct AudioHealthCounters(
    long ClippedSamples,
    long NonFiniteSamples,
    long SourceReadDiscontinuities,
    long StaleFramesDropped,
    long BufferedFramesDiscarded,
    long PlacementDiscontinuityResets,
    long BufferingLimitReached,
    long SourceTimingRestarts,
    long LimiterOverloadFrames)
{
    internal static AudioHealthCounters Capture(AudioMixer mixer)
    {
        // PlacementMetrics is read once into a local, so the four placement counters all come from
        // the same metrics value rather than from separate property reads.
        AudioTimelinePlacementMetrics placement = mixer.PlacementMetrics;
        return new AudioHealthCounters(
            mixer.ProgramClippedSamples,
            mixer.NonFiniteSamplesReplaced,
            mixer.SourceReadDiscontinuityCount,
            placement.DroppedStaleFrames,
            placement.DiscardedBufferedFrames,
            placement.DiscontinuityResets,
            placement.BufferingLimitReachedCount,
            mixer.SourceTimingRestarts,
            mixer.ProgramLimiterOverloadFrames);
    }
}
