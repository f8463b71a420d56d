using System;
using System.Collections.Generic;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Commands;

/// <summary>
/// Captured metadata for one animation entry. Every property is inspector-mutable
/// and participates in trigger/grid correctness, so all six are captured/restored
/// together; a one-value command silently corrupts another.
/// </summary>
public readonly record struct AnimationEntryMetadataState(
    string EntryId,
    AnimationTrigger Trigger,
    int? TriggerRefOrder,
    TimeSpan Delay,
    string? ReferenceEntryId = null,
    AnimationInteractionOptions? Interaction = null)
{
    /// <summary>Captures the complete set the entry owned, including explicit defaults.</summary>
    public static AnimationEntryMetadataState Capture(AnimationEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return new AnimationEntryMetadataState(
            entry.Id, entry.Trigger, entry.TriggerRefOrder, entry.Delay,
            entry.ReferenceEntryId, entry.Interaction);
    }
}

/// <summary>
/// One complete undo unit for one shared metadata value across pre-resolved entries.
/// The transaction owns the before/after snapshots up front; a live-entry value would be
/// overwritten by selection changes and make the command undo its own post-state.
/// </summary>
public sealed class AnimationEntryMetadataCommand : ITransactionalHistoryCommand
{
    private readonly Scene _scene;
    private readonly IReadOnlyList<AnimationEntryMetadataState> _before;
    private readonly IReadOnlyList<AnimationEntryMetadataState> _after;
    private bool _disposed;

    public AnimationEntryMetadataCommand(Scene scene,
                                        IReadOnlyList<AnimationEntryMetadataState> before,
                                        IReadOnlyList<AnimationEntryMetadataState> after,
                                        string description)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _before = before ?? throw new ArgumentNullException(nameof(before));
        _after = after ?? throw new ArgumentNullException(nameof(after));
        // Before and after are paired by index, so unequal counts would leave an entry with no
        // matching state.
        if (_before.Count != _after.Count)
            throw new ArgumentException("Animation metadata before/after counts must match.");
        Description = description ?? throw new ArgumentNullException(nameof(description));
        Timestamp = DateTime.UtcNow;
    }

    public string Description { get; }
    public DateTime Timestamp { get; }

    public void Execute() => Restore(_after);
    public void Undo() => Restore(_before);

    void ITransactionalHistoryCommand.ExecuteInHistory() => RestoreInHistory(_after);

    void ITransactionalHistoryCommand.UndoInHistory() => RestoreInHistory(_before);

    /// <summary>
    /// This path captures the live values rather than reusing _before or _after, so a rollback
    /// returns to what the scene actually held.
    /// </summary>
    private void RestoreInHistory(IReadOnlyList<AnimationEntryMetadataState> states)
    {
        // History restoration reuses the direct restore path, so both have identical
        // notification and render-invalidation behavior; the current values are
        // captured first so the transaction can roll back to them.
        var entries = ResolveEntries(states);
        // Entry ids are resolved up front, so a missing entry throws before anything is changed.
        var current = new AnimationEntryMetadataState[states.Count];
        for (var i = 0; i < states.Count; i++)
            current[i] = AnimationEntryMetadataState.Capture(entries[states[i].EntryId]);

        // The first delegate applies the target states and the second restores the captured values
        // if the transaction rolls back.
        TransactionalHistoryCommand.Apply(() => Restore(states), () => Restore(current));
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;

    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) =>
        throw new NotSupportedException("Animation metadata commands represent complete user actions and do not merge.");

    public void Dispose() => _disposed = true;

    private void Restore(IReadOnlyList<AnimationEntryMetadataState> states)
    {
        var entries = ResolveEntries(states);
        var touchedIds = new HashSet<string>(StringComparer.Ordinal);
        var batch = default(ContentNotificationDispatch);
        // Schedule rebuilds are deferred so they don't run after every single property write; the
        // schedule is rebuilt once after the loop.
        var suppression = _scene.AnimationStore.DeferScheduleUpdates();
        try
        {
            for (var i = 0; i < states.Count; i++)
            {
                var state = states[i];
                var entry = entries[state.EntryId];
                // A live subscriber may throw during this bounded restore. Record the
                // failure and continue so one observer cannot strand the remaining
                // entries; the recorded failures are rethrown at the end.
                try { entry.Trigger = state.Trigger; } catch (Exception exception) { batch.Record(exception); }
                // Each property has its own try, so a failing setter still lets the remaining
                // properties of the same entry be restored.
                try { entry.TriggerRefOrder = state.TriggerRefOrder; } catch (Exception exception) { batch.Record(exception); }
                try { entry.ReferenceEntryId = state.ReferenceEntryId; } catch (Exception exception) { batch.Record(exception); }
                try { entry.Interaction = state.Interaction; } catch (Exception exception) { batch.Record(exception); }
                try { entry.Delay = state.Delay; } catch (Exception exception) { batch.Record(exception); }
                // Ids are collected into a set so an element with several touched entries is
                // notified only once.
                touchedIds.Add(entry.ElementId);
            }

            try { _scene.AnimationStore.InvalidateSchedule(); } catch (Exception exception) { batch.Record(exception); }
        }
        finally
        {
            // Disposing the deferral is inside finally so schedule updates resume even if the loop
            // throws.
            try { suppression.Dispose(); } catch (Exception exception) { batch.Record(exception); }
        }

        // Elements are taken in scene order from _scene.Elements; ids with no matching element are
        // ignored.
        var touched = new List<SceneElement>(touchedIds.Count);
        foreach (var element in _scene.Elements)
            if (touchedIds.Contains(element.Id))
                touched.Add(element);
        if (touched.Count > 0)
            try { _scene.NotifyElementsModified(touched, SceneElementChangeType.AnimationEntriesChanged); }
            catch (Exception exception) { batch.Record(exception); }

        // All recorded failures surface only after every entry, the schedule and the notification
        // have been attempted.
        batch.ThrowIfFailed();
    }

    private Dictionary<string, AnimationEntry> ResolveEntries(IReadOnlyList<AnimationEntryMetadataState> states)
    {
        // Both Execute and Undo pass through here, so a disposed command throws before touching
        // the store.
        ObjectDisposedException.ThrowIf(_disposed, this);

        var entries = _scene.AnimationStore.Entries;
        var byId = new Dictionary<string, AnimationEntry>(entries.Count, StringComparer.Ordinal);
        // Dictionary.Add throws if two entries in the store share an id.
        for (var i = 0; i < entries.Count; i++)
            byId.Add(entries[i].Id, entries[i]);

        foreach (var state in states)
            if (!byId.ContainsKey(state.EntryId))
                throw new InvalidOperationException($"Animation entry '{state.EntryId}' is missing during metadata restore.");
        return byId;
    }
}
