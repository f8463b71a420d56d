/*
 * Removes one element from a scene. Execute snapshots the full element list and every animation
 * entry before removing, and Undo sets both back, so the element returns to its former position
 * among the others. If Undo runs without a prior Execute, the element is re-added with AddElement
 * instead.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Commands;

/// <summary>
/// Команда для удаления элемента со сцены.
/// </summary>
public class RemovedElementCommand : SceneCommandBase
{
    private readonly SceneElement _element;
    private List<SceneElement>? _capturedSceneElements;
    private List<AnimationEntryDto>? _capturedEntries;

    /// <inheritdoc />
    public override long EstimatedRetainedBytes => ElementMemoryEstimate.Of(_element);

    /// <summary>
    /// Создает команду удаления элемента.
    /// </summary>
    /// <param name="scene">Сцена, из которой удаляется элемент.</param>
    /// <param name="element">Удаляемый элемент.</param>
    public RemovedElementCommand(Domain.Project.Scene scene, SceneElement element) : base(scene, "Удалить элемент")
    {
        _element = element ?? throw new ArgumentNullException(nameof(element));
    }

    /// <inheritdoc />
    public override void Execute()
    {
        // Copied before removal so SetElements in Undo restores the original ordering.
        _capturedSceneElements = Scene.Elements.ToList();
        _capturedEntries = AnimationUndoSnapshot.CaptureAll(Scene);
        Scene.RemoveElement(_element);
    }

    /// <inheritdoc />
    public override void Undo()
    {
        if (_capturedSceneElements != null)
        {
            Scene.SetElements(_capturedSceneElements);
        }
        else
        {
            // Only reached when Execute never ran; the element is then re-added by AddElement
            // rather than put back at its former position.
            Scene.AddElement(_element);
        }

        AnimationUndoSnapshot.RestoreCompleteEntrySet(Scene, _capturedEntries);
    }
}
