/*
 * Removes a pinned element from the project and, on undo, pins it again with the layer hint and
 * lock state that it had when the command was built.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Commands;

public sealed class RemovePinnedElementCommand : IUndoRedoCommand
{
    private readonly Project _project;
    private readonly SceneElement _element;
    private readonly int _layerHint;
    private readonly bool _isLocked;

    public string Description => "Удалить закреплённый элемент";
    public DateTime Timestamp { get; } = DateTime.UtcNow;
    /// <summary>
    /// The estimate covers the removed element that the command keeps alive.
    /// </summary>
    public long EstimatedRetainedBytes => ElementMemoryEstimate.Of(_element);

    public RemovePinnedElementCommand(Project project, SceneElement element)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _element = element ?? throw new ArgumentNullException(nameof(element));
        _layerHint = element.LayerHint;
        _isLocked = element.IsLocked;
    }

    public void Execute() => _project.RemovePinnedElement(_element);

    public void Undo()
    {
        // Only hints 0 and 2 are reused, and any other hint is pinned as 2. For example, a hint of
        // 1 comes back as 2. IsLocked is set after PinElement, so the element ends with the lock
        // state it had before.
        _project.PinElement(_element, _layerHint is 0 or 2 ? _layerHint : 2);
        _element.IsLocked = _isLocked;
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
    public void Dispose() { }
}
