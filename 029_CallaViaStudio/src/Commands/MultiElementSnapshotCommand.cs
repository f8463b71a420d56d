/*
 * Records paired before and after snapshots for a list of scene elements, restores one set or the
 * other to apply or reverse an edit, and then notifies the scenes that hold those elements.
 * Execute and Undo restore directly. The history entry points first capture the elements' current
 * state and pass TransactionalHistoryCommand.Apply a second action that restores that captured
 * state. Two consecutive commands can be merged into one that keeps the first command's before
 * snapshots and the second command's after snapshots. The ownership flags record which command
 * still disposes which snapshot array.
 */
using System;
using System.Collections.Generic;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Commands;

public sealed class MultiElementSnapshotCommand : ITransactionalHistoryCommand, IUndoRedoCommand, IDisposable, IAffectsSceneElements
{
    private readonly Scene _scene;
    private readonly CallaVia.Studio.Domain.Snapshots.IElementSnapshot[] _before;
    private readonly CallaVia.Studio.Domain.Snapshots.IElementSnapshot[] _after;
    private readonly SceneElementChangeType _changeType;
    private readonly IReadOnlyList<SceneElement> _elements;
    /// <summary>
    /// Optional per-element owning scenes, in the same order and count as _elements (the
    /// constructor enforces this). When this is null, notifications go only to _scene.
    /// </summary>
    private readonly IReadOnlyList<Scene>? _owningScenes;
    private bool _disposed;
    /// <summary>
    /// Set on both inputs of a successful merge. A consumed command refuses to execute, undo or
    /// merge again.
    /// </summary>
    private bool _consumed;
    /// <summary>
    /// Cleared by MergeWith so that Dispose and EstimatedRetainedBytes skip arrays that the merged
    /// command now holds or that were already disposed.
    /// </summary>
    private bool _ownsBefore = true;
    private bool _ownsAfter = true;
    /// <summary>
    /// For Modification changes, merging requires both commands to carry the same non-null object,
    /// compared by reference.
    /// </summary>
    private readonly object? _modificationMergeOwner;

    public string Description { get; }
    public DateTime Timestamp { get; internal set; }
    public IReadOnlyList<SceneElement> AffectedElements => _elements;

    internal object? ModificationMergeOwner
    {
        get => _modificationMergeOwner;
        init => _modificationMergeOwner = value;
    }

    /// <summary>
    /// Sums only the arrays this command still owns and returns 0 once disposed, so a command that
    /// was merged away reports 0.
    /// </summary>
    public long EstimatedRetainedBytes
    {
        get
        {
            if (_disposed) return 0;
            long total = 0;
            if (_ownsBefore) foreach (var snapshot in _before) total += snapshot.EstimatedBytes;
            if (_ownsAfter) foreach (var snapshot in _after) total += snapshot.EstimatedBytes;
            return total;
        }
    }

    public MultiElementSnapshotCommand(Scene scene, IReadOnlyList<SceneElement> elements, CallaVia.Studio.Domain.Snapshots.IElementSnapshot[] before, CallaVia.Studio.Domain.Snapshots.IElementSnapshot[] after, SceneElementChangeType changeType, string? description,
        IReadOnlyList<Scene>? owningScenes = null)
    {
        _scene = scene;
        _elements = elements ?? throw new ArgumentNullException(nameof(elements));
        _before = before ?? throw new ArgumentNullException(nameof(before));
        _after = after ?? throw new ArgumentNullException(nameof(after));
        // Equal lengths let index i pair element i with before[i] and after[i] everywhere else in
        // the class.
        if (_before.Length != _after.Length) throw new ArgumentException("before/after snapshot count mismatch");
        if (_before.Length != _elements.Count) throw new ArgumentException("snapshot count must match elements count");
        if (owningScenes is not null && owningScenes.Count != _elements.Count)
            throw new ArgumentException("owning scene count must match elements count", nameof(owningScenes));
        _changeType = changeType;
        _owningScenes = owningScenes;
        // With no description, the text includes the element count, for example 3 elements gives
        // "Изменить элементы (3)".
        Description = description ?? $"Изменить элементы ({_elements.Count})";
        Timestamp = DateTime.UtcNow;
    }

    public void Execute()
    {
        ThrowIfUnavailable();
        Restore(_after);
    }

    public void Undo()
    {
        ThrowIfUnavailable();
        Restore(_before);
    }

    void ITransactionalHistoryCommand.ExecuteInHistory()
    {
        RestoreInHistory(_after);
    }

    void ITransactionalHistoryCommand.UndoInHistory()
    {
        RestoreInHistory(_before);
    }

    private void RestoreInHistory(CallaVia.Studio.Domain.Snapshots.IElementSnapshot[] snapshots)
    {
        ThrowIfUnavailable();
        // Snapshots the present state of each element before restoring. The finally block disposes
        // these snapshots whether or not Apply succeeds, and the null check covers slots left
        // empty when Capture throws partway through.
        var currentSnapshots = new CallaVia.Studio.Domain.Snapshots.IElementSnapshot[_elements.Count];
        try
        {
            for (var index = 0; index < _elements.Count; index++)
                currentSnapshots[index] = CallaVia.Studio.Domain.Snapshots.ElementSnapshot.Capture(_elements[index]);

            TransactionalHistoryCommand.Apply(
                () => Restore(snapshots),
                () => Restore(currentSnapshots));
        }
        finally
        {
            foreach (var snapshot in currentSnapshots)
                snapshot?.Dispose();
        }
    }

    private void Restore(CallaVia.Studio.Domain.Snapshots.IElementSnapshot[] snapshots)
    {
        // Every element is attempted even after one fails, and scenes are still notified. Any
        // exceptions recorded along the way go to ThrowIfFailed at the end, so one bad snapshot
        // does not leave the rest unrestored.
        var notificationFailure = new ContentNotificationDispatch();
        for (int i = 0; i < _elements.Count; i++)
        {
            try
            {
                snapshots[i].Restore(_elements[i]);
            }
            catch (Exception ex)
            {
                notificationFailure.Record(ex);
            }
        }

        try
        {
            NotifyOwningScenes();
        }
        catch (Exception ex)
        {
            notificationFailure.Record(ex);
        }

        notificationFailure.ThrowIfFailed();
    }

    /// <summary>
    /// Merging needs both commands live, the same change type, a matching merge owner for
    /// Modification, timestamps at most 500 ms apart, the same element Ids in the same positions,
    /// and the same owning scenes by reference. Example: stamps 100 ms and 450 ms apart give dt =
    /// 350, which merges, while 600 ms does not.
    /// </summary>
    public bool CanMergeWith(IUndoRedoCommand other)
    {
        if (_disposed || _consumed) return false;
        if (other is not MultiElementSnapshotCommand mesc) return false;
        if (mesc._disposed || mesc._consumed) return false;
        if (mesc._changeType != _changeType) return false;
        if (_changeType == SceneElementChangeType.Modification
            && (_modificationMergeOwner is null || _modificationMergeOwner != mesc._modificationMergeOwner))
            return false;
        // Math.Abs makes the check independent of which command is older, and a gap of exactly 500
        // still passes.
        var dt = Math.Abs((Timestamp - mesc.Timestamp).TotalMilliseconds);
        if (dt > 500) return false;
        if (mesc._elements.Count != _elements.Count) return false;
        for (int i = 0; i < _elements.Count; i++)
        {
            if (mesc._elements[i].Id != _elements[i].Id) return false;
        }

        // Both lists must be null or both non-null. Their lengths already match because each
        // equals the element count checked above.
        if ((_owningScenes is null) != (mesc._owningScenes is null)) return false;
        if (_owningScenes is not null && mesc._owningScenes is not null)
        {
            for (int i = 0; i < _owningScenes.Count; i++)
            {
                if (!ReferenceEquals(_owningScenes[i], mesc._owningScenes[i])) return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Does not call CanMergeWith itself. The result shares this command's before array and the
    /// other command's after array. Both inputs lose ownership and become consumed, and the two
    /// middle arrays that nothing uses any more are disposed.
    /// </summary>
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other)
    {
        if (other is not MultiElementSnapshotCommand mesc)
            throw new InvalidOperationException("Cannot merge with incompatible command");

        ThrowIfUnavailable();
        mesc.ThrowIfUnavailable();

        // The new command's ownership flags default to true, so it becomes the one that disposes
        // the shared arrays. Taking the later Timestamp means a chain of merges measures the 500
        // ms gap from its most recent step.
        var merged = new MultiElementSnapshotCommand(_scene, _elements, _before, mesc._after, _changeType, Description, _owningScenes)
        {
            Timestamp = mesc.Timestamp,
            ModificationMergeOwner = _modificationMergeOwner
        };
        _ownsBefore = false;
        _ownsAfter = false;
        _consumed = true;
        mesc._ownsBefore = false;
        mesc._ownsAfter = false;
        mesc._consumed = true;

        // Errors from disposal are logged rather than thrown, so the merged command is returned
        // regardless.
        DisposeSnapshotsBestEffort(_after, "MergePreviousAfter");
        DisposeSnapshotsBestEffort(mesc._before, "MergeIncomingBefore");
        return merged;
    }
    /// <summary>
    /// Repeated calls do nothing. Arrays given away in a merge are skipped.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_ownsBefore) DisposeSnapshotsBestEffort(_before, "CommandBefore");
        if (_ownsAfter) DisposeSnapshotsBestEffort(_after, "CommandAfter");
    }

    /// <summary>
    /// Each snapshot is disposed in its own try, so one failure does not stop the rest. The log key
    /// carries the owner label and the index.
    /// </summary>
    private static void DisposeSnapshotsBestEffort(CallaVia.Studio.Domain.Snapshots.IElementSnapshot[] snapshots, string owner)
    {
        for (var index = 0; index < snapshots.Length; index++)
        {
            try { snapshots[index].Dispose(); }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error($"MultiElementSnapshotCommand.{owner}[{index}]", exception);
            }
        }
    }

    private void ThrowIfUnavailable()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_consumed)
            throw new InvalidOperationException("Команда уже consumed успешным merge и больше не может выполняться.");
    }

    /// <summary>
    /// Without per-element scenes, notifies only _scene, and the null-conditional call skips a null
    /// scene. Otherwise elements are grouped so each scene gets one call listing its elements in
    /// their original order. For example, elements A, B, C with scenes S1, S2, S1 send [A, C] to S1
    /// and [B] to S2.
    /// </summary>
    private void NotifyOwningScenes()
    {
        if (_owningScenes is null)
        {
            _scene?.NotifyElementsModified(_elements, _changeType);
            return;
        }

        var groups = new Dictionary<Scene, List<SceneElement>>();
        for (var i = 0; i < _elements.Count; i++)
        {
            Scene owner = _owningScenes[i];
            if (!groups.TryGetValue(owner, out var list))
            {
                list = new List<SceneElement>();
                groups.Add(owner, list);
            }
            list.Add(_elements[i]);
        }

        // A failure in one scene's notification is recorded and the remaining scenes are still
        // notified.
        var notificationFailure = new ContentNotificationDispatch();
        foreach (var kvp in groups)
        {
            try
            {
                kvp.Key.NotifyElementsModified(kvp.Value, _changeType);
            }
            catch (Exception ex)
            {
                notificationFailure.Record(ex);
            }
        }
        notificationFailure.ThrowIfFailed();
    }
}
