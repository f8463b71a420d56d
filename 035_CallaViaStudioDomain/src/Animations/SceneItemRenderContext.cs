/*
 * Carries what is needed to render one scene item at a moment: playback time, the animation store
 * and schedule, the phase and the audience. When no schedule is passed, the store's schedule at
 * construction time is kept, so later rebuilds don't change an existing context.
 */
using System.Diagnostics;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations;

public readonly record struct SceneItemRenderContext
{
    public TimeSpan Time { get; }
    public TimeSpan InteractionTime { get; }
    public SceneAnimationStore? AnimationStore { get; }
    public AnimationSchedule? Schedule { get; }
    public AnimationPhase Phase { get; }
    public SceneRenderAudience Audience { get; }
    /// <summary>
    /// The default value: zero times, no store and no schedule.
    /// </summary>
    public static readonly SceneItemRenderContext NoAnimation = default;
    public SceneElement? CommittedElement { get; init; }

    /// <summary>
    /// InteractionTime comes from the schedule's playback state, or is zero when there is no
    /// schedule or no state.
    /// </summary>
    public SceneItemRenderContext(
        TimeSpan time,
        SceneAnimationStore? store,
        AnimationPhase phase = AnimationPhase.Entry,
        SceneRenderAudience audience = SceneRenderAudience.ProgramOutput,
        AnimationSchedule? schedule = null)
    {
        CommittedElement = null;
        Time = time;
        AnimationStore = store;
        Schedule = schedule ?? store?.Schedule;
        InteractionTime = Schedule?.PlaybackState?.InteractionPosition ?? TimeSpan.Zero;
        Phase = phase;
        Audience = audience;
    }

    /// <summary>
    /// Takes an explicit interaction time instead of deriving it from the schedule.
    /// </summary>
    public SceneItemRenderContext(
        TimeSpan time, SceneAnimationStore? store,
        AnimationPhase phase, SceneRenderAudience audience,
        AnimationSchedule? schedule, TimeSpan interactionTime)
    {
        CommittedElement = null;
        Time = time;
        InteractionTime = interactionTime;
        AnimationStore = store;
        Schedule = schedule ?? store?.Schedule;
        Phase = phase;
        Audience = audience;
    }

    /// <summary>
    /// Copies every value with a new audience, including CommittedElement, which only an
    /// initializer sets.
    /// </summary>
    public SceneItemRenderContext WithAudience(SceneRenderAudience audience)
        => new(Time, AnimationStore, Phase, audience, Schedule, InteractionTime)
        {
            CommittedElement = CommittedElement
        };

    [Conditional("DEBUG_VERBOSE")]
    private static void TraceCreation(AnimationPhase phase, SceneRenderAudience audience)
    {
    }
}
