/*
 * Sets one normalized group name on a set of scene elements as an undoable command. The
 * constructor records each distinct element's current GroupName. Execute assigns the new name to
 * all of them, and Undo puts back each recorded value. If an assignment throws partway, Apply
 * restores the names it read at its start, logs any rollback failure, and rethrows. The command
 * never merges.
 */
using System.Linq;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Commands;

public sealed class SetElementGroupNameCommand : IUndoRedoCommand, IAffectsSceneElements
{
    private readonly (SceneElement Element, string? Previous)[] _before;
    private readonly string? _name;

    public string Description => LocalizationManager.Instance.Get("LayersRenameGroup");
    public IReadOnlyList<SceneElement> AffectedElements { get; }
    public DateTime Timestamp { get; } = DateTime.UtcNow;

    public SetElementGroupNameCommand(IEnumerable<SceneElement> elements, string? name)
    {
        // Distinct keeps duplicates out, so each element is recorded and rolled back once.
        _before = elements.Distinct().Select(element => (element, element.GroupName)).ToArray();
        _name = SceneElement.NormalizeName(name);
        AffectedElements = _before.Select(item => item.Element).ToArray();
    }

    public void Execute() => Apply(false);
    public void Undo() => Apply(true);

    private void Apply(bool undo)
    {
        // These are the names read at the start of this Apply call, not the constructor's values,
        // so a failed Undo rolls back to the post-Execute names.
        var previous = _before.Select(item => item.Element.GroupName).ToArray();
        try
        {
            foreach (var item in _before) item.Element.GroupName = undo ? item.Previous : _name;
        }
        catch
        {
            for (var index = 0; index < _before.Length; index++)
            {
                try { _before[index].Element.GroupName = previous[index]; }
                catch (Exception exception) { Engine.Diagnostics.DiagnosticsLogger.Error("SetElementGroupNameCommand.Rollback", exception); }
            }
            throw;
        }
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;

    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();

    public void Dispose()
    {
    }
}
