/*
 * Adds an element to the scene right away, then either records that addition as one
 * already-executed undo command or takes the element out again. The constructor suppresses history
 * recording and takes a render edit lease on stroke elements before the add. Both are given back
 * through ReleaseHistorySuppression, which is safe to call repeatedly. Only the first of Commit or
 * Cancel acts. Dispose on a pending scope cancels it, so a using block that never commits leaves
 * the scene unchanged.
 */
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

internal sealed class ElementCreationScope : IElementCreationScope
{
    private readonly Scene _scene;
    private readonly IUndoRedoManager _manager;
    private readonly IHistoryRecorder? _historyRecorder;
    private IDisposable? _historySuppression;
    private readonly ElementRenderEditLeases _renderEdits = new();
    private CreationState _state;

    internal ElementCreationScope(Scene scene, SceneElement element, IUndoRedoManager manager, IHistoryRecorder? historyRecorder)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        Element = element ?? throw new ArgumentNullException(nameof(element));
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _historyRecorder = historyRecorder;
        // Suppression starts before the add, so the add happens while recording is suppressed; a
        // null recorder leaves the field null.
        _historySuppression = _historyRecorder?.Suppress();
        try
        {
            _renderEdits.Acquire(Element);
            _scene.AddElement(Element);
        }
        catch
        {
            ReleaseHistorySuppression();
            throw;
        }
    }

    public SceneElement Element { get; }

    public void Commit()
    {
        if (_state != CreationState.Pending) return;
        try
        {
            var command = new AddedElementCommand(_scene, Element);
            // A false return means the manager refused the command; it was never handed over, so
            // it is disposed here.
            if (!_manager.AddExecutedCommand(command))
            {
                command.Dispose();
                throw new InvalidOperationException("Element creation history commit was rejected as reentrant.");
            }
            _historyRecorder?.RefreshShadows([Element]);
            _state = CreationState.Committed;
        }
        catch
        {
            _scene.RemoveElement(Element);
            _state = CreationState.Cancelled;
            throw;
        }
        finally
        {
            ReleaseHistorySuppression();
        }
    }

    public void Cancel()
    {
        if (_state != CreationState.Pending) return;
        try
        {
            _scene.RemoveElement(Element);
            _state = CreationState.Cancelled;
        }
        finally
        {
            ReleaseHistorySuppression();
        }
    }

    public void Dispose()
    {
        if (_state == CreationState.Disposed) return;
        // A pending scope is cancelled first, so disposing without Commit undoes the add.
        if (_state == CreationState.Pending) Cancel();
        _state = CreationState.Disposed;
        ReleaseHistorySuppression();
    }

    /// <summary>
    /// Leases are closed first; the finally still releases suppression if a lease throws, and
    /// clearing the field makes later calls no-ops.
    /// </summary>
    private void ReleaseHistorySuppression()
    {
        try
        {
            _renderEdits.Dispose();
        }
        finally
        {
            var suppression = _historySuppression;
            _historySuppression = null;
            suppression?.Dispose();
        }
    }

    private enum CreationState
    {
        Pending,
        Committed,
        Cancelled,
        Disposed,
    }
}
