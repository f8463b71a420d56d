/*
 * Places the three top-level phases end to end on one absolute timeline. With durations of 1 s, 2
 * s and 3 s, the offsets are 0, 1 and 3 s and the total is 6 s.
 */
using CallaVia.Studio.Domain.Animations.Presets;

namespace CallaVia.Studio.Controls.Animation.Timeline;

public readonly record struct AnimationPhaseLayout(
    TimeSpan EntryDuration,
    TimeSpan EmphasisDuration,
    TimeSpan ExitDuration)
{
    public TimeSpan EntryOffset => TimeSpan.Zero;

    public TimeSpan EmphasisOffset => EntryDuration;

    public TimeSpan ExitOffset => EntryDuration + EmphasisDuration;

    public TimeSpan Total => EntryDuration + EmphasisDuration + ExitDuration;

    /// <summary>Return the absolute compositor offset for a top-level preset kind.</summary>
    public TimeSpan OffsetOf(AnimationPresetKind kind) =>
        kind switch
        {
            AnimationPresetKind.Entry => EntryOffset,
            AnimationPresetKind.Emphasis => EmphasisOffset,
            AnimationPresetKind.Exit => ExitOffset,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
}
