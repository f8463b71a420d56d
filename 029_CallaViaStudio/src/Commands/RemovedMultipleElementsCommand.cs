/*
 * Removes several elements from a scene and, when a project is supplied, unpins those that were
 * pinned in it through one sub-command per element. Execute captures the scene's elements and all
 * animation entries, removes the elements, then runs the unpin sub-commands. Undo runs in the
 * opposite order: it re-pins first, then restores the element list and the complete animation set.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Commands;

/// <summary>
/// Команда для удаления нескольких элементов со сцены.
/// </summary>
public class RemovedMultipleElementsCommand : SceneCommandBase
{
    private readonly List<SceneElement> _elements;
    /// <summary>
    /// Built once in the constructor from the elements pinned in the project at that time; empty
    /// when no project is given.
    /// </summary>
    private readonly RemovePinnedElementCommand[] _pinnedCommands;
    private IReadOnlyList<SceneElement>? _capturedSceneElements;
    private List<AnimationEntryDto>? _capturedEntries;

    /// <inheritdoc />
    public override long EstimatedRetainedBytes => ElementMemoryEstimate.Of(_elements);

    /// <summary>
    /// Создает команду удаления нескольких элементов.
    /// </summary>
    /// <param name="scene">Сцена, из которой удаляются элементы.</param>
    /// <param name="elements">Удаляемые элементы.</param>
    public RemovedMultipleElementsCommand(Domain.Project.Scene scene, IEnumerable<SceneElement> elements,
        Project? project = null) : base(scene, "Удалить элементы")
    {
        _elements = elements?.ToList() ?? throw new ArgumentNullException(nameof(elements));
        _pinnedCommands = project == null
            ? []
            : _elements.Where(project.PinnedElements.Contains).Select(
                element => new RemovePinnedElementCommand(project, element)).ToArray();
        Description = $"Удалить элементы ({_elements.Count})";
    }

    /// <inheritdoc />
    public override void Execute()
    {
        // Undo hands this back to SetElements to restore the pre-removal element list.
        _capturedSceneElements = Scene.Elements;
        _capturedEntries = AnimationUndoSnapshot.CaptureAll(Scene);
        Scene.RemoveElements(_elements);
        // Unpinning follows the scene removal.
        foreach (RemovePinnedElementCommand command in _pinnedCommands) { command.Execute(); }
    }

    /// <inheritdoc />
    public override void Undo()
    {
        // Pins are restored before the scene elements, the reverse of Execute's order.
        foreach (RemovePinnedElementCommand command in _pinnedCommands) { command.Undo(); }
        if (_capturedSceneElements != null)
        {
            Scene.SetElements(_capturedSceneElements);
        }
        else
        {
            // Fallback when Execute never ran: elements are re-added in reverse order.
            Scene.AddElements(_elements.AsEnumerable().Reverse());
        }

        AnimationUndoSnapshot.RestoreCompleteEntrySet(Scene, _capturedEntries);
    }
}
