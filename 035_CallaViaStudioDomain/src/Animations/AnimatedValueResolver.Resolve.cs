namespace CallaVia.Studio.Domain.Animations;

using System.Collections.Frozen;
using System.Collections.Immutable;

public static partial class AnimatedValueResolver
{
    /// <summary>
    /// Folds every contribution for one element property: lifecycle entries of the phase buckets,
    /// then property sequences (which override), then running interactive sequences.
    /// </summary>
    private static T GetByIdInternal<T>(
        string elementId,
        AnimationPhase phase,
        string propertyPath,
        T baseValue,
        TimeSpan clockTime,
        AnimationSchedule schedule,
        out bool contributed,
        out bool propertyOverride,
        BoundsEvaluation? spatial = null,
        TimeSpan? interactionTime = null)
    {
        contributed = false;
        propertyOverride = false;
        var bag = new PropertyBag<T> { path = propertyPath, baseValue = baseValue, spatial = spatial };
        var value = baseValue;
        if (phase is not (AnimationPhase.None or AnimationPhase.Export))
        {
            value = ResolveLifecycle(schedule.EntryByElement, AnimationPhase.Entry, elementId, phase, clockTime, value, ref bag, ref contributed);
            value = ResolveLifecycle(schedule.EmphasisByElement, AnimationPhase.Emphasis, elementId, phase, clockTime, value, ref bag, ref contributed);
            value = ResolveLifecycle(schedule.ExitByElement, AnimationPhase.Exit, elementId, phase, clockTime, value, ref bag, ref contributed);
            // Outside the entry phase, sequences stay where the saved sequence cursor left them.
            var useSavedCursor = phase != AnimationPhase.Entry;
            var sequenceTime = useSavedCursor && schedule.PlaybackState?.SequencePosition is { } saved ? saved : clockTime;
            value = ResolvePropertySequence(elementId, propertyPath, baseValue, value, sequenceTime, schedule,
                useSavedCursor, spatial, ref contributed, ref propertyOverride);
        }

        if (interactionTime is { } interaction &&
            schedule.PlaybackState?.InteractiveRuns is { IsEmpty: false } runs &&
            schedule.InteractiveByElement.TryGetValue(elementId, out var sequences))
        {
            // Later activations win over earlier ones.
            foreach (var (sequence, run) in sequences
                         .Where(sequence => runs.ContainsKey(sequence.Id))
                         .Select(sequence => (sequence, Run: runs[sequence.Id]))
                         .OrderBy(pair => pair.Run.ActivationOrder))
            {
                if (sequence.ByElement.TryGetValue(elementId, out var entries) &&
                    TryResolvePropertyAnimation(entries, propertyPath, baseValue, interaction - run.StartedAt,
                        int.MaxValue, spatial, AnimationPlaybackMode.PropertySequence, out var interactive))
                {
                    value = interactive;
                    contributed = true;
                    propertyOverride = true;
                }
            }
        }

        return value;
    }

    /// <summary>
    /// Lifecycle entries of one phase bucket. An entry bucket shows its start pose before its
    /// window and, once past it, only entries that park (click steps and full-state sequences)
    /// keep their end pose; the others end on the authored value. Exit entries hold their end
    /// pose for the rest of the exit phase; emphasis entries act only inside their window.
    /// </summary>
    private static T ResolveLifecycle<T>(
        FrozenDictionary<string, ImmutableArray<EntrySchedule>> byElement,
        AnimationPhase bucket,
        string elementId,
        AnimationPhase phase,
        TimeSpan clockTime,
        T value,
        ref PropertyBag<T> bag,
        ref bool contributed)
    {
        if (!byElement.TryGetValue(elementId, out var entries))
        {
            return value;
        }

        var bucketActive = phase == bucket;
        var bucketDone = bucket == AnimationPhase.Entry && !bucketActive;
        if (!bucketActive && !bucketDone)
        {
            return value;
        }

        foreach (var item in entries)
        {
            var entry = item.PlaybackEntry;
            if (entry.PlaybackMode == AnimationPlaybackMode.PropertySequence ||
                entry.GetTimeline<T>(bag.path) is not { IsEmpty: false } timeline)
            {
                continue;
            }

            var start = item.StartTime + entry.Delay;
            TimeSpan sample;
            if (bucketActive && clockTime < start)
            {
                if (bucket != AnimationPhase.Entry) continue;
                sample = TimeSpan.Zero;
            }
            else if (bucketActive && clockTime < item.EndTime)
            {
                sample = clockTime - start;
            }
            else
            {
                var holds = bucket switch
                {
                    AnimationPhase.Entry => item.ParksHere || entry.PlaybackMode == AnimationPlaybackMode.Sequence,
                    AnimationPhase.Exit => true,
                    _ => false
                };
                if (!holds) continue;
                sample = item.EndTime - start;
            }

            var contribution = BoundsOverlay(timeline.Evaluate(sample, bag.baseValue), timeline, item, ref bag);
            value = AnimationCompose.Combine(value, contribution, bag.baseValue);
            contributed = true;
        }

        return value;
    }

    /// <summary>
    /// Resolves the entries of <paramref name="mode"/> released up to <paramref name="ordinal"/>
    /// that have begun by <paramref name="time"/>. An entry past its active duration keeps its
    /// value only with a Hold fill, Reverse returns it to its start, Transient drops it.
    /// </summary>
    private static bool TryResolvePropertyAnimation<T>(
        ImmutableArray<EntrySchedule> entries,
        string path,
        T baseValue,
        TimeSpan time,
        int ordinal,
        BoundsEvaluation? spatial,
        AnimationPlaybackMode mode,
        out T value)
    {
        var bag = new PropertyBag<T> { path = path, baseValue = baseValue, spatial = spatial };
        value = baseValue;
        var found = false;
        foreach (var item in entries)
        {
            var entry = item.PlaybackEntry;
            if (entry.PlaybackMode != mode || item.ClickOrdinal > ordinal ||
                entry.GetTimeline<T>(path) is not { IsEmpty: false } timeline)
            {
                continue;
            }

            var start = item.StartTime + entry.Delay;
            if (time < start)
            {
                continue;
            }

            var elapsed = time - start;
            var sample = elapsed;
            if (item.TimingPlan is { } plan)
            {
                if (elapsed > plan.ActiveDuration && plan.Fill != AnimationFillMode.Hold)
                {
                    if (plan.Fill != AnimationFillMode.Reverse) continue;
                    elapsed = TimeSpan.Zero;
                }
                sample = plan.Sample(elapsed);
            }

            var contribution = BoundsOverlay(timeline.Evaluate(sample, baseValue), timeline, item, ref bag);
            value = AnimationCompose.Combine(value, contribution, baseValue);
            found = true;
        }

        return found;
    }
}
