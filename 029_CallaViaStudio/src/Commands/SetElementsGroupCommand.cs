/*
 * Puts a set of elements into one group, or ungroups them when the id is null, as an undoable
 * command. Construction captures each element's old group id and name. For elements whose group
 * actually changes and whose text properties hold a math-ink answer, it also captures that answer
 * and the render-suppressed flag. Execute applies the new id, clears group names and detaches
 * those answers. Undo puts every captured value back.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.MathInk;

namespace CallaVia.Studio.Commands;

public sealed class SetElementsGroupCommand : IUndoRedoCommand
{
    private readonly IReadOnlyList<(SceneElement element, string? oldId, string? oldName)> _items;
    private readonly string? _newGroupId;
    private readonly IReadOnlyList<(SceneElement element, MathInkAnswerMetadata answer, bool hidden)> _bindings;

    public string Description { get; }
    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public SetElementsGroupCommand(IEnumerable<SceneElement> elements, string? newGroupId)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // Old values are read here, before any change, and an empty set throws.
        _items = elements.Select(e => (e, e.GroupId, e.GroupName)).ToList();
        if (_items.Count == 0) throw new ArgumentException("Пустое выделение", nameof(elements));
        _newGroupId = newGroupId;
        // Only elements whose group id changes lose their answer: regrouping an element already in
        // group "g" into "g" leaves it bound.
        _bindings = _items
            .Where(item => item.oldId != newGroupId)
            .Select(item => item.element)
            .Where(element => element.Properties is TextProperties { MathInkAnswer: not null })
            .Select(element => (element, element.GetProperties<TextProperties>().MathInkAnswer!, element.IsRenderSuppressed))
            .ToArray();
        // The description counts every element, including ones whose group is unchanged.
        Description = newGroupId != null ? $"Сгруппировать ({_items.Count})" : $"Разгруппировать ({_items.Count})";
    }

    public void Execute()
    {
        foreach (var (element, _, _) in _items)
        {
            element.GroupId = _newGroupId;
            // Порядок и композиция групп управляются метаданными структуры наверху.
            element.GroupName = null;
        }

        foreach (var (element, _, _) in _bindings)
        {
            element.GetProperties<TextProperties>().MathInkAnswer = null;
            // With its answer detached, the element is rendered again.
            element.IsRenderSuppressed = false;
        }
    }

    public void Undo()
    {
        foreach (var (element, oldId, oldName) in _items)
        {
            element.GroupId = oldId;
            element.GroupName = oldName;
        }
        // Re-attaches the answer object captured at construction and its original visibility.
        foreach (var (element, answer, hidden) in _bindings)
        {
            element.GetProperties<TextProperties>().MathInkAnswer = answer;
            element.IsRenderSuppressed = hidden;
        }
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
    public void Dispose() { }
}
