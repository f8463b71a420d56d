/*
 * Undo-history commands that remove or erase elements of a Scene. The removal command stores each
 * element with its index, captures animation entries and removes the elements on Execute, and on
 * Undo reinserts them in ascending index order before restoring those entries. The erase command
 * holds before and after snapshots: Execute applies after-states to retained elements and removes
 * the rest, and Undo resets the whole element list, restores before-states and restores the
 * complete animation set. The erase command owns its snapshots and disposes them once, after which
 * Execute and Undo throw.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Snapshots;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CallaVia.Studio.Commands;

/// <summary>One original-index tuple for an ordered collection of removed elements.</summary>
internal readonly record struct RemovedElementState(int OriginalIndex, CallaVia.Studio.Domain.Elements.SceneElement Element);

/// <summary>The one durable history contract for a completed element removal transaction.</summary>
internal sealed class CompletedElementRemovalCommand : SceneCommandBase
{
    private readonly List<RemovedElementState> _removed;
    private List<AnimationEntryDto> _capturedEntries;
    public override long EstimatedRetainedBytes => ElementMemoryEstimate.Of(_removed.Select(item => item.Element));
    internal CompletedElementRemovalCommand(Scene scene, IEnumerable<RemovedElementState> removed, List<AnimationEntryDto> capturedEntries)
        : base(scene, "Стереть элементы")
    {
        // Ascending order makes earlier inserts land before later targets: removing B (1) and D
        // (3) from [A,B,C,D] leaves [A,C]; inserting B at 1 gives [A,B,C], then D at 3 gives
        // [A,B,C,D].
        _removed = removed?.OrderBy(item => item.OriginalIndex).ToList() ?? throw new ArgumentNullException(nameof(removed));
        _capturedEntries = capturedEntries ?? throw new ArgumentNullException(nameof(capturedEntries));
        Description = $"Стереть элементы ({_removed.Count})";
    }
    public override void Execute()
    {
        var ids = new HashSet<string>(_removed.Select(item => item.Element.Id));
        // Captured again on each Execute, including redo, which replaces the list passed to the
        // constructor, so Undo restores the entries as they were just before this removal.
        _capturedEntries = AnimationUndoSnapshot.CaptureForElements(Scene, ids);
        Scene.RemoveElements(_removed.Select(item => item.Element));
    }
    public override void Undo()
    {
        RestoreElements(Scene, _removed);
        AnimationUndoSnapshot.Restore(Scene, _capturedEntries);
    }
    internal static void RestoreElements(Scene scene, IReadOnlyList<RemovedElementState> removed)
    {
        // An empty list leaves the scene untouched and skips the SetElements call.
        if (removed.Count == 0) return;
        var elements = scene.GetElementsCopy();
        foreach (var item in removed.OrderBy(item => item.OriginalIndex))
            if (!elements.Contains(item.Element)) elements.Insert(Math.Clamp(item.OriginalIndex, 0, elements.Count), item.Element);
        scene.SetElements(elements);
    }
}

/// <summary>One atomic erase command with snapshots owned by its public history lifetime.</summary>
internal sealed class CompletedVectorEraseCommand : SceneCommandBase, IAffectsSceneElements
{
    private readonly IReadOnlyList<SceneElement> _affectedElements;
    private readonly IReadOnlyList<SceneElement> _retainedElements;
    private readonly IReadOnlyList<SceneElement> _removedElements;
    /// <summary>
    /// The complete element list from before the erase, so Undo can restore membership and order
    /// with one SetElements call.
    /// </summary>
    private readonly IReadOnlyList<SceneElement> _originalSceneElements;
    private readonly IElementSnapshot[] _before;
    private readonly IElementSnapshot[] _afterRetained;
    private List<AnimationEntryDto>? _originalAnimations;
    private bool _disposed;

    /// <summary>
    /// Takes ownership of both snapshot arrays: <paramref name="before"/> runs parallel to
    /// <paramref name="affected"/>, <paramref name="afterRetained"/> to <paramref name="retained"/>.
    /// </summary>
    internal CompletedVectorEraseCommand(
        Scene scene,
        IReadOnlyList<SceneElement> affected,
        IElementSnapshot[] before,
        IReadOnlyList<SceneElement> retained,
        IElementSnapshot[] afterRetained,
        IReadOnlyList<SceneElement> removed,
        IReadOnlyList<SceneElement> originalSceneElements,
        List<AnimationEntryDto>? originalAnimations)
        : base(scene, "Стереть")
    {
        _affectedElements = affected;
        _before = before;
        _retainedElements = retained;
        _afterRetained = afterRetained;
        _removedElements = removed;
        _originalSceneElements = originalSceneElements;
        _originalAnimations = originalAnimations;
    }

    public IReadOnlyList<SceneElement> AffectedElements => _affectedElements;
    public override long EstimatedRetainedBytes
    {
        get
        {
            // A disposed command has released its snapshots and reports no retained memory.
            if (_disposed) return 0L;
            long total = ElementMemoryEstimate.Of(_removedElements);
            foreach (var snapshot in _before) total += snapshot.EstimatedBytes;
            foreach (var snapshot in _afterRetained) total += snapshot.EstimatedBytes;
            return total;
        }
    }
    public override void Execute()
    {
        ThrowIfDisposed();
        // After-snapshots are applied pairwise by index to retained elements, and one notification
        // then covers all of them.
        for (var index = 0; index < _retainedElements.Count; index++) _afterRetained[index].Restore(_retainedElements[index]);
        if (_retainedElements.Count > 0) Scene.NotifyElementsModified(_retainedElements, SceneElementChangeType.Geometry);
        Scene.RemoveElements(_removedElements);
    }
    public override void Undo()
    {
        ThrowIfDisposed();
        // Resetting the whole list first brings back removed elements and the original order
        // before the before-snapshots are applied.
        Scene.SetElements(_originalSceneElements);
        for (var index = 0; index < _affectedElements.Count; index++) _before[index].Restore(_affectedElements[index]);
        if (_affectedElements.Count > 0) Scene.NotifyElementsModified(_affectedElements, SceneElementChangeType.Geometry);
        AnimationUndoSnapshot.RestoreCompleteEntrySet(Scene, _originalAnimations);
    }
    public override void Dispose()
    {
        // Repeated calls return early, so each snapshot is disposed at most once.
        if (_disposed) return;
        _disposed = true;
        DisposeSnapshots(_before, "before");
        DisposeSnapshots(_afterRetained, "after");
        _originalAnimations = null;
    }
    private static void DisposeSnapshots(IEnumerable<IElementSnapshot> snapshots, string owner)
    {
        // Each failure is logged on its own, so one snapshot that throws does not stop the others
        // from being disposed.
        foreach (var snapshot in snapshots)
            try { snapshot.Dispose(); }
            catch (Exception exception) { Engine.Diagnostics.DiagnosticsLogger.Error("CompletedVectorEraseCommand.DisposeSnapshots." + owner, exception); }
    }
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
