/*
 * Switches a set of animation entries, and optionally the scene's master timeline, between
 * matching before and after snapshots. Execute and Undo apply the after or before list directly.
 * The history entry points first capture the scene's current state from those same snapshots, then
 * hand both directions to TransactionalHistoryCommand.Apply, so a failed restore is rolled back to
 * what was there. Every restore also tells the scene which elements changed, and the command
 * disposes all the snapshots given to it.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Commands;

/// <summary>
/// Undo/redo for several animation entries, restored via <see cref="IAnimationSnapshot.Restore"/>,
/// optionally together with the master timeline state.
/// </summary>
public sealed class MultiAnimationSnapshotCommand : ITransactionalHistoryCommand, IUndoRedoCommand, IDisposable
{
    private readonly Scene _scene;
    private readonly IReadOnlyList<IAnimationSnapshot> _before;
    private readonly IReadOnlyList<IAnimationSnapshot> _after;
    private readonly MasterTimelineSnapshot? _masterBefore;
    private readonly MasterTimelineSnapshot? _masterAfter;
    private bool _disposed;

    public string Description { get; }
    public DateTime Timestamp { get; internal set; }

    public MultiAnimationSnapshotCommand(
        Scene scene,
        IReadOnlyList<IAnimationSnapshot> before,
        IReadOnlyList<IAnimationSnapshot> after,
        string? description,
        MasterTimelineSnapshot? masterBefore = null,
        MasterTimelineSnapshot? masterAfter = null)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _before = before ?? throw new ArgumentNullException(nameof(before));
        _after = after ?? throw new ArgumentNullException(nameof(after));
        // The lists must have the same length, and the master pair must be both present or both
        // absent, since each direction restores its own master.
        if (_before.Count != _after.Count)
            throw new ArgumentException("before/after snapshot count mismatch");
        if ((masterBefore is null) != (masterAfter is null))
            throw new ArgumentException("master before/after must both be supplied or both be null");
        _masterBefore = masterBefore;
        _masterAfter = masterAfter;
        Description = description ?? $"Анимация ({_before.Count})";
        Timestamp = DateTime.UtcNow;
    }

    public void Execute() => Restore(_after, _masterAfter);

    public void Undo() => Restore(_before, _masterBefore);

    void ITransactionalHistoryCommand.ExecuteInHistory()
        => RestoreInHistory(_after, _masterAfter);

    void ITransactionalHistoryCommand.UndoInHistory()
        => RestoreInHistory(_before, _masterBefore);

    private void RestoreInHistory(IReadOnlyList<IAnimationSnapshot> snapshots, MasterTimelineSnapshot? master)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        foreach (var snapshot in snapshots)
        {
            // Every snapshot is checked before any capture, so an unsupported list fails without
            // touching the store.
            if (snapshot is not IAnimationSnapshotSource)
                throw new NotSupportedException("History restoration requires snapshots that can capture current timeline state.");
        }
        var current = new IAnimationSnapshot[snapshots.Count];
        try
        {
            for (var i = 0; i < snapshots.Count; i++)
                current[i] = ((IAnimationSnapshotSource)snapshots[i]).CaptureCurrent(_scene.AnimationStore);
            // The current master is captured only when this direction restores one, matching what
            // the rollback has to undo.
            var currentMaster = master is null ? null : new MasterTimelineSnapshot(_scene.AnimationStore.Master);
            TransactionalHistoryCommand.Apply(() => Restore(snapshots, master),
                () => Restore(current, currentMaster));
        }
        finally
        {
            // The captured rollback state is disposed on success and on failure alike; slots left
            // null by a failed capture are skipped by the null-conditional call.
            foreach (var snapshot in current)
                (snapshot as IDisposable)?.Dispose();
        }
    }

    private void Restore(IReadOnlyList<IAnimationSnapshot> snapshots, MasterTimelineSnapshot? master)
    {
        ContentNotificationDispatch failures = default;
        var store = _scene.AnimationStore;

        foreach (var snapshot in snapshots)
        {
            // Failures are recorded and the loop goes on, so one broken snapshot does not stop the
            // others, the master or the notification; ThrowIfFailed runs once at the end.
            try { snapshot.Restore(store); } catch (Exception ex) { failures.Record(ex); }
        }

        try { master?.Restore(store.Master); } catch (Exception ex) { failures.Record(ex); }
        // Убедиться что рендер увидит изменение даже если snapshot почему-то не
        // поднял PropertyChanged (например порядок списка записей не тронут).
        try { NotifyAffectedElements(); } catch (Exception ex) { failures.Record(ex); }
        failures.ThrowIfFailed();
    }

    private void NotifyAffectedElements()
    {
        var affected = new List<SceneElement>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Element ids always come from _before, whichever direction ran. Repeated ids are notified
        // once, and ids no longer in the scene are skipped, so an empty result sends nothing.
        for (var i = 0; i < _before.Count; i++)
        {
            var id = _before[i].ElementId;
            if (!seen.Add(id)) continue;
            var element = FindElement(id);
            if (element is not null) affected.Add(element);
        }
        if (affected.Count == 0) return;
        _scene.NotifyElementsModified(affected, SceneElementChangeType.Properties);
    }

    private SceneElement? FindElement(string id)
    {
        var elements = _scene.Elements;
        for (var i = 0; i < elements.Count; i++)
            if (elements[i].Id == id) return elements[i];
        return null;
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException(
        "Animation snapshot commands do not merge — drag scopes handle coalescing.");

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The _disposed flag makes a second Dispose a no-op.
        for (var i = 0; i < _before.Count; i++) _before[i].Dispose();
        for (var i = 0; i < _after.Count; i++) _after[i].Dispose();
    }
}
