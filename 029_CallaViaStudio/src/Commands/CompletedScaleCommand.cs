/*
 * Scales a fixed list of elements about one center by a factor and undoes by scaling about the
 * same center by the reciprocal, notifying the scene with a Resize change after each pass. Two
 * scales of the same element sequence about exactly the same center, with timestamps under a
 * second apart, can be merged into one command whose factor is the product.
 */
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Commands;

/// <summary>
/// Команда для завершенного масштабирования элементов.
/// </summary>
[Obsolete("Используй MultiElementSnapshotCommand через ISceneOperationScopes.BeginScaleOperation. " +
          "Reverse-Scale (1/factor) накапливает float-drift через циклы undo/redo на Stroke points — " +
          "именно тот баг, который snapshot pattern должен был устранить. " +
          "Сохранён только для UndoRedoSceneLifecycleTests backward-compat.")]
public class CompletedScaleCommand : SceneCommandBase
{
    private readonly List<SceneElement> _elements;
    private readonly Point2D _center;
    private readonly double _scaleFactor;

    /// <summary>
    /// Создает команду завершенного масштабирования.
    /// </summary>
    /// <param name="scene">Сцена с элементами.</param>
    /// <param name="elements">Масштабируемые элементы.</param>
    /// <param name="center">Центр масштабирования.</param>
    /// <param name="scaleFactor">Коэффициент масштабирования.</param>
    public CompletedScaleCommand(Domain.Project.Scene scene, IEnumerable<SceneElement> elements, Point2D center, double scaleFactor) : base(scene, "Масштабировать элементы")
    {
        _elements = elements?.ToList() ?? throw new ArgumentNullException(nameof(elements));
        _center = center;
        _scaleFactor = scaleFactor;
        Description = $"Масштабировать элементы ({_elements.Count})";
    }

    /// <inheritdoc />
    public override void Execute()
    {
        foreach (var element in _elements)
        {
            element.Scale(_center, _scaleFactor);
        }

        Scene.NotifyElementsModified(_elements, Domain.Project.SceneElementChangeType.Resize);
    }

    /// <inheritdoc />
    public override void Undo()
    {
        // Инвертируем масштабирование
        double inverseScale = 1.0 / _scaleFactor;
        // Factor 2 is undone by scaling with 0.5 about the same center.
        foreach (var element in _elements)
        {
            element.Scale(_center, inverseScale);
        }

        Scene.NotifyElementsModified(_elements, Domain.Project.SceneElementChangeType.Resize);
    }

    /// <inheritdoc />
    public override bool CanMergeWith(IUndoRedoCommand other)
    {
        if (other is CompletedScaleCommand scaleCmd &&
            scaleCmd._elements.SequenceEqual(_elements) &&
            scaleCmd._center.X == _center.X &&
            scaleCmd._center.Y == _center.Y)
        {
            // Объединяем, если прошло меньше времени между операциями
            return Math.Abs((Timestamp - scaleCmd.Timestamp).TotalMilliseconds) < 1000;
        }
        return false;
    }

    /// <inheritdoc />
    public override IUndoRedoCommand MergeWith(IUndoRedoCommand other)
    {
        if (other is CompletedScaleCommand scaleCmd)
        {
            // Factors multiply: 2 merged with 1.5 gives 3, which Undo then reverts with 1/3.
            double combinedScale = scaleCmd._scaleFactor * _scaleFactor;
            return new CompletedScaleCommand(Scene, _elements, _center, combinedScale);
        }
        throw new InvalidOperationException("Cannot merge with incompatible command");
    }
}
