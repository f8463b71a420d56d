namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// One entry's resolved absolute schedule. Every trigger is already
/// collapsed to an absolute master timeline timestamp — by the time a
/// player or baker reads this struct, no trigger semantics remain. This
/// is the only form of the schedule any time consumer (render frame,
/// timeline thumb, keyframe list) is allowed to read: one entry, one
/// answer, so the two paths can never drift apart again.
/// </summary>
/// <param name="ParksHere">
/// True when the entry runs forward only for the duration of its intro
/// phase and then parks there until a later trigger flips its direction
/// off. False when the intro window alone determines the entire effect —
/// the normal inherited-WithPrevious / AfterPrevious case, and the one
/// case where the renderer must NOT clamp to the fully-entered endpoint
/// once past the window.
/// </param>
public readonly record struct EntrySchedule(
    AnimationEntry Entry,
    TimeSpan StartTime,
    TimeSpan EndTime,
    bool ParksHere,
    Rect2D? AnchorBounds,
    int ClickOrdinal = 0)
{
    /// <summary>
    /// When set, PlaybackEntry reads this instead of Entry; otherwise playback falls back to Entry.
    /// </summary>
    internal AnimationEntry? CapturedEntry { get; init; }

    internal AnimationEntry PlaybackEntry => CapturedEntry ?? Entry;

    internal AnimationTimingPlan? TimingPlan { get; init; }
}
