/*
 * Holds a master timeline's triggers, duration and auto-loop flag so they can be written back
 * later. A snapshot is built either from a live timeline or from direct values, and Restore sets
 * all three on the target timeline.
 */
using System;
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Domain.Snapshots;

/// <summary>Captured master timeline state.</summary>
public sealed class MasterTimelineSnapshot
{
    /// <summary>
    /// Stored as an immutable array, so later edits to the live trigger list cannot change the
    /// captured list itself.
    /// </summary>
    public ImmutableArray<MasterTrigger> Triggers { get; }
    public TimeSpan Duration { get; }
    public bool AutoLoop { get; }

    /// <summary>Capture snapshot from the given master timeline.</summary>
    public MasterTimelineSnapshot(SceneMasterTimeline master)
    {
        if (master is null) throw new ArgumentNullException(nameof(master));
        Triggers = master.Triggers;
        Duration = master.Duration;
        AutoLoop = master.AutoLoop;
    }

    /// <summary>Direct value constructor.</summary>
    public MasterTimelineSnapshot(ImmutableArray<MasterTrigger> triggers,
                                   TimeSpan duration, bool autoLoop)
    {
        // A default array becomes empty, so Restore never hands an uninitialized array to
        // ReplaceAll.
        Triggers = triggers.IsDefault ? ImmutableArray<MasterTrigger>.Empty : triggers;
        Duration = duration;
        AutoLoop = autoLoop;
    }

    /// <summary>Restore onto the given timeline.</summary>
    public void Restore(SceneMasterTimeline master)
    {
        if (master is null) throw new ArgumentNullException(nameof(master));
        // Replaces the whole trigger set rather than merging with triggers already on the
        // timeline.
        master.ReplaceAll(Triggers);
        master.Duration = Duration;
        master.AutoLoop = AutoLoop;
    }
}
