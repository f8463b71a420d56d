/*
 * Reorders elements by giving each a ZIndex equal to its position in the supplied list. Execute
 * applies these positions and Undo restores the ZIndex values read at construction.
 */
using System.Linq;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Commands;

public sealed class SetElementsLayerOrderCommand : IUndoRedoCommand
{
    private readonly IReadOnlyList<(SceneElement Element, int Before, int After)> _items;

    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public SetElementsLayerOrderCommand(IReadOnlyList<SceneElement> orderedElements, string description)
    {
        ArgumentNullException.ThrowIfNull(orderedElements);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);
        // An empty list or a repeated element is rejected, so each element gets exactly one target
        // index.
        if (orderedElements.Count == 0) throw new ArgumentException("Layer order cannot be empty.", nameof(orderedElements));
        if (orderedElements.Distinct().Count() != orderedElements.Count)
            throw new ArgumentException("Layer order contains duplicate elements.", nameof(orderedElements));
        // For a list [a, b, c] with ZIndex 5, 2 and 9, After becomes 0, 1 and 2, and Undo writes
        // back 5, 2 and 9.
        _items = orderedElements.Select((element, index) => (element, element.ZIndex, index)).ToArray();
        Description = description;
    }

    public string Description { get; }

    public void Execute()
    {
        foreach (var item in _items) item.Element.ZIndex = item.After;
    }

    public void Undo()
    {
        foreach (var item in _items) item.Element.ZIndex = item.Before;
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;

    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();

    public void Dispose() { }
}
