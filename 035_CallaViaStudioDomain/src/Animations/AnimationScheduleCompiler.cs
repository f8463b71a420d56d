/*
 * Lays out start and end times for a chain of animation entries by solving their triggers as a
 * dependency graph. Entry i is node i, and node n + i holds the latest end time among entries 0 to
 * i. Kahn's algorithm visits every parent before its children, so BuildSchedule always sees its
 * parent's result. Entries that fail a check get one diagnostic and are left out of the returned
 * array.
 */
using System.Collections.Immutable;

namespace CallaVia.Studio.Domain.Animations;

internal static class AnimationScheduleCompiler
{
    internal static ImmutableArray<EntrySchedule> BuildPhase(
        IReadOnlyList<AnimationEntry> chain, ImmutableArray<AnimationScheduleDiagnostic>.Builder diagnostics,
        TimeSpan? scheduleEndLimit = null, bool excludeInteractive = false, IReadOnlySet<string>? duplicateIds = null)
    {
        if (chain.Count == 0) { return ImmutableArray<EntrySchedule>.Empty; }
        // Indices below n are entries and indices n to 2n - 1 are running-maximum nodes; remaining
        // counts each node's unresolved parents.
        int n = chain.Count; var dependents = new List<int>[n * 2]; var remaining = new int[n * 2];
        var dependencies = new int[n]; var clicks = new int[n]; var invalid = new bool[n];
        var queued = new bool[n * 2]; var schedules = new EntrySchedule?[n]; var prefixEnd = new TimeSpan[n];
        var idToIndex = new Dictionary<string, int>(n, StringComparer.Ordinal); var orderToIndex = new Dictionary<int, int>(n);
        var duplicates = new HashSet<string>(StringComparer.Ordinal);
        // For a repeated Id the first index wins the lookup, and for a repeated Order the last one
        // wins.
        for (int i = 0; i < n; i++) { if (!idToIndex.TryAdd(chain[i].Id, i)) { duplicates.Add(chain[i].Id); } orderToIndex[chain[i].Order] = i; }
        int click = 0;
        for (int i = 0; i < n; i++)
        {
            AnimationEntry entry = chain[i]; int dependency = -1;
            bool propertyReference = entry.PlaybackMode == AnimationPlaybackMode.PropertySequence;
            if (entry.IsPropertyAnimation && IsInvalidDuplicate(entry.Id)) { Invalidate(i, "ANIM_DUPLICATE_ID"); }
            if (excludeInteractive && entry.Trigger == AnimationTrigger.OnClickAdvance) { Invalidate(i, "ANIM_INTERACTIVE_ADVANCE"); }
            switch (entry.Trigger)
            {
                case AnimationTrigger.OnClickAdvance:
                    // A sequenced click waits on node n + i - 1, so it starts after every earlier
                    // entry ends; otherwise it follows only entry i - 1.
                    clicks[i] = ++click; if (i > 0) { dependency = entry.IsSequence ? n + i - 1 : i - 1; }
                    break;
                case AnimationTrigger.AfterPrevious:
                case AnimationTrigger.WithPrevious: dependency = i - 1; break;
                case AnimationTrigger.WithAnimation:
                case AnimationTrigger.AfterAnimation:
                    // Only property-sequence entries resolve by Id, and they may point forward or
                    // at themselves, which can form a cycle. Order references must point to an
                    // earlier order and index; otherwise dependency stays -1 and the entry starts
                    // at zero.
                    if (propertyReference)
                    {
                        string? referenceId = entry.ReferenceEntryId;
                        if (referenceId is null || IsInvalidDuplicate(referenceId) || !idToIndex.TryGetValue(referenceId, out dependency))
                        {
                            dependency = -1; Invalidate(i, "ANIM_REFERENCE_MISSING");
                        }
                    }
                    else if (entry.TriggerRefOrder is int refOrder && refOrder > 0 && refOrder < entry.Order
                        && orderToIndex.TryGetValue(refOrder, out int refIndex) && refIndex < i) { dependency = refIndex; }
                    break;
            }
            // Prefix node n + i waits on entry i and on prefix node n + i - 1.
            dependencies[i] = dependency; if (dependency >= 0) { AddEdge(i, dependency); } AddEdge(n + i, i);
            if (i > 0) { AddEdge(n + i, n + i - 1); }
        }
        var queue = new Queue<int>(n * 2);
        for (int i = 0; i < remaining.Length; i++) { if (remaining[i] == 0) { queue.Enqueue(i); } }
        while (queue.TryDequeue(out int node))
        {
            queued[node] = true;
            // A prefix node keeps the larger of the previous prefix end and this entry's end, and
            // a skipped entry counts as zero. For example, if entry 0 ends at 2s and entry 1 ends
            // at 1s, prefixEnd[1] is 2s.
            if (node >= n) { int prefix = node - n; var previous = prefix == 0 ? TimeSpan.Zero : prefixEnd[prefix - 1]; var end = schedules[prefix]?.EndTime ?? TimeSpan.Zero; prefixEnd[prefix] = end > previous ? end : previous; }
            else { BuildSchedule(node); }
            if (dependents[node] is { } children) { foreach (int child in children) { if (--remaining[child] == 0) { queue.Enqueue(child); } } }
        }
        var builder = ImmutableArray.CreateBuilder<EntrySchedule>(n);
        // A node that was never dequeued lies on a cycle or waits on one.
        for (int i = 0; i < n; i++) { if (!queued[i]) { Invalidate(i, "ANIM_TRIGGER_CYCLE"); } if (schedules[i] is { } value) { builder.Add(value); } }
        return builder.ToImmutable();

        void AddEdge(int child, int parent) { (dependents[parent] ??= []).Add(child); remaining[child]++; }
        // At most one diagnostic is reported per entry, so later codes for the same index are
        // dropped.
        void Invalidate(int index, string code) { if (invalid[index]) { return; } invalid[index] = true; diagnostics.Add(new(chain[index].Id, code)); }
        bool IsInvalidDuplicate(string id) => duplicates.Contains(id) || duplicateIds?.Contains(id) == true;
        void BuildSchedule(int index)
        {
            if (invalid[index]) { return; }
            AnimationEntry entry = chain[index]; int dependency = dependencies[index];
            EntrySchedule? parent = dependency is >= 0 && dependency < n ? schedules[dependency] : null;
            // A parent that was invalidated has no schedule, so the child is dropped too;
            // dependencies on prefix nodes are exempt from this check.
            if (dependency is >= 0 && dependency < n && parent is null) { Invalidate(index, "ANIM_DEPENDENCY_DISABLED"); return; }
            // With triggers start when the parent starts and After triggers when it ends; a click
            // that depends on a prefix node starts at that running maximum.
            TimeSpan baseTime = entry.Trigger switch
            {
                AnimationTrigger.WithPrevious or AnimationTrigger.WithAnimation => parent?.StartTime ?? TimeSpan.Zero,
                AnimationTrigger.AfterPrevious or AnimationTrigger.AfterAnimation => parent?.EndTime ?? TimeSpan.Zero,
                AnimationTrigger.OnClickAdvance => dependency >= n ? prefixEnd[dependency - n] : parent?.EndTime ?? TimeSpan.Zero,
                _ => TimeSpan.Zero
            };
            // The active length is the larger of LastKeyTime and Duration, replaced by the
            // compiled plan's active duration for property sequences.
            var last = entry.LastKeyTime > entry.Duration ? entry.LastKeyTime : entry.Duration;
            AnimationTimingPlan? timingPlan = null;
            TimeSpan end;
            try
            {
                if (entry.PlaybackMode == AnimationPlaybackMode.PropertySequence)
                {
                    timingPlan = AnimationTimingPlan.Compile(last, entry.Timing);
                    last = timingPlan.Value.ActiveDuration;
                }
                // checked makes an overflowing sum throw, and the catch reports it with the same
                // code used for exceeding scheduleEndLimit.
                end = checked(baseTime + entry.Delay + last);
                if (scheduleEndLimit is { } limit && end > limit) { Invalidate(index, "ANIM_TIMING_OVERFLOW"); return; }
            }
            catch (OverflowException) { Invalidate(index, "ANIM_TIMING_OVERFLOW"); return; }
            // Click entries take their own click number; other entries inherit the parent's, or 0
            // when they have no parent.
            schedules[index] = new(entry, baseTime, end, entry.Trigger == AnimationTrigger.OnClickAdvance,
                entry.AnchorBounds,
                entry.Trigger == AnimationTrigger.OnClickAdvance
                    ? clicks[index]
                    : parent?.ClickOrdinal ?? 0)
                { CapturedEntry = entry.IsPropertyAnimation ? entry.CaptureForPlayback() : null, TimingPlan = timingPlan };
        }
    }
}
