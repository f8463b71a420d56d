/*
 * Holds a scene's ordered list of animation entries and a master trigger timeline, and keeps a
 * derived AnimationSchedule in step with them. Every list change goes through PublishEntries. It
 * builds the new list, swaps it in without notifications and moves property-change subscriptions
 * to the new entries. It then renumbers orders, optionally remaps trigger references and rebuilds
 * the schedule, and only then raises one collection-change notification. Timing-related property
 * changes on entries also trigger a rebuild through InvalidateSchedule. While any
 * DeferScheduleUpdates scope is open, rebuilds only set a pending flag, and the last scope to
 * close performs a single rebuild.
 */
using System.ComponentModel;
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Animations.Presets;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Threading;
using System;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Animations;

public sealed class SceneAnimationStore
{
    /// <summary>
    /// Each published list change adds versionDelta to this counter: 1 by default, or the number of
    /// added entries for AddEntries. It is read through Version with Interlocked.
    /// </summary>
    private long _version;
    /// <summary>
    /// Optional provider of the scene's elements, consulted only when rebuilding a schedule that
    /// contains at least one interaction entry.
    /// </summary>
    private readonly Func<IReadOnlyList<SceneElement>>? _sourceElements;
    /// <summary>
    /// Nesting count of open DeferScheduleUpdates scopes; while it is above zero, schedule rebuilds
    /// wait.
    /// </summary>
    private int _scheduleUpdateDepth;
    /// <summary>
    /// Set when InvalidateSchedule is called while deferred, so the scope that brings the depth
    /// back to zero knows a rebuild is owed.
    /// </summary>
    private bool _scheduleUpdatePending;

    public SceneAnimationStore()
        : this(null)
    {
    }

    public SceneAnimationStore(Func<IReadOnlyList<SceneElement>>? sourceElements)
    {
        _sourceElements = sourceElements;
    }

    private readonly SceneMasterTimeline _master = new();

    private readonly RangeObservableCollection<AnimationEntry> _entries = [];
    public System.Collections.ObjectModel.ObservableCollection<AnimationEntry> Entries => _entries;

    public bool IsScheduleUpdateDeferred => _scheduleUpdateDepth != 0;

    /// <summary>
    /// Each call must be matched by disposing the returned scope. Scopes nest, and only the
    /// outermost one's disposal runs a pending rebuild.
    /// </summary>
    public IDisposable DeferScheduleUpdates()
    {
        _scheduleUpdateDepth++;
        return new ScheduleUpdateScope(this);
    }

    /// <summary>
    /// Keeps the current schedule and swaps only its playback state. A non-null state with a lower
    /// Generation than the current one is ignored, so a stale update cannot overwrite a newer one.
    /// An equal generation or a null state is accepted.
    /// </summary>
    public void SetPlaybackState(AnimationPlaybackState state)
    {
        AnimationSchedule current = Schedule;
        if (state is not null &&
            current.PlaybackState is { } existing &&
            state.Generation < existing.Generation)
        {
            return;
        }

        Volatile.Write(ref _schedule, current.WithPlaybackState(state));
    }

    private AnimationSchedule _schedule = AnimationSchedule.Empty;

    public AnimationSchedule Schedule => Volatile.Read(in _schedule);

    public event Action? ScheduleInvalidated;

    private sealed class ScheduleUpdateScope(SceneAnimationStore owner) : IDisposable
    {
        private SceneAnimationStore? _owner = owner;

        public void Dispose()
        {
            // Exchanging the owner for null makes Dispose idempotent: a second call finds null and
            // returns, so the depth drops once per scope.
            if (Interlocked.Exchange(ref _owner, null) is not { } owner)
            {
                return;
            }

            // Only the scope that brings the depth to zero rebuilds, and only if an invalidation
            // was skipped meanwhile; the flag is cleared before the rebuild runs.
            if (--owner._scheduleUpdateDepth is 0 &&
                owner._scheduleUpdatePending)
            {
                owner._scheduleUpdatePending = false;
                owner.InvalidateSchedule();
            }
        }
    }

    /// <summary>
    /// Rebuilds the schedule from the current entries, or only records that a rebuild is owed while
    /// deferred. Either way the old schedule's playback state is carried into the new one, and
    /// ScheduleInvalidated is raised after the new schedule is written.
    /// </summary>
    public void InvalidateSchedule()
    {
        if (_scheduleUpdateDepth > 0)
        {
            _scheduleUpdatePending = true;
            return;
        }

        if (Entries.Count == 0)
        {
            Volatile.Write(ref _schedule, AnimationSchedule.Empty.WithPlaybackState(Schedule.PlaybackState));
        }
        else
        {
            // Copies the entries into an array so Build works on a fixed snapshot.
            AnimationEntry[] snapshot = new AnimationEntry[Entries.Count];
            Entries.CopyTo(snapshot, 0);
            HashSet<string>? validTargets = null;
            HashSet<string>? duplicateTargets = null;
            // Both target sets stay null for Build unless an element provider exists and some
            // entry has an interaction. An element id seen twice lands in both sets: ids a, b, a
            // give valid {a, b} and duplicate {a}.
            if (_sourceElements is not null &&
                snapshot.Any(entry => entry.Interaction is not null))
            {
                validTargets = new HashSet<string>(StringComparer.Ordinal);
                duplicateTargets = new HashSet<string>(StringComparer.Ordinal);
                foreach (SceneElement element in _sourceElements())
                {
                    if (!validTargets.Add(element.Id))
                    {
                        duplicateTargets.Add(element.Id);
                    }
                }
            }

            AnimationSchedule next = AnimationSchedule.Build(
                snapshot,
                static entry => entry.EffectiveKind,
                validTargets,
                duplicateTargets).WithPlaybackState(Schedule.PlaybackState);
            Volatile.Write(ref _schedule, next);
        }

        ContentNotificationDispatch.Publish(ScheduleInvalidated);
    }

    private void SubscribeEntry(AnimationEntry entry)
    {
        entry.PropertyChanged += OnEntryPropertyChanged;
    }

    private void UnsubscribeEntry(AnimationEntry entry)
    {
        entry.PropertyChanged -= OnEntryPropertyChanged;
    }

    /// <summary>
    /// Only these properties trigger a rebuild; any other property change on an entry leaves the
    /// schedule as it is.
    /// </summary>
    private void OnEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AnimationEntry.PresetId):
            case nameof(AnimationEntry.Duration):
            case nameof(AnimationEntry.FolderId):
            case nameof(AnimationEntry.Delay):
            case nameof(AnimationEntry.Order):
            case nameof(AnimationEntry.Trigger):
            case nameof(AnimationEntry.TriggerRefOrder):
            case nameof(AnimationEntry.ReferenceEntryId):
            case nameof(AnimationEntry.Timing):
            case nameof(AnimationEntry.Interaction):
            case nameof(AnimationEntry.FolderName):
            case nameof(AnimationEntry.EasingOverride):
            case nameof(AnimationEntry.AnchorBounds):
                InvalidateSchedule();
                break;
        }
    }

    /// <summary>
    /// The event index is evaluated before the swap, so it is the old count, which is exactly where
    /// the new entry lands: with three entries it is 3.
    /// </summary>
    public AnimationEntry AddEntry(AnimationEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var current = Entries;
        int i = 0;
        AnimationEntry[] snapshot = new AnimationEntry[1 + current.Count];
        foreach (AnimationEntry existing in current)
        {
            snapshot[i] = existing;
            i++;
        }
        snapshot[i] = entry;
        PublishEntries(
            new ListSnapshot<AnimationEntry>(snapshot),
            new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Add,
                entry,
                Entries.Count));
        return entry;
    }

    /// <summary>
    /// Appends everything in one publish with a single Reset notification instead of one Add per
    /// entry, and bumps the version by the number of entries added.
    /// </summary>
    internal void AddEntries(IReadOnlyList<AnimationEntry> entries)
    {
        var current = Entries;
        var added = entries;
        int i = 0;
        AnimationEntry[] snapshot = new AnimationEntry[current.Count + added.Count];
        AnimationEntry item;
        foreach (AnimationEntry existing in current)
        {
            item = existing;
            snapshot[i] = item;
            i++;
        }
        foreach (AnimationEntry added1 in added)
        {
            item = added1;
            snapshot[i] = item;
            i++;
        }
        PublishEntries(
            new ListSnapshot<AnimationEntry>(snapshot),
            new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset),
            versionDelta: entries.Count);
    }

    /// <summary>
    /// index may equal Count, which appends. Inserting shifts later positions, so trigger
    /// references are remapped.
    /// </summary>
    public AnimationEntry InsertEntry(int index, AnimationEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (index < 0 || index > Entries.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        List<AnimationEntry> after = [.. Entries];
        after.Insert(index, entry);
        PublishEntries(
            after,
            new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, entry, index),
            fixReferences: true);
        return entry;
    }

    /// <summary>
    /// Swaps an entry for another object with the same Id and ElementId at the same position;
    /// passing the same object returns without publishing. Positions don't change, so trigger
    /// references aren't remapped.
    /// </summary>
    public void ReplaceEntry(AnimationEntry previous, AnimationEntry replacement)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(replacement);
        int index = Entries.IndexOf(previous);
        if (index < 0)
        {
            throw new InvalidOperationException("The entry no longer belongs to this store.");
        }

        if (!string.Equals(previous.Id, replacement.Id, StringComparison.Ordinal) ||
            !string.Equals(previous.ElementId, replacement.ElementId, StringComparison.Ordinal))
        {
            throw new ArgumentException("Replacement must preserve entry and element identity.", nameof(replacement));
        }

        if (ReferenceEquals(previous, replacement))
        {
            return;
        }

        AnimationEntry[] after = [.. Entries];
        after[index] = replacement;
        PublishEntries(
            after,
            new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Replace,
                replacement,
                previous,
                index));
    }

    /// <summary>
    /// Returns false for null or for an entry not in the store. Removing shifts later positions,
    /// and a trigger reference to the removed entry becomes null during remapping.
    /// </summary>
    public bool RemoveEntry(AnimationEntry entry)
    {
        if (entry is null) return false;
        int idx = Entries.IndexOf(entry);
        if (idx < 0) return false;
        List<AnimationEntry> after = [.. Entries];
        after.RemoveAt(idx);
        PublishEntries(
            after,
            new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, entry, idx),
            fixReferences: true);
        return true;
    }

    /// <summary>
    /// Out-of-range indices or an equal pair are ignored silently. The item is removed first, then
    /// inserted at toIndex in the shortened list: moving 0 to 2 in A,B,C gives B,C,A.
    /// </summary>
    public void MoveEntry(int fromIndex, int toIndex)
    {
        if (fromIndex < 0 || fromIndex >= Entries.Count) return;
        if (toIndex < 0 || toIndex >= Entries.Count) return;
        if (fromIndex == toIndex) return;

        List<AnimationEntry> after = [.. Entries];
        AnimationEntry item = after[fromIndex];
        after.RemoveAt(fromIndex);
        after.Insert(toIndex, item);
        PublishEntries(
            after,
            new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, item, toIndex, fromIndex),
            fixReferences: true);
    }

    /// <summary>
    /// Nulls in the new list are rejected before anything changes. The trigger reference map is
    /// taken before the swap because it depends on the old positions.
    /// </summary>
    private void PublishEntries(
        IReadOnlyList<AnimationEntry> after,
        NotifyCollectionChangedEventArgs args,
        bool fixReferences = false,
        bool clearMaster = false,
        int versionDelta = 1)
    {
        using var _ = _entries.BlockMutations();
        foreach (AnimationEntry candidate in after)
        {
            ArgumentNullException.ThrowIfNull(candidate, "entry");
        }
        AnimationEntry[] before = [.. Entries];
        Dictionary<string, string?>? refMap = fixReferences
            ? SnapshotTriggerRefs()
            : null;

        var dispatch = new ContentNotificationDispatch();
        // While this deferral is open, the InvalidateSchedule call below only sets the pending
        // flag. So does any entry property change raised by renumbering or remapping. The single
        // rebuild runs when the scope is disposed in finally.
        IDisposable scheduleDeferral = DeferScheduleUpdates();
        try
        {
            _entries.ReplaceItemsSilently(after);
            // All old entries are unsubscribed before all new ones are subscribed, so an entry
            // present in both lists ends with exactly one handler.
            foreach (AnimationEntry entry in before)
            {
                UnsubscribeEntry(entry);
            }
            foreach (AnimationEntry entry in after)
            {
                SubscribeEntry(entry);
            }
            Interlocked.Add(ref _version, versionDelta);
            // Renumbering and remapping record setter failures in dispatch instead of throwing, so
            // the swap still completes and is announced.
            RenumberEntries(ref dispatch);
            if (refMap is not null)
            {
                FixupTriggerRefs(refMap, ref dispatch);
            }

            if (clearMaster)
            {
                _master.Clear();
            }

            InvalidateSchedule();
        }
        finally
        {
            // A failure in the deferred rebuild is also recorded. It surfaces from ThrowIfFailed
            // only after the collection change is published.
            try
            {
                scheduleDeferral.Dispose();
            }
            catch (Exception ex)
            {
                dispatch.Record(ex);
            }
        }

        // The second argument tells whether Count changed.
        _entries.PublishContentChange(args, before.Length != after.Count, ref dispatch);
        dispatch.ThrowIfFailed();
    }

    /// <summary>
    /// Maps each entry Id to the Id of the entry its TriggerRefOrder points at (a 1-based
    /// position), or to null when the order is unset or out of range. With A,B,C and
    /// C.TriggerRefOrder = 2, C maps to B.
    /// </summary>
    private Dictionary<string, string?> SnapshotTriggerRefs()
    {
        Dictionary<string, string?> refIds = new(Entries.Count, StringComparer.Ordinal);
        for (int i = 0; i < Entries.Count; i++)
        {
            AnimationEntry entry = Entries[i];
            if (entry.TriggerRefOrder is { } order &&
                order >= 1 && order <= Entries.Count)
            {
                refIds[entry.Id] = Entries[order - 1].Id;
            }
            else
            {
                refIds[entry.Id] = null;
            }
        }

        return refIds;
    }

    /// <summary>
    /// Turns the saved Ids back into Order values after renumbering. Continuing the example: after
    /// moving B to the front the list is B,A,C, and B's order is 1, so C.TriggerRefOrder becomes 1.
    /// If B was removed instead, it becomes null. Entries mapped to null are left untouched.
    /// </summary>
    private void FixupTriggerRefs(
        Dictionary<string, string?> refMap,
        ref ContentNotificationDispatch dispatch)
    {
        Dictionary<string, int> orderById = new(Entries.Count, StringComparer.Ordinal);
        for (int i = 0; i < Entries.Count; i++)
        {
            orderById[Entries[i].Id] = Entries[i].Order;
        }

        for (int i = 0; i < Entries.Count; i++)
        {
            AnimationEntry entry = Entries[i];
            if (refMap.TryGetValue(entry.Id, out string? refEntryId) &&
                refEntryId is not null)
            {
                try
                {
                    entry.TriggerRefOrder = orderById.TryGetValue(refEntryId, out int refOrder)
                        ? refOrder
                        : null;
                }
                catch (Exception ex)
                {
                    dispatch.Record(ex);
                }
            }
        }
    }

    /// <summary>
    /// order is 1-based, matching the numbering set by RenumberEntries; an out-of-range order
    /// returns null.
    /// </summary>
    public AnimationEntry? GetEntryByOrder(int order)
    {
        if (order < 1 || order > Entries.Count) return null;
        return Entries[order - 1];
    }

    /// <summary>
    /// Sets each entry's Order to its 1-based position during every publish.
    /// </summary>
    private void RenumberEntries(ref ContentNotificationDispatch dispatch)
    {
        for (int i = 0; i < Entries.Count; i++)
        {
            try
            {
                Entries[i].SetOrder(i + 1);
            }
            catch (Exception ex)
            {
                dispatch.Record(ex);
            }
        }
    }

    public SceneMasterTimeline Master => _master;

    public long Version => Interlocked.Read(ref _version);

    /// <summary>
    /// Empties the entry list and also clears the master timeline, so IsEmpty becomes true.
    /// </summary>
    public void Clear()
    {
        PublishEntries(
            [],
            new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset),
            clearMaster: true);
    }

    public bool IsEmpty => Entries.Count == 0 && _master.IsEmpty;

    /// <summary>
    /// Returns the latest of the schedule's entry, exit and emphasis durations and the time of
    /// every master trigger.
    /// </summary>
    public TimeSpan ComputeTotalDuration()
    {
        TimeSpan entryEnd = ComputeEntryDuration();
        TimeSpan exitEnd = ComputeExitDuration();
        if (exitEnd > entryEnd) entryEnd = exitEnd;

        TimeSpan emphasisEnd = ComputeEmphasisDuration();
        if (emphasisEnd > entryEnd) entryEnd = emphasisEnd;
        foreach (MasterTrigger trigger in _master.Triggers)
        {
            if (trigger.Time > entryEnd) entryEnd = trigger.Time;
        }
        return entryEnd;
    }

    public TimeSpan ComputeEntryDuration()
    {
        return Schedule.EntryDuration;
    }

    public TimeSpan ComputeExitDuration()
    {
        return Schedule.ExitDuration;
    }

    public TimeSpan ComputeEmphasisDuration()
    {
        return Schedule.EmphasisDuration;
    }

    /// <summary>
    /// These read the current schedule, so while updates are deferred they reflect the last
    /// rebuild.
    /// </summary>
    public bool HasAnyEntry() => Schedule.Entry.Length > 0;
    public bool HasAnyExit() => Schedule.Exit.Length > 0;
    public bool HasAnyEmphasis() => Schedule.Emphasis.Length > 0;
}
