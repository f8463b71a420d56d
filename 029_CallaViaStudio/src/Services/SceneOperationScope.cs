/*
 * Wraps an edit to a set of scene elements in a scope that snapshots each element when it opens
 * and, on disposal, records one undoable command if anything changed. The constructor captures
 * before-snapshots, takes render-edit leases and, when a history recorder is given, suppresses it.
 * Cancel drops the edit without recording, Rollback restores the captured state, and Dispose
 * finishes whichever path applies. On commit the scope captures after-snapshots, skips recording
 * when every element compares equal, and hands a MultiElementSnapshotCommand to the undo manager
 * before notifying the affected scenes. The factory widens move and scale selections with the page
 * groups of Pdf and Pptx elements and maps each element to the project scene that contains it.
 */
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Services;

/// <summary>
/// Commands are recorded only from Dispose, and a second Dispose does nothing, so the caller edits
/// the elements between construction and one Dispose call.
/// </summary>
internal sealed class SceneOperationScope : ISceneOperationScope, ISceneOperationCommitState
{
    private readonly Scene _scene;
    private readonly IUndoRedoManager _manager;
    private readonly SceneElementChangeType _changeType;
    private readonly string _description;
    private readonly List<SceneElement> _elements;
    /// <summary>
    /// Entry i is the scene notified for element i; when null, every notification goes to _scene.
    /// </summary>
    private readonly IReadOnlyList<Scene>? _owningScenes;
    /// <summary>
    /// Index-aligned with _elements; ownership passes to the command on commit, and otherwise the
    /// snapshots are disposed through DisposeBefore.
    /// </summary>
    private readonly IElementSnapshot[] _before;
    private readonly IDisposable? _historySuppression;
    private readonly IHistoryRecorder? _historyRecorder;
    private readonly ElementRenderEditLeases _renderEdits = new();
    /// <summary>
    /// _cancelled stops recording; _rolledBack also marks that state was restored, which still lets
    /// Dispose refresh history shadows.
    /// </summary>
    private bool _cancelled;
    private bool _rolledBack;
    private bool _disposed;
    public bool IsCommitted { get; private set; }

    internal SceneOperationScope(
        Scene scene,
        IUndoRedoManager manager,
        IEnumerable<SceneElement> elements,
        SceneElementChangeType changeType,
        string description,
        IHistoryRecorder? historyRecorder = null,
        IReadOnlyList<Scene>? owningScenes = null)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _changeType = changeType;
        _description = description;
        // ToList makes a separate list, so the index pairing with _before and _owningScenes cannot
        // shift if the caller's sequence changes later.
        _elements = elements?.ToList() ?? throw new ArgumentNullException(nameof(elements));
        if (owningScenes != null && owningScenes.Count != _elements.Count)
        {
            throw new ArgumentException("owning scene count must match elements count", nameof(owningScenes));
        }

        _owningScenes = owningScenes;
        _historyRecorder = historyRecorder;
        // Suppression lasts until Dispose; the catch below releases it itself, because no Dispose
        // follows a constructor that throws.
        _historySuppression = historyRecorder?.Suppress();
        _before = new IElementSnapshot[_elements.Count];
        try
        {
            for (var i = 0; i < _elements.Count; i++)
            {
                _before[i] = ElementSnapshot.Capture(_elements[i]);
            }

            foreach (var element in _elements)
            {
                _renderEdits.Acquire(element);
            }
        }
        catch
        {
            // A failure partway through leaves later snapshot slots null, hence the
            // null-conditional dispose, and releases only the leases acquired so far.
            try
            {
                _renderEdits.Dispose();
            }
            finally
            {
                foreach (var snapshot in _before) snapshot?.Dispose();
                _historySuppression?.Dispose();
            }

            throw;
        }
    }

    public void Cancel()
    {
        // Cancel leaves the elements in their edited state and only releases leases; Dispose then
        // neither records nor restores, and does not refresh shadows.
        if (_disposed) return;
        _cancelled = true;
        _renderEdits.Dispose();
    }

    public void Rollback()
    {
        if (_disposed) return;
        // The before-snapshots are not disposed here; Dispose reaches CompleteOperation, which
        // sees _cancelled and disposes them.
        _cancelled = true;
        _rolledBack = true;
        // Errors go into the dispatch so that lease release still runs after a failed restore;
        // they are raised afterwards.
        var dispatch = new ContentNotificationDispatch();
        try { RestoreBefore(); }
        catch (Exception exception) { dispatch.Record(exception); }

        try { _renderEdits.Dispose(); }
        catch (Exception exception) { dispatch.Record(exception); }
        dispatch.ThrowIfFailed();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // The nested finally blocks release leases and end suppression even when CompleteOperation
        // throws, for example on a rejected commit.
        try
        {
            CompleteOperation();
        }
        finally
        {
            try
            {
                _renderEdits.Dispose();
            }
            finally
            {
                _historySuppression?.Dispose();
                // This runs after suppression ends, for a committed, trivial or rolled-back
                // operation; only a plain Cancel skips it.
                if (!_cancelled || _rolledBack)
                    _historyRecorder?.RefreshShadows(_elements);
            }
        }
    }

    private void CompleteOperation()
    {
        if (_cancelled || _elements.Count == 0)
        {
            DisposeBefore();
            return;
        }

        var after = new IElementSnapshot[_elements.Count];
        for (var i = 0; i < _elements.Count; i++)
        {
            after[i] = ElementSnapshot.Capture(_elements[i]);
        }

        // When every element compares equal there is nothing to undo, so both snapshot sets are
        // disposed and no command or notification is produced.
        if (IsTrivialGesture(after))
        {
            DisposeBefore();
            for (var i = 0; i < after.Length; i++) after[i]?.Dispose();
            return;
        }

        // A scaled stroke with erase contours that really changed gets its visible bounds
        // recomputed, and its after-snapshot is retaken so the command stores the updated bounds.
        if (_changeType == SceneElementChangeType.Scaled)
        {
            try
            {
                for (var i = 0; i < _elements.Count; i++)
                {
                    if (_elements[i].Properties is StrokeProperties { EraseContourCount: > 0 } &&
                        !_before[i].StateEquals(after[i]))
                    {
                        StrokeVisibleBounds.Update(_elements[i]);
                        var visualAfter = ElementSnapshot.Capture(_elements[i]);
                        after[i]?.Dispose();
                        after[i] = visualAfter;
                    }
                }
            }
            catch (Exception exception)
            {
                _cancelled = true;
                _rolledBack = true;
                var dispatch = new ContentNotificationDispatch();
                dispatch.Record(exception);
                try
                {
                    try { RestoreBefore(); }
                    catch (Exception restoreException) { dispatch.Record(restoreException); }
                }
                finally
                {
                    DisposeBefore();
                    foreach (var snapshot in after) snapshot?.Dispose();
                }
                dispatch.ThrowIfFailed();
                throw;
            }
        }

        // From here _before and after belong to the command and are no longer disposed by this
        // scope.
        var command = new MultiElementSnapshotCommand(
            _scene, _elements, _before, after, _changeType, _description, _owningScenes);
        // On rejection the already-applied change is undone through the command, which is then
        // disposed; the rolled-back flag makes Dispose refresh shadows before the exception
        // leaves.
        if (!_manager.AddExecutedCommand(command))
        {
            _cancelled = true;
            _rolledBack = true;
            try { command.Undo(); }
            finally { command.Dispose(); }
            throw new InvalidOperationException("Scene operation history commit was rejected as reentrant.");
        }
        // IsCommitted turns true only after the manager has accepted the command; notification
        // follows it.
        IsCommitted = true;
        NotifyOwningScenes();
    }

    private void DisposeBefore()
    {
        for (var i = 0; i < _before.Length; i++)
        {
            _before[i]?.Dispose();
        }
    }

    /// <summary>
    /// Every element is restored even if one fails, scenes are then notified, and all collected
    /// errors are raised at the end.
    /// </summary>
    private void RestoreBefore()
    {
        var dispatch = new ContentNotificationDispatch();
        for (var i = 0; i < _before.Length; i++)
        {
            try { _before[i].Restore(_elements[i]); }
            catch (Exception exception) { dispatch.Record(exception); }
        }

        if (_elements.Count > 0)
        {
            try { NotifyOwningScenes(); }
            catch (Exception exception) { dispatch.Record(exception); }
        }
        dispatch.ThrowIfFailed();
    }

    /// <summary>
    /// One differing pair is enough to make the gesture non-trivial.
    /// </summary>
    private bool IsTrivialGesture(IElementSnapshot[] after)
    {
        for (var i = 0; i < _before.Length; i++)
        {
            if (!_before[i].StateEquals(after[i])) return false;
        }
        return true;
    }

    private void NotifyOwningScenes()
    {
        if (_owningScenes == null)
        {
            _scene.NotifyElementsModified(_elements, _changeType);
            return;
        }

        // Elements [a, b, c] with owners [S1, S2, S1] group as S1: [a, c] and S2: [b], so each
        // scene gets one notification, and a failure in one scene does not stop the others.
        var byScene = new Dictionary<Scene, List<SceneElement>>();
        for (var i = 0; i < _elements.Count; i++)
        {
            var scene = _owningScenes[i];
            if (!byScene.TryGetValue(scene, out var elements))
            {
                elements = [];
                byScene.Add(scene, elements);
            }
            elements.Add(_elements[i]);
        }

        var dispatch = new ContentNotificationDispatch();
        foreach (var pair in byScene)
        {
            try { pair.Key.NotifyElementsModified(pair.Value, _changeType); }
            catch (Exception exception) { dispatch.Record(exception); }
        }
        dispatch.ThrowIfFailed();
    }
}

public sealed class SceneOperationScopes(
    IUndoRedoManager manager,
    IHistoryRecorder? historyRecorder = null,
    Project? project = null) : ISceneOperationScopes
{
    /// <summary>
    /// Move and scale operations expand page groups and resolve owning scenes; transform and
    /// property operations use the given elements and notify only the passed scene.
    /// </summary>
    private readonly IUndoRedoManager _manager = manager ?? throw new ArgumentNullException(nameof(manager));
    private readonly IHistoryRecorder? _historyRecorder = historyRecorder;
    private readonly Project? _project = project;
    private readonly PdfPageSynchronizationService _pdfSynchronization = new();

    public ISceneOperationScope BeginScaleOperation(Scene scene, IEnumerable<SceneElement> elements)
    {
        var operationElements = ExpandPageGroups(elements);
        return new SceneOperationScope(
            scene, _manager, operationElements, SceneElementChangeType.Scaled,
            "Масштабировать элементы", _historyRecorder,
            ResolveOwningScenes(scene, operationElements));
    }

    public ISceneOperationScope BeginMoveOperation(Scene scene, IEnumerable<SceneElement> elements)
    {
        var operationElements = ExpandPageGroups(elements);
        return new SceneOperationScope(
            scene, _manager, operationElements, SceneElementChangeType.Moved,
            "Переместить элементы", _historyRecorder,
            ResolveOwningScenes(scene, operationElements));
    }

    public ISceneOperationScope BeginTransformOperation(Scene scene, IEnumerable<SceneElement> elements) =>
        new SceneOperationScope(
            scene, _manager, elements, SceneElementChangeType.PropertiesChanged,
            "Изменить элементы", _historyRecorder);

    public ISceneOperationScope BeginPropertyOperation(Scene scene, IEnumerable<SceneElement> elements, string description) =>
        new SceneOperationScope(
            scene, _manager, elements, SceneElementChangeType.PropertiesChanged,
            description, _historyRecorder);

    private IReadOnlyList<SceneElement> ExpandPageGroups(IEnumerable<SceneElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // Distinct removes duplicate selections; looping over a ToArray copy lets group members be
        // appended during the loop, and appended members are not expanded again.
        var expanded = elements.Distinct().ToList();
        if (_project == null) return expanded;
        foreach (var element in expanded.ToArray())
        {
            if (element.Type is ElementType.Pdf or ElementType.Pptx)
            {
                foreach (var pageElement in _pdfSynchronization.GetGroupElements(element, _project))
                {
                    // The Contains check keeps a group member that was already selected, including
                    // the element itself, from being added twice.
                    if (!expanded.Contains(pageElement)) expanded.Add(pageElement);
                }
            }
        }

        return expanded;
    }

    private IReadOnlyList<Scene>? ResolveOwningScenes(Scene fallback, IReadOnlyList<SceneElement> elements)
    {
        // Without a project, null makes every notification go to the passed scene.
        if (_project == null) return null;
        // Each element maps to the first project scene whose elements contain it, or to the
        // fallback when none does.
        return elements.Select(element =>
            _project.Scenes.FirstOrDefault(scene => scene.Elements.Contains(element)) ?? fallback).ToArray();
    }
}
