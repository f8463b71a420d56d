/*
 * Moves a fixed list of elements by one offset and undoes by moving them by the negated offset,
 * notifying the scene with a Move change after each pass. Two moves of the same element sequence
 * whose timestamps are under a second apart can be merged into one command with the summed offset.
 */
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Commands;

/// <summary>
/// Команда для завершенного перемещения элементов.
/// </summary>
[Obsolete("Используй MultiElementSnapshotCommand через ISceneOperationScopes.BeginMoveOperation. " +
          "Reverse-Move через одинаковый offset стабилен, но теряет recording integration (ContentVersion, Bridge sync). " +
          "Сохранён только для UndoRedoSceneLifecycleTests backward-compat.")]
public class CompletedMoveCommand : SceneCommandBase
{
    private readonly List<SceneElement> _elements;
    private readonly Vector2D _offset;

    /// <summary>
    /// Создает команду завершенного перемещения.
    /// </summary>
    /// <param name="scene">Сцена с элементами.</param>
    /// <param name="elements">Перемещаемые элементы.</param>
    /// <param name="offset">Сдвиг элементов.</param>
    public CompletedMoveCommand(Domain.Project.Scene scene, IEnumerable<SceneElement> elements, Vector2D offset) : base(scene, "Переместить элементы")
    {
        _elements = elements?.ToList() ?? throw new ArgumentNullException(nameof(elements));
        _offset = offset;
        Description = $"Переместить элементы ({_elements.Count})";
    }

    /// <inheritdoc />
    public override void Execute()
    {
        foreach (var element in _elements)
        {
            element.Move(_offset);
        }

        Scene.NotifyElementsModified(_elements, Domain.Project.SceneElementChangeType.Move);
    }

    /// <inheritdoc />
    public override void Undo()
    {
        // Offset (5, -3) is reversed as (-5, 3).
        Vector2D reverseOffset = new(-_offset.X, -_offset.Y);
        foreach (var element in _elements)
        {
            element.Move(reverseOffset);
        }

        Scene.NotifyElementsModified(_elements, Domain.Project.SceneElementChangeType.Move);
    }

    /// <inheritdoc />
    public override bool CanMergeWith(IUndoRedoCommand other)
    {
        // SequenceEqual requires the same elements in the same order; the time check uses the
        // absolute difference, so either command may be the newer one.
        if (other is CompletedMoveCommand moveCmd &&
            moveCmd._elements.SequenceEqual(_elements))
        {
            // Объединяем, если прошло меньше времени между операциями
            return Math.Abs((Timestamp - moveCmd.Timestamp).TotalMilliseconds) < 1000;
        }
        return false;
    }

    /// <inheritdoc />
    public override IUndoRedoCommand MergeWith(IUndoRedoCommand other)
    {
        if (other is CompletedMoveCommand moveCmd)
        {
            // Offsets add component-wise: (2, 0) merged with (3, 1) gives (5, 1), held by a new
            // command rather than by either original.
            Vector2D combinedOffset = new(moveCmd._offset.X + _offset.X, moveCmd._offset.Y + _offset.Y);
            return new CompletedMoveCommand(Scene, _elements, combinedOffset);
        }
        throw new InvalidOperationException("Cannot merge with incompatible command");
    }
}
