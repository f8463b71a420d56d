/*
 * Renames one scene element as an undoable command, where null is accepted as a name and Undo
 * writes back the previous name.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Commands;

/// <summary>
/// Переименовать элемент сцены.
/// </summary>
public sealed class SetElementNameCommand : IUndoRedoCommand
{
    private readonly SceneElement _element;
    private readonly string? _newName;
    private readonly string? _previousName;

    public string Description => "Переименовать элемент";
    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public SetElementNameCommand(SceneElement element, string? name)
    {
        _element = element ?? throw new ArgumentNullException(nameof(element));
        _newName = name;
        // Captured at construction, so a rename made between construction and Execute is
        // overwritten on undo.
        _previousName = element.Name;
    }

    public void Execute() => _element.Name = _newName;
    public void Undo() => _element.Name = _previousName;

    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
    public void Dispose() { }
}
