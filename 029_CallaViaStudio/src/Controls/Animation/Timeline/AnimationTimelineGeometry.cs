/*
 * Turns schedule data into absolute clip times for the timeline control and maps pointer positions
 * back to times. Phases builds the layout from a schedule's three durations. TryGetClip and
 * PlayheadTime add the layout's offsets to times inside a phase. VisibleTicks, ResizeDuration and
 * LocalKeyTime convert pixels or drag deltas into ruler ticks, snapped durations and key times.
 */
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Controls.Animation.Timeline;

/// <summary>Time interval occupied by an entry in the absolute scene timeline.</summary>
public readonly record struct AnimationClip(
    TimeSpan Start,
    TimeSpan End,
    bool WaitsForClick)
{
    public TimeSpan Length => End > Start ? End - Start : TimeSpan.Zero;
}

public static class AnimationTimelineGeometry
{
    /// <summary>
    /// Picks the first listed interval whose width on screen is at least minimumSpacing pixels, and
    /// falls back to 600 s. At 100 px/s with spacing 80, the threshold is 0.8 s, so the interval is
    /// 1 s. Input that is not finite, or an empty range, returns all zeros.
    /// </summary>
    internal static (double Start, double Interval, int Count) VisibleTicks(
        double left,
        double right,
        double pixelsPerSecond,
        double minimumSpacing = 80)
    {
        if (!double.IsFinite(left) || !double.IsFinite(right)
            || !double.IsFinite(pixelsPerSecond) || right <= left || pixelsPerSecond <= 0)
            return default;

        ReadOnlySpan<double> intervals = [0.05, 0.1, 0.2, 0.25, 0.5, 1, 2, 5, 10, 20, 30, 60, 120, 300, 600];
        var interval = intervals[^1];
        foreach (var candidate in intervals)
            if (candidate >= minimumSpacing / pixelsPerSecond)
            {
                interval = candidate;
                break;
            }
        // Negative pixel positions clamp to zero, so ticks never start before time zero. For
        // example, left 250 and right 650 at 100 px/s with a 1 s interval give a start of 2 s and
        // five ticks.
        var first = Math.Floor(Math.Max(0, left) / pixelsPerSecond / interval);
        var last = Math.Floor(Math.Max(0, right) / pixelsPerSecond / interval);

        return (first * interval, interval, checked((int)(last - first + 1)));
    }

    /// <summary>
    /// Spreads the drag delta and the snap step over every cycle. With RepeatCount 2 and
    /// AutoReverse, a 400 ms drag with a 100 ms snap becomes 100 ms and 25 ms per cycle. The result
    /// is at least 50 ms and at most MaxTiming.
    /// </summary>
    internal static TimeSpan ResizeDuration(
        TimeSpan original, double deltaMs, double snapMs, AnimationTimingOptions timing)
    {
        var perCycleDeltaMs = deltaMs / timing.RepeatCount /
            (timing.AutoReverse ? 2 : 1);
        var perCycleSnapMs = snapMs / timing.RepeatCount /
            (timing.AutoReverse ? 2 : 1);
        var milliseconds = Math.Max(
            50,
            original.TotalMilliseconds + perCycleDeltaMs);
        // Snapping is skipped when the raw value is already past MaxTiming or when the snap step
        // per cycle is not a positive finite number.
        if (milliseconds <= AnimationEntry.MaxTiming.TotalMilliseconds
            && double.IsFinite(perCycleSnapMs) && perCycleSnapMs > 0)
        {
            var snapped = Math.Round(milliseconds / perCycleSnapMs) * perCycleSnapMs;
            if (double.IsFinite(snapped))
                milliseconds = snapped;
        }
        return TimeSpan.FromMilliseconds(Math.Clamp(
            milliseconds, 0, AnimationEntry.MaxTiming.TotalMilliseconds));
    }

    /// <summary>
    /// Converts an absolute time in seconds to a time inside the clip and clamps times before the
    /// clip to zero. For example, 2.37 s with the clip starting at 2 s and a 50 ms snap gives 350
    /// ms. Values too large for a TimeSpan become MaxValue.
    /// </summary>
    internal static TimeSpan LocalKeyTime(
        double absoluteSeconds, TimeSpan clipStart, double snapMs = 0)
    {
        var value = Math.Max(0, (absoluteSeconds - clipStart.TotalSeconds) * 1000);
        if (snapMs > 0) value = Math.Round(value / snapMs) * snapMs;
        return value < TimeSpan.MaxValue.TotalMilliseconds
            ? TimeSpan.FromMilliseconds(value) : TimeSpan.MaxValue;
    }

    public static AnimationPhaseLayout Phases(AnimationSchedule schedule)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        return new(schedule.EntryDuration, schedule.EmphasisDuration,
            schedule.ExitDuration);
    }

    /// <summary>
    /// Interactive sequences are placed without a phase offset, so the visible span is the longer
    /// of the phase total and the longest sequence.
    /// </summary>
    public static TimeSpan VisibleDuration(AnimationSchedule schedule)
    {
        var duration = Phases(schedule).Total;
        foreach (var sequence in schedule.InteractiveById.Values)
            if (sequence.Duration > duration) duration = sequence.Duration;
        return duration;
    }

    public static bool TryGetClip(
        AnimationSchedule schedule,
        AnimationEntry entry,
        out AnimationClip clip)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        ArgumentNullException.ThrowIfNull(entry);
        // An entry with an interaction is looked up by reference only in its own sequence. It gets
        // no phase offset and never waits for a click. If the sequence or the entry is not found,
        // the method returns false.
        if (entry.Interaction is { } interaction)
        {
            if (schedule.InteractiveById.TryGetValue(interaction.SequenceId, out var sequence))
            {
                foreach (var timed in sequence.Entries)
                    if (ReferenceEquals(timed.Entry, entry))
                    {
                        clip = new(
                            timed.StartTime + entry.Delay,
                            timed.EndTime, false);
                        return true;
                    }
            }
            clip = default;
            return false;
        }

        var phases = Phases(schedule);
        var kind = entry.EffectiveKind;
        // Any kind other than Entry or Emphasis searches the exit list.
        var entries = kind switch
        {
            AnimationPresetKind.Entry => schedule.Entry,
            AnimationPresetKind.Emphasis => schedule.Emphasis,
            _ => schedule.Exit
        };
        foreach (var timed in entries)
            if (ReferenceEquals(timed.Entry, entry))
            {
                var offset = phases.OffsetOf(kind);
                var start = offset + timed.StartTime + entry.Delay;
                var end = offset + timed.EndTime;
                // Delay moves only the start, so a long delay could put the end before the start.
                // The end is then raised to the start, which gives a clip of zero length.
                clip = new(start, end < start ? start : end,
                    entry.Trigger == AnimationTrigger.WithClick);
                return true;
            }
        clip = default;
        return false;
    }

    /// <summary>Resolve a timeline playhead for the selected animation phase.</summary>
    public static TimeSpan PlayheadTime(
        AnimationPhaseLayout phases,
        AnimationPhase phase,
        TimeSpan phaseTime)
    {
        static TimeSpan Clamp(TimeSpan value, TimeSpan max) =>
            value < TimeSpan.Zero ? TimeSpan.Zero
            : value > max ? max : value;

        // Time inside a phase is clamped to that phase's duration before its offset is added.
        // EntryKeyFrame is pinned to the end of the entry phase, and any other phase maps to zero.
        return phase switch
        {
            AnimationPhase.Entry => Clamp(phaseTime, phases.EntryDuration),
            AnimationPhase.EntryKeyFrame => phases.EntryDuration,
            AnimationPhase.Emphasis =>
                phases.EmphasisOffset + Clamp(phaseTime, phases.EmphasisDuration),
            AnimationPhase.Exit => phases.ExitOffset +
                Clamp(phaseTime, phases.ExitDuration),
            _ => TimeSpan.Zero
        };
    }
}
