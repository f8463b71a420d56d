/*
 * Sets an element's lock flag and restores the value the flag had when the command was
 * constructed.
 */
using System;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Commands;

public sealed class SetElementLockedCommand : IUndoRedoCommand
{
    private readonly SceneElement _element;
    private readonly bool _newLocked;
    private readonly bool _prevLocked;

    public string Description { get; }
    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public SetElementLockedCommand(SceneElement element, bool locked)
    {
        _element = element ?? throw new ArgumentNullException(nameof(element));
        _newLocked = locked;
        // Read at construction, so Undo returns to that value even if the flag changed between
        // construction and Execute.
        _prevLocked = element.IsLocked;
        Description = locked ? "Заблокировать элемент" : "Разблокировать элемент";
    }

    public void Execute() => _element.IsLocked = _newLocked;
    public void Undo() => _element.IsLocked = _prevLocked;
    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
    public void Dispose() { }
}
