/*
 * Records scene animation edits as undoable commands. Each typed keyframe edit validates input,
 * captures a before snapshot, changes the timeline, captures an after snapshot, invalidates the
 * scene's animation schedule and hands both snapshots to the undo manager as a command that has
 * already been applied. The non-generic edits reach the same path through reflection and dynamic
 * dispatch on a runtime value type. Master-timeline edits use master snapshots instead, and drag
 * and batch scopes record one command only when they are disposed. If the manager refuses a
 * command, the edit is undone and an exception is thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Snapshots;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services;

public sealed partial class UndoableSceneAnimationOperations : IUndoableSceneAnimationOperations
{
    /// <summary>
    /// Receives every command after its change is already in the scene; a false return from
    /// AddExecutedCommand triggers a rollback and an exception.
    /// </summary>
    private readonly IUndoRedoManager _manager;

    public UndoableSceneAnimationOperations(IUndoRedoManager manager)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
    }

    /// <summary>
    /// The snapshot is taken after GetOrCreateTimeline, so a timeline created here is recorded as
    /// existing but empty in the before state.
    /// </summary>
    /// <summary>
    /// A font-scale key must hold a finite scale within the font-size effect's range (1% to
    /// 10000%); keys of other properties pass unchecked.
    /// </summary>
    private static void ValidateFontScale<T>(string propertyPath, T value)
    {
        // Any other property path returns here, so the range check applies only to the font-size
        // preset's path, matched case-sensitively.
        if (!string.Equals(propertyPath, FontSizeEmphasisPreset.PropertyPath, StringComparison.Ordinal)) return;
        // A non-float value on the font path is rejected too, and IsFinite rejects NaN and
        // infinities before the bounds are compared.
        if (value is not float scale || !float.IsFinite(scale)
            || scale < FontSizeEmphasisPreset.MinScale || scale > FontSizeEmphasisPreset.MaxScale)
            throw new ArgumentOutOfRangeException(nameof(value), "Font scale must be between 1% and 10000%.");
    }

    /// <summary>
    /// Validation runs before GetOrCreateTimeline, so a rejected value does not leave a newly
    /// created timeline behind; the return value is the index that timeline.Add reports.
    /// </summary>
    public int AddKeyFrame<T>(Scene scene, AnimationEntry entry, string propertyPath, KeyFrame<T> keyFrame)
    {
        ValidateFontScale(propertyPath, keyFrame.Value);
        var timeline = entry.GetOrCreateTimeline<T>(propertyPath);
        var before = AnimationSnapshot<T>.Capture(entry, propertyPath, timeline);
        var index = timeline.Add(keyFrame);
        var after = AnimationSnapshot<T>.Capture(entry, propertyPath, timeline);
        // Key frames changed, so the cached schedule is dropped; Push then commits the command and
        // notifies the owning element.
        scene.AnimationStore.InvalidateSchedule();
        Push(scene, before, after, "Добавить keyframe");
        return index;
    }

    /// <summary>
    /// valueType chooses the generic timeline at runtime; InvokeTimelineOp throws when no timeline
    /// of that type exists for the path.
    /// </summary>
    public void RemoveKeyFrame(Scene scene, AnimationEntry entry, string propertyPath, int index, Type valueType)
    {
        InvokeTimelineOp(valueType, scene, entry, propertyPath, "Удалить keyframe",
            (timeline, _) => timeline.RemoveAt(index));
    }

    public int MoveKeyFrame(Scene scene, AnimationEntry entry, string propertyPath, int index, TimeSpan newKeyTime, Type valueType)
    {
        // The -1 is returned only if the lambda never runs; otherwise it holds the index that Move
        // reports, cast from the dynamic result.
        var newIdx = -1;
        InvokeTimelineOp(valueType, scene, entry, propertyPath, "Переместить keyframe",
            (timeline, _) => newIdx = (int)timeline.Move(index, newKeyTime));
        return newIdx;
    }

    public void ChangeKeyFrameValue<T>(Scene scene, AnimationEntry entry, string propertyPath, int index, T newValue)
    {
        // Unlike AddKeyFrame, this edit needs an existing timeline and throws instead of creating
        // one.
        ValidateFontScale(propertyPath, newValue);
        var timeline = entry.GetTimeline<T>(propertyPath)
                       ?? throw new InvalidOperationException($"No timeline for {propertyPath} on entry {entry.Id}");
        var before = AnimationSnapshot<T>.Capture(entry, propertyPath, timeline);
        // The existing key frame is copied with the new value and written back at the same index.
        var k = timeline.KeyFrames[index];
        timeline.Replace(index, k.WithValue(newValue));
        var after = AnimationSnapshot<T>.Capture(entry, propertyPath, timeline);
        scene.AnimationStore.InvalidateSchedule();
        Push(scene, before, after, "Изменить значение keyframe");
    }

    public void ChangeKeyFrameEasing(Scene scene, AnimationEntry entry, string propertyPath, int index, IEasing newEasing, Type valueType)
    {
        InvokeTimelineOp(valueType, scene, entry, propertyPath, "Изменить easing",
            (timeline, _) =>
            {
                // The lambda gets the timeline without its generic type, so KeyFrames, WithEasing
                // and Replace are bound at runtime.
                dynamic t = timeline;
                var kf = t.KeyFrames[index];
                t.Replace(index, kf.WithEasing(newEasing));
            });
    }

    public void ChangeKeyFrameBezier(Scene scene, AnimationEntry entry, string propertyPath, int index, BezierHandles? handles, Type valueType)
    {
        InvokeTimelineOp(valueType, scene, entry, propertyPath, "Изменить кривую",
            (timeline, _) =>
            {
                dynamic t = timeline;
                var kf = t.KeyFrames[index];
                t.Replace(index, kf.WithBezier(handles));
            });
    }

    public void RemoveTimeline(Scene scene, AnimationEntry entry, string propertyPath, Type valueType)
    {
        // A null snapshot means no timeline of this value type exists, so nothing is removed and
        // no history entry is made.
        var before = CaptureSnapshotByType(valueType, entry, propertyPath);
        if (before is null) return;
        entry.RemoveTimeline(propertyPath);
        // The after state is an empty key-frame snapshot rather than null, so the command has a
        // concrete state for redo.
        var after = CreateEmptySnapshotByType(valueType, entry, propertyPath);
        scene.AnimationStore.InvalidateSchedule();
        Push(scene, before, after, "Удалить timeline");
    }

    /// <summary>
    /// Master edits go through PushMaster, which neither invalidates the schedule here nor notifies
    /// an element.
    /// </summary>
    public int AddMasterTrigger(Scene scene, MasterTrigger trigger)
    {
        var master = scene.AnimationStore.Master;
        var before = new MasterTimelineSnapshot(master);
        var index = master.Add(trigger);
        var after = new MasterTimelineSnapshot(master);
        PushMaster(scene, before, after, "Добавить master trigger");
        return index;
    }

    public void RemoveMasterTrigger(Scene scene, int index)
    {
        var master = scene.AnimationStore.Master;
        var before = new MasterTimelineSnapshot(master);
        master.RemoveAt(index);
        var after = new MasterTimelineSnapshot(master);
        PushMaster(scene, before, after, "Удалить master trigger");
    }

    public void ChangeMasterDuration(Scene scene, TimeSpan newDuration)
    {
        var master = scene.AnimationStore.Master;
        // An unchanged value returns early, so no empty history entry is recorded.
        if (master.Duration == newDuration) return;

        var before = new MasterTimelineSnapshot(master);
        master.Duration = newDuration;
        var after = new MasterTimelineSnapshot(master);
        PushMaster(scene, before, after, "Изменить длительность master timeline");
    }

    public void ChangeMasterAutoLoop(Scene scene, bool autoLoop)
    {
        var master = scene.AnimationStore.Master;
        if (master.AutoLoop == autoLoop) return;

        var before = new MasterTimelineSnapshot(master);
        master.AutoLoop = autoLoop;
        var after = new MasterTimelineSnapshot(master);
        PushMaster(scene, before, after, "Переключить master auto-loop");
    }

    /// <summary>
    /// Returns true only when a command was applied and accepted by history; false means nothing
    /// changed.
    /// </summary>
    public bool SynchronizeSelectedAnimations(
        Scene scene,
        IReadOnlyCollection<string> selectedElementIds)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(selectedElementIds);
        // The second check after deduplication catches repeated ids, e.g. ["a", "a"] has Count 2
        // but gives a set of one.
        if (selectedElementIds.Count < 2) return false;

        var selection = new HashSet<string>(selectedElementIds, StringComparer.Ordinal);
        if (selection.Count < 2) return false;

        var entries = scene.AnimationStore.Entries;
        // The id-keyed dictionaries below, built with ToDictionary, would throw on duplicate ids,
        // so such stores are refused up front.
        if (entries.Select(entry => entry.Id).Distinct(StringComparer.Ordinal).Count()
            != entries.Count)
        {
            DiagnosticsLogger.Warn("Animations", "Synchronization rejected: duplicate entry identity");
            return false;
        }

        // Entries are only synchronized with others of the same effective kind and interaction
        // sequence id.
        var groups = new Dictionary<
            (AnimationPresetKind EffectiveKind, string? SequenceId),
            List<AnimationEntry>>();
        // Entries are visited in store order, so each group lists its members in that order and
        // group[0] is its earliest selected entry.
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (!selection.Contains(entry.ElementId)) continue;
            var key = (entry.EffectiveKind, entry.Interaction?.SequenceId);
            if (!groups.TryGetValue(key, out var group))
            {
                group = [];
                groups.Add(key, group);
            }
            group.Add(entry);
        }

        var before = new List<AnimationEntryMetadataState>();
        var after = new List<AnimationEntryMetadataState>();
        foreach (var group in groups.Values)
        {
            // A group needs entries from at least two distinct elements; two entries on one
            // element alone are skipped.
            if (group.Select(entry => entry.ElementId).Distinct(StringComparer.Ordinal).Count() < 2)
            {
                continue;
            }
            var leader = FindSynchronizationLeader(scene, group);
            if (leader is null) continue;
            // The group is skipped when any non-overlay member has a lower Order than the chosen
            // leader.
            if (group.Any(entry => entry.PlaybackMode != AnimationPlaybackMode.Overlay
                && entry.Order < leader.Order))
            {
                continue;
            }
            for (var i = 0; i < group.Count; i++)
            {
                var entry = group[i];
                if (ReferenceEquals(entry, leader)) continue;
                // An entry already starting with the leader (by order for non-overlay, by id for
                // overlay) with the same delay is left out; if every entry is like this, before
                // stays empty and the method returns false.
                if (entry.Trigger == AnimationTrigger.RefEntryStart
                    && (entry.PlaybackMode != AnimationPlaybackMode.Overlay
                        ? entry.TriggerRefOrder == leader.Order
                        : string.Equals(
                            entry.ReferenceEntryId,
                            leader.Id,
                            StringComparison.Ordinal))
                    && entry.Delay == leader.Delay)
                {
                    continue;
                }

                // The same captured state is the before value, and its copy retargets the entry:
                // overlay entries reference the leader by id, others by order, with the unused
                // reference cleared.
                var state = AnimationEntryMetadataState.Capture(entry);
                before.Add(state);
                after.Add(state with
                {
                    Trigger = AnimationTrigger.RefEntryStart,
                    ReferenceEntryId = entry.PlaybackMode == AnimationPlaybackMode.Overlay
                        ? leader.Id
                        : null,
                    TriggerRefOrder = entry.PlaybackMode != AnimationPlaybackMode.Overlay
                        ? leader.Order
                        : null,
                    Delay = leader.Delay
                });
            }
        }
        if (before.Count == 0) return false;

        if (entries.Any(entry => entry.PlaybackMode == AnimationPlaybackMode.Overlay))
        {
            // Overlay dependency cycles, self-dependencies and dangling references are
            // outside the domain scheduler's edit invariant. Dry-run the complete post-state
            // before committing it; rejecting here leaves history untouched.
            var states = after.ToDictionary(state => state.EntryId, StringComparer.Ordinal);
            // All entries are exported; those with pending changes get the new trigger, references
            // and delay in milliseconds, and the rest pass through unchanged.
            var exported = AnimationSerialization.ExportEntries(scene.AnimationStore)
                .Select(dto => states.TryGetValue(dto.Id, out var state)
                    ? dto with
                    {
                        Trigger = (int)state.Trigger,
                        TriggerRefOrder = state.TriggerRefOrder,
                        ReferenceEntryId = state.ReferenceEntryId,
                        DelayMs = state.Delay.TotalMilliseconds
                    }
                    : dto)
                .ToList();
            // A scratch store over the same elements receives the import, so the real store stays
            // untouched during the dry run.
            var store = new SceneAnimationStore(() => scene.Elements);
            AnimationSerialization.ImportEntries(store, exported);
            // Only diagnostics absent from the current schedule reject the change; ones already
            // present do not block it.
            var introducedDiagnostics = store.Schedule.Diagnostics
                .Except(scene.AnimationStore.Schedule.Diagnostics)
                .Any();
            if (introducedDiagnostics)
            {
                return false;
            }
        }

        // Before and after metadata lists line up entry by entry, and Execute applies the after
        // list to the scene.
        var command = new AnimationEntryMetadataCommand(
            scene,
            before,
            after,
            "Синхронизация анимаций");
        try
        {
            command.Execute();
        }
        catch (Exception failure)
        {
            // Restore storage, then report every failure.
            var dispatch = default(ContentNotificationDispatch);
            // Failures are gathered in order: the original, then any from undo and dispose; the
            // bare throw rethrows the original if ThrowIfFailed does not throw.
            dispatch.Record(failure);
            try
            {
                command.Undo();
            }
            catch (Exception recoveryFailure)
            {
                dispatch.Record(recoveryFailure);
            }
            try
            {
                command.Dispose();
            }
            catch (Exception disposeFailure)
            {
                dispatch.Record(disposeFailure);
            }
            dispatch.ThrowIfFailed();
            throw;
        }
        // On success the command is not disposed here, since history now holds it.
        if (_manager.AddExecutedCommand(command))
        {
            return true;
        }

        try
        {
            // The command is not in history, so roll it back before reporting.
            command.Undo();
        }
        finally
        {
            command.Dispose();
        }
        throw new InvalidOperationException(
            "Animation synchronization history commit was rejected as reentrant.");
    }

    /// <summary>
    /// With no overlay entry in the group, group[0] leads. Otherwise the trigger chain is walked
    /// back from group[0] through every entry of the same kind and sequence, selected or not, and
    /// the last selected entry reached becomes leader. Example: group [C, A], C is WithPrevious and
    /// the entry before it is B, B refs A by id, A has another trigger: visits C (leader C), B, A
    /// (leader A), stops, returns A.
    /// </summary>
    private static AnimationEntry? FindSynchronizationLeader(
        Scene scene,
        List<AnimationEntry> group)
    {
        var leader = group[0];
        if (!group.Any(entry => entry.PlaybackMode == AnimationPlaybackMode.Overlay))
        {
            return leader;
        }

        // Follow the trigger chain; a cycle yields no leader.
        var orderedByKind = scene.AnimationStore.Entries
            .Where(entry => entry.EffectiveKind == leader.EffectiveKind
                && entry.Interaction?.SequenceId == leader.Interaction?.SequenceId)
            .ToArray();
        // Ids are unique here because the caller rejected stores with duplicate ids.
        var entriesById = orderedByKind.ToDictionary(
            entry => entry.Id,
            StringComparer.Ordinal);
        var indexById = orderedByKind
            .Select((entry, index) => (entry.Id, index))
            .ToDictionary(pair => pair.Id, pair => pair.index, StringComparer.Ordinal);
        var selectedIds = group
            .Select(entry => entry.Id)
            .ToHashSet(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var current = leader;
        while (current is not null)
        {
            // Seeing an id a second time means the chain loops, so no leader is returned.
            if (!visited.Add(current.Id)) return null;
            if (selectedIds.Contains(current.Id)) leader = current;

            // Every current entry comes from this kind-filtered array, so its id is always a key;
            // index 0 has no previous entry and ends the chain.
            var previousIndex = indexById[current.Id] - 1;
            current = current.Trigger switch
            {
                AnimationTrigger.AfterPrevious or AnimationTrigger.WithPrevious =>
                    previousIndex >= 0 ? orderedByKind[previousIndex] : null,
                AnimationTrigger.RefEntryEnd or AnimationTrigger.RefEntryStart =>
                    current.PlaybackMode != AnimationPlaybackMode.Overlay
                        ? orderedByKind.FirstOrDefault(entry =>
                            entry.Order == current.TriggerRefOrder)
                        : current.ReferenceEntryId is { } referenceId
                            ? entriesById.GetValueOrDefault(referenceId)
                            : null,
                _ => null
            };
        }
        return leader;
    }

    /// <summary>
    /// The timeline is created if missing; edits during the drag go straight to it, and disposing
    /// the scope records one command for the whole drag.
    /// </summary>
    public IDisposable BeginKeyFrameDrag<T>(Scene scene, AnimationEntry entry, string propertyPath)
    {
        var timeline = entry.GetOrCreateTimeline<T>(propertyPath);
        var before = AnimationSnapshot<T>.Capture(entry, propertyPath, timeline);
        return new KeyFrameDragScope<T>(this, scene, entry, propertyPath, before, timeline,
            "Перемещение keyframe");
    }

    public IDisposable BeginBezierDrag<T>(Scene scene, AnimationEntry entry, string propertyPath, int keyFrameIndex)
    {
        var timeline = entry.GetOrCreateTimeline<T>(propertyPath);
        var before = AnimationSnapshot<T>.Capture(entry, propertyPath, timeline);
        return new KeyFrameDragScope<T>(this, scene, entry, propertyPath, before, timeline,
            "Изменение кривой");
    }

    /// <summary>
    /// The scope captures all entries now and defers schedule updates until it is disposed.
    /// </summary>
    public IDisposable BeginBatch(Scene scene, string? description)
    {
        return new BatchScope(this, scene, description);
    }

    // --- internal helpers ---

    private void Push(Scene scene, IAnimationSnapshot before, IAnimationSnapshot after, string description)
    {
        // The command is built from one before and one after snapshot; the element is notified
        // only after history accepts it, because a rejection throws first.
        var cmd = new MultiAnimationSnapshotCommand(scene, [before], [after], description);
        if (!_manager.AddExecutedCommand(cmd))
        {
            RollbackRejectedCommand(cmd, "Animation");
        }
        // An element id with no match in the scene skips the notification.
        var element = FindElement(scene, before.ElementId);
        if (element is not null)
        {
            scene.NotifyElementModified(element, SceneElementChangeType.Animation);
        }
    }

    private void PushMaster(Scene scene, MasterTimelineSnapshot before, MasterTimelineSnapshot after, string description)
    {
        // Empty entry-snapshot lists make this command carry only the master timeline's before and
        // after state.
        var cmd = new MultiAnimationSnapshotCommand(scene, [], [], description, before, after);
        if (!_manager.AddExecutedCommand(cmd))
        {
            RollbackRejectedCommand(cmd, "Master animation");
        }
    }

    /// <summary>
    /// Undo runs before Dispose; if Undo throws, that exception replaces the
    /// InvalidOperationException.
    /// </summary>
    private static void RollbackRejectedCommand(IUndoRedoCommand command, string operation)
    {
        try
        {
            command.Undo();
        }
        finally
        {
            command.Dispose();
        }
        throw new InvalidOperationException(operation + " history commit was rejected as reentrant.");
    }

    /// <summary>
    /// Linear scan returning the first element whose id matches with ordinal string equality, or
    /// null.
    /// </summary>
    private static SceneElement? FindElement(Scene scene, string id)
    {
        var elements = scene.Elements;
        for (var i = 0; i < elements.Count; i++)
            if (elements[i].Id == id) return elements[i];
        return null;
    }

    private void InvokeTimelineOp(Type valueType, Scene scene, AnimationEntry entry, string propertyPath,
        string description, Action<dynamic, IAnimationSnapshot> mutate)
    {
        var timelineObj = GetTimelineByType(entry, propertyPath, valueType)
                          ?? throw new InvalidOperationException($"No {valueType.Name} timeline for {propertyPath} on entry {entry.Id}");

        // The timeline was just found, so this capture is not null.
        var before = CaptureSnapshotByType(valueType, entry, propertyPath)!;
        var timeline = (dynamic)timelineObj;
        // The mutation gets the dynamic timeline and the before snapshot; the after capture
        // reflects whatever it changed.
        mutate(timeline, before);
        var after = CaptureSnapshotByType(valueType, entry, propertyPath)!;
        scene.AnimationStore.InvalidateSchedule();
        Push(scene, before, after, description);
    }

    // Reflection helpers used by the non-typed methods.
    private static readonly ConcurrentDictionary<Type, MethodInfo> _getTimelineCache = new();
    private static readonly ConcurrentDictionary<Type, MethodInfo> _getOrCreateTimelineCache = new();

    private static object? GetTimelineByType(AnimationEntry entry, string propertyPath, Type valueType)
    {
        // The closed GetTimeline method is built once per value type and cached in a static
        // concurrent map shared by all instances.
        var method = _getTimelineCache.GetOrAdd(valueType,
            t => typeof(AnimationEntry).GetMethod(nameof(AnimationEntry.GetTimeline))!.MakeGenericMethod(t));
        return method.Invoke(entry, [propertyPath]);
    }

    /// <summary>
    /// Same lookup for GetOrCreateTimeline; the result is asserted non-null.
    /// </summary>
    private static object GetOrCreateTimelineByType(AnimationEntry entry, string propertyPath, Type valueType)
    {
        var method = _getOrCreateTimelineCache.GetOrAdd(valueType,
            t => typeof(AnimationEntry).GetMethod(nameof(AnimationEntry.GetOrCreateTimeline))!.MakeGenericMethod(t));
        return method.Invoke(entry, [propertyPath])!;
    }

    private static IAnimationSnapshot? CaptureSnapshotByType(Type valueType, AnimationEntry entry, string propertyPath)
    {
        var timeline = GetTimelineByType(entry, propertyPath, valueType);
        if (timeline is null) return null;
        // Closes AnimationSnapshot over the runtime type and invokes its static Capture with the
        // entry, path and timeline.
        var snapshotType = typeof(AnimationSnapshot<>).MakeGenericType(valueType);
        var capture = snapshotType.GetMethod(nameof(AnimationSnapshot<int>.Capture))!;
        return (IAnimationSnapshot)capture.Invoke(null, [entry, propertyPath, timeline])!;
    }

    private static IAnimationSnapshot CreateEmptySnapshotByType(Type valueType, AnimationEntry entry, string propertyPath)
    {
        var snapshotType = typeof(AnimationSnapshot<>).MakeGenericType(valueType);
        var kfType = typeof(KeyFrame<>).MakeGenericType(valueType);
        // The empty ImmutableArray of KeyFrame for the runtime type is read through reflection,
        // then passed as the snapshot's key frames after entry id, element id and path.
        var emptyField = typeof(ImmutableArray<>).MakeGenericType(kfType).GetField(nameof(ImmutableArray<int>.Empty))!;
        var emptyInstance = emptyField.GetValue(null)!;
        return (IAnimationSnapshot)Activator.CreateInstance(snapshotType, entry.Id, entry.ElementId, propertyPath, emptyInstance)!;
    }

    /// <summary>
    /// Holds the before snapshot and the live timeline while a drag runs; Dispose records the
    /// result.
    /// </summary>
    private sealed class KeyFrameDragScope<T> : IDisposable
    {
        private readonly UndoableSceneAnimationOperations _ops;
        private readonly Scene _scene;
        private readonly AnimationEntry _entry;
        private readonly string _propertyPath;
        private readonly AnimationSnapshot<T> _before;
        private readonly AnimationTimeline<T> _timeline;
        private readonly string _description;
        private bool _disposed;

        public KeyFrameDragScope(UndoableSceneAnimationOperations ops, Scene scene, AnimationEntry entry,
            string propertyPath, AnimationSnapshot<T> before, AnimationTimeline<T> timeline, string description)
        {
            _ops = ops;
            _scene = scene;
            _entry = entry;
            _propertyPath = propertyPath;
            _before = before;
            _timeline = timeline;
            _description = description;
        }

        public void Dispose()
        {
            // Repeated Dispose calls do nothing, so a drag is recorded at most once.
            if (_disposed) return;
            _disposed = true;
            var after = AnimationSnapshot<T>.Capture(_entry, _propertyPath, _timeline);
            // When nothing changed, both snapshots are disposed here because no command takes
            // them.
            if (SnapshotsEqual(_before, after))
            {
                _before.Dispose();
                after.Dispose();
                return;
            }
            _scene.AnimationStore.InvalidateSchedule();
            _ops.Push(_scene, _before, after, _description);
        }

        private static bool SnapshotsEqual(AnimationSnapshot<T> a, AnimationSnapshot<T> b)
        {
            // ImmutableArray equality compares the underlying array reference, so true only when
            // both snapshots share the same array; any other case, equal lengths included, returns
            // false.
            if (a.KeyFrames == b.KeyFrames) return true;
            var aLen = a.KeyFrames.Length;
            var bLen = b.KeyFrames.Length;
            if (aLen != bLen) return false;
            return false; // conservatively push every drag end
        }
    }

    private sealed class BatchScope : IDisposable
    {
        private readonly UndoableSceneAnimationOperations _ops;
        private readonly Scene _scene;
        private readonly string? _description;
        private readonly List<AnimationEntryDto> _before;
        private readonly IDisposable _scheduleUpdate;
        private bool _disposed;

        public BatchScope(UndoableSceneAnimationOperations ops, Scene scene, string? description)
        {
            _ops = ops;
            _scene = scene;
            _description = description;
            // The before state is a list of DTOs for every entry in the scene.
            _before = AnimationUndoSnapshot.CaptureAll(scene);
            _scheduleUpdate = scene.AnimationStore.DeferScheduleUpdates();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // The using releases the deferred schedule updates even when the comparison or commit
            // throws.
            using (_scheduleUpdate)
            {
                var after = AnimationUndoSnapshot.CaptureAll(_scene);
                // A batch that changed nothing records no command.
                if (EntrySetsEqual(_before, after))
                {
                    return;
                }
                var cmd = new AnimationEntrySetCommand(_scene, _before, after, _description);
                if (!_ops._manager.AddExecutedCommand(cmd))
                {
                    RollbackRejectedCommand(cmd, "Animation batch");
                }
            }
        }

        private static bool EntrySetsEqual(
            IReadOnlyList<AnimationEntryDto> first,
            IReadOnlyList<AnimationEntryDto> second)
        {
            if (first.Count != second.Count) return false;
            // Lists are compared through their UTF-8 JSON; order matters, so the same entries in
            // another order count as different.
            return JsonSerializer.SerializeToUtf8Bytes(first)
                .AsSpan()
                .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(second));
        }
    }
}
