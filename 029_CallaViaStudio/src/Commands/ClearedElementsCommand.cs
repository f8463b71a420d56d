/*
 * Removes every element from a scene as one undo step. Execute captures the scene's complete
 * animation set before clearing. Undo re-adds the stored elements first and then restores that
 * full set. Clear operations are never merged with other commands.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Commands;

/// <summary>
/// Команда для очистки всех элементов со сцены.
/// </summary>
public class ClearedElementsCommand : SceneCommandBase
{
    private readonly IReadOnlyList<SceneElement> _clearedElements;
    private List<AnimationEntryDto>? _capturedEntries;

    /// <inheritdoc />
    public override long EstimatedRetainedBytes => ElementMemoryEstimate.Of(_clearedElements);

    /// <summary>
    /// Создает команду очистки элементов.
    /// </summary>
    /// <param name="scene">Сцена для очистки.</param>
    /// <param name="clearedElements">Элементы, которые будут удалены.</param>
    public ClearedElementsCommand(Domain.Project.Scene scene, IEnumerable<SceneElement> clearedElements)
        : base(scene, "Очистить все элементы")
    {
        ArgumentNullException.ThrowIfNull(clearedElements);

        // When the argument is the scene's own Elements instance, that instance is held; any other
        // sequence is copied into an array.
        _clearedElements = ReferenceEquals(clearedElements, scene.Elements)
            ? scene.Elements
            : clearedElements.ToArray();
        Description = $"Очистить все элементы ({_clearedElements.Count})";
    }

    /// <inheritdoc />
    public override void Execute()
    {
        // Taken anew on every Execute, so a redo after an undo captures the animations as they
        // stand then.
        _capturedEntries = AnimationUndoSnapshot.CaptureAll(Scene);
        Scene.ClearElements();
    }

    /// <inheritdoc />
    public override void Undo()
    {
        Scene.AddElements(_clearedElements);
        AnimationUndoSnapshot.RestoreCompleteEntrySet(Scene, _capturedEntries);
    }

    /// <inheritdoc />
    public override bool CanMergeWith(IUndoRedoCommand other)
    {
        // Операции очистки не объединяются
        return false;
    }

    /// <inheritdoc />
    public override IUndoRedoCommand MergeWith(IUndoRedoCommand other)
    {
        // CanMergeWith always returns false, so callers that honour it never reach this.
        throw new NotSupportedException("ClearedElementsCommand cannot be merged");
    }
}
