using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Services;

/// <summary>
/// Collects one eraser stroke: every erasable element it reaches gets the swept contour added to
/// its erase mask; Commit records one geometry command, Rollback puts the first captured state
/// back.
/// </summary>
internal sealed class VectorEraseScope : IVectorEraseScope
{
    private readonly Scene _scene;
    private readonly IUndoRedoManager _manager;
    private readonly List<SceneElement> _originalSceneElements;
    private readonly List<SceneElement> _affected = [];
    private readonly List<IElementSnapshot> _before = [];
    private readonly List<AnimationEntryDto> _originalAnimations;
    private IDisposable? _historySuppression;
    private EraseState _state;

    internal VectorEraseScope(Scene scene, IUndoRedoManager manager, IHistoryRecorder? historyRecorder)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _originalSceneElements = scene.GetElementsCopy();
        _originalAnimations = AnimationUndoSnapshot.CaptureAll(scene);
        _historySuppression = historyRecorder?.Suppress();
    }

    public bool Apply(SceneElement element, ReadOnlySpan<double> contour)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (_state != EraseState.Pending || element.Properties is not StrokeProperties stroke) return false;
        if (!_originalSceneElements.Contains(element)) return false;
        // The before-geometry is taken on the first touch only, so undo returns to the state from
        // before the whole stroke.
        var first = !_affected.Contains(element);
        var snapshot = first ? ElementSnapshot.Capture(element) : null;
        if (!stroke.AddEraseContour(contour))
        {
            snapshot?.Dispose();
            return false;
        }
        if (first)
        {
            _affected.Add(element);
            _before.Add(snapshot!);
        }
        _scene.NotifyElementsModified([element], SceneElementChangeType.Geometry);
        return true;
    }

    public void Commit()
    {
        if (_state != EraseState.Pending) return;
        try
        {
            if (_affected.Count > 0)
            {
                var after = _affected.Select(ElementSnapshot.Capture).ToArray();
                var command = new CompletedVectorEraseCommand(
                    _scene, _affected.ToList(), _before.ToArray(), _affected.ToList(), after, [],
                    _originalSceneElements, _originalAnimations);
                if (!_manager.AddExecutedCommand(command))
                {
                    command.Dispose();
                    throw new InvalidOperationException("Vector erase history commit was rejected as reentrant.");
                }
            }
            _state = EraseState.Committed;
        }
        catch
        {
            RestoreBefore();
            _state = EraseState.RolledBack;
            throw;
        }
        finally
        {
            ReleaseHistorySuppression();
        }
    }

    public void Rollback()
    {
        if (_state != EraseState.Pending) return;
        try
        {
            RestoreBefore();
            _state = EraseState.RolledBack;
        }
        finally
        {
            ReleaseHistorySuppression();
        }
    }

    public void Dispose()
    {
        if (_state == EraseState.Disposed) return;
        // A scope disposed while pending rolls back, so no erase survives without a history entry.
        if (_state == EraseState.Pending) Rollback();
        if (_state == EraseState.RolledBack)
            foreach (var snapshot in _before) snapshot.Dispose();
        _state = EraseState.Disposed;
        ReleaseHistorySuppression();
    }

    private void RestoreBefore()
    {
        for (var index = 0; index < _affected.Count; index++) _before[index].Restore(_affected[index]);
        if (_affected.Count > 0) _scene.NotifyElementsModified(_affected, SceneElementChangeType.Geometry);
    }

    private void ReleaseHistorySuppression()
    {
        _historySuppression?.Dispose();
        _historySuppression = null;
    }

    private enum EraseState
    {
        Pending,
        Committed,
        RolledBack,
        Disposed,
    }
}
