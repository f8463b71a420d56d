/*
 * Removes scene elements one at a time while history recording is suppressed, first capturing each
 * element's original index and its animation entries. Commit turns everything removed into one
 * already-executed removal command. Rollback, a failed commit, or Dispose on a pending scope puts
 * the elements and animation entries back. Only the first of Commit or Rollback acts, and every
 * ending releases the suppression.
 */
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services;

internal sealed class ElementRemovalScope : IElementRemovalScope
{
    private readonly Scene _scene;
    private readonly IUndoRedoManager _manager;
    private readonly Dictionary<SceneElement, int> _originalIndices;
    private IDisposable? _historySuppression;
    private readonly List<RemovedElementState> _removed = [];
    private readonly HashSet<SceneElement> _removedSet = [];
    private readonly List<AnimationEntryDto> _capturedEntries = [];
    private RemovalState _state;

    internal ElementRemovalScope(Scene scene, IUndoRedoManager manager, IHistoryRecorder? historyRecorder)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _historySuppression = historyRecorder?.Suppress();
        // Indices are taken once here, so each element is restored to the position it had before
        // this scope removed anything.
        _originalIndices = [];
        for (var index = 0; index < scene.Elements.Count; index++) _originalIndices[scene.Elements[index]] = index;
    }

    public bool Remove(SceneElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Returns false, not an exception, once the scope has ended or for an element this scope
        // already removed.
        if (_state != RemovalState.Pending || _removedSet.Contains(element)) return false;
        // Elements added after construction have no recorded index and are refused.
        if (!_originalIndices.TryGetValue(element, out var zIndex)) return false;
        // Entries are captured before removal but kept only if RemoveElement succeeds, so a
        // refused removal leaves no stray entries.
        var entries = AnimationUndoSnapshot.CaptureForElements(_scene, [element.Id]);
        if (!_scene.RemoveElement(element)) return false;
        _capturedEntries.AddRange(entries);
        _removed.Add(new RemovedElementState(zIndex, element));
        _removedSet.Add(element);
        return true;
    }

    public void Commit()
    {
        if (_state != RemovalState.Pending) return;
        try
        {
            // With nothing removed no command is pushed, yet the scope still counts as committed.
            if (_removed.Count > 0)
            {
                var command = new CompletedElementRemovalCommand(_scene, _removed, _capturedEntries);
                if (!_manager.AddExecutedCommand(command))
                {
                    command.Dispose();
                    throw new InvalidOperationException("Element removal history commit was rejected as reentrant.");
                }
            }
            _state = RemovalState.Committed;
        }
        catch
        {
            RestoreRemovedElements();
            _state = RemovalState.RolledBack;
            throw;
        }
        finally
        {
            ReleaseHistorySuppression();
        }
    }

    public void Rollback()
    {
        if (_state != RemovalState.Pending) return;
        try
        {
            RestoreRemovedElements();
            _state = RemovalState.RolledBack;
        }
        finally
        {
            ReleaseHistorySuppression();
        }
    }

    public void Dispose()
    {
        if (_state == RemovalState.Disposed) return;
        if (_state == RemovalState.Pending) Rollback();
        _state = RemovalState.Disposed;
        ReleaseHistorySuppression();
    }

    /// <summary>
    /// Elements go back at their recorded indices first, then the captured animation entries are
    /// reapplied.
    /// </summary>
    private void RestoreRemovedElements()
    {
        CompletedElementRemovalCommand.RestoreElements(_scene, _removed);
        AnimationUndoSnapshot.Restore(_scene, _capturedEntries);
    }

    /// <summary>
    /// Clearing the field keeps repeated calls from Commit, Rollback and Dispose harmless.
    /// </summary>
    private void ReleaseHistorySuppression()
    {
        _historySuppression?.Dispose();
        _historySuppression = null;
    }

    private enum RemovalState
    {
        Pending,
        Committed,
        RolledBack,
        Disposed,
    }
}
