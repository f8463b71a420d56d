/*
 * Changes visibility and/or lock state on a set of scene elements as an undoable command. The
 * constructor records each distinct element's current IsVisible and IsLocked values. Execute
 * applies whichever of the two targets were given, and Undo restores the recorded values. If an
 * assignment throws, the values read at the start of Apply are written back, failures are logged,
 * and the exception is rethrown.
 */
using System.Linq;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Commands;

public sealed class SetElementsLayerStateCommand : IUndoRedoCommand, IAffectsSceneElements
{
    private readonly (SceneElement Element, bool Visible, bool Locked)[] _before;
    /// <summary>
    /// A null target leaves that property untouched in Execute, Undo and rollback alike.
    /// </summary>
    private readonly bool? _visible;
    private readonly bool? _locked;

    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public SetElementsLayerStateCommand(
        IReadOnlyList<SceneElement> elements,
        bool? visible,
        bool? locked,
        string description)
    {
        _before = elements.Distinct().Select(element =>
            (element, element.IsVisible, element.IsLocked)).ToArray();
        AffectedElements = _before.Select(change => change.Element).ToArray();
        _visible = visible;
        _locked = locked;
        Description = description;
    }

    public IReadOnlyList<SceneElement> AffectedElements { get; }
    public string Description { get; }
    public void Execute() => Apply(false);
    public void Undo() => Apply(true);

    private void Apply(bool undo)
    {
        var previous = _before.Select(change => (change.Element.IsVisible, change.Element.IsLocked)).ToArray();
        try
        {
            foreach (var change in _before)
            {
                // For visible = false and locked = null, Execute hides every element and Undo
                // restores each one's original visibility, while IsLocked is never written.
                if (_visible is not null) change.Element.IsVisible = undo ? change.Visible : _visible.Value;
                if (_locked is not null) change.Element.IsLocked = undo ? change.Locked : _locked.Value;
            }
        }
        catch
        {
            // Rollback touches only the properties this command writes, restoring them to the
            // values read before this Apply.
            for (var index = 0; index < _before.Length; index++)
            {
                try
                {
                    if (_visible is not null) _before[index].Element.IsVisible = previous[index].IsVisible;
                    if (_locked is not null) _before[index].Element.IsLocked = previous[index].IsLocked;
                }
                catch (Exception exception)
                {
                    Engine.Diagnostics.DiagnosticsLogger.Error("SetElementsLayerStateCommand.Rollback", exception);
                }
            }
            throw;
        }
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
    public void Dispose() { }
}
