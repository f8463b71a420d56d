/*
 * Immutable snapshot of animation playback. Sample advances the clock and the interaction position
 * by elapsed ticks, each only if running, and only the clock is clamped through Constrain.
 */
using System.Collections.Immutable;

namespace CallaVia.Studio.Domain.Animations;

public sealed record AnimationPlaybackState(
    AnimationPhase Phase,
    TimeSpan Position,
    TimeSpan? Limit,
    bool IsRunning,
    int ReleasedClickOrdinal,
    long Generation,
    TimeSpan? SequencePosition = null,
    int? SequenceReleasedClickOrdinal = null)
{
    public TimeSpan InteractionPosition { get; init; }
    public bool IsInteractionRunning { get; init; }
    public ImmutableDictionary<string, AnimationInteractiveRun> InteractiveRuns { get; init; } =
        ImmutableDictionary<string, AnimationInteractiveRun>.Empty;

    internal (TimeSpan Clock, TimeSpan Interaction) Sample(long elapsedTicks)
    {
        var elapsed = Math.Max(0L, elapsedTicks);
        // Negative elapsed counts as zero, and the addition saturates at TimeSpan.MaxValue instead
        // of overflowing.
        TimeSpan Advance(TimeSpan position, bool running) =>
            running ? TimeSpan.FromTicks(position.Ticks + Math.Min(TimeSpan.MaxValue.Ticks - position.Ticks, elapsed)) : position;
        return (Constrain(Advance(Position, IsRunning)), Advance(InteractionPosition, IsInteractionRunning));
    }

    public TimeSpan Constrain(TimeSpan time)
    {
        var value = time < TimeSpan.Zero ? TimeSpan.Zero : time;
        // A null Limit leaves no upper bound. For example, Position 2s plus elapsed 5s with Limit
        // 3s gives 3s.
        return Limit is { } limit && value > limit ? limit : value;
    }
}
