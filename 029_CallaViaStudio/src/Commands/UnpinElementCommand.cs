/*
 * Moves a pinned element into a target scene and, on undo, pins it again with its earlier layer
 * hint and lock state. Animation entries for the element are captured from the target scene during
 * Undo and put back by the next Execute.
 */
using System;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Commands;

public sealed class UnpinElementCommand : IUndoRedoCommand
{
    private readonly Project _project;
    private readonly Scene _targetScene;
    private readonly SceneElement _element;
    private readonly int _prevLayerHint;
    private readonly bool _prevIsLocked;
    private System.Collections.Generic.List<AnimationEntryDto>? _capturedEntries;

    public string Description => "Открепить элемент";
    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public UnpinElementCommand(Project project, Scene targetScene, SceneElement element)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _targetScene = targetScene ?? throw new ArgumentNullException(nameof(targetScene));
        _element = element ?? throw new ArgumentNullException(nameof(element));
        _prevLayerHint = element.LayerHint;
        _prevIsLocked = element.IsLocked;
    }

    public void Execute()
    {
        _project.UnpinElement(_element, _targetScene);
        // _capturedEntries is set only by Undo. The first Execute therefore passes null, and a
        // later Execute passes the entries that Undo captured.
        AnimationUndoSnapshot.Restore(_targetScene, _capturedEntries);
    }

    public void Undo()
    {
        // Captured before pinning, while the element's animation entries still sit in the target
        // scene.
        _capturedEntries = AnimationUndoSnapshot.CaptureForElements(_targetScene, [_element.Id]);
        // Only hints 0 and 2 are reused, and any other value is pinned as 2. IsLocked is then set
        // after pinning, so the original lock state is what remains.
        _project.PinElement(_element, _prevLayerHint is 0 or 2 ? _prevLayerHint : 2);
        _element.IsLocked = _prevIsLocked;
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
    public void Dispose() { }
}
