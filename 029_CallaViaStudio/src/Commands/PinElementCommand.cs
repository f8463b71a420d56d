/*
 * Pins a scene element at project level with a given layer hint, and undoes this by returning the
 * element to the scene it came from. The undo also restores the element's earlier layer hint, lock
 * state and animation entries. The source scene is looked up once, at construction. When the
 * element belongs to no scene, Undo removes the pinned element from the project instead.
 */
using System;
using System.Linq;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Commands;

public sealed class PinElementCommand : IUndoRedoCommand
{
    private readonly Project _project;
    private readonly SceneElement _element;
    private readonly int _layerHint;
    private readonly Scene? _sourceScene;
    private readonly int _prevLayerHint;
    private readonly bool _prevIsLocked;
    private System.Collections.Generic.List<AnimationEntryDto>? _capturedEntries;

    public string Description { get; }
    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public PinElementCommand(Project project, SceneElement element, int layerHint)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _element = element ?? throw new ArgumentNullException(nameof(element));
        _layerHint = layerHint;
        // The first scene whose Elements contain the element, or null when no scene holds it.
        _sourceScene = project.Scenes.FirstOrDefault(s => s.Elements.Contains(element));
        _prevLayerHint = element.LayerHint;
        _prevIsLocked = element.IsLocked;
        // A hint of 0 gets the background wording, and any other value gets the "over all slides"
        // wording.
        Description = layerHint == 0 ? "Закрепить как фон" : "Закрепить поверх всех слайдов";
    }

    public void Execute()
    {
        if (_sourceScene is not null)
            _capturedEntries = AnimationUndoSnapshot.CaptureForElements(_sourceScene, [_element.Id]);
        _project.PinElement(_element, _layerHint);
    }

    public void Undo()
    {
        if (_sourceScene is not null)
        {
            // Unpinning comes first, then the layer hint and lock state are reset, and the
            // animation entries are restored last.
            _project.UnpinElement(_element, _sourceScene);
            _element.LayerHint = _prevLayerHint;
            _element.IsLocked = _prevIsLocked;
            AnimationUndoSnapshot.Restore(_sourceScene, _capturedEntries);
        }
        else
        {
            _project.RemovePinnedElement(_element);
        }
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
    public void Dispose() { }
}
