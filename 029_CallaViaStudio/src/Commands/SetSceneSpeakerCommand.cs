/*
 * Replaces the speaker settings in one or more scenes' metadata as a single undoable transaction.
 * Execute writes each After value and Undo writes each Before value. First, every target that is
 * not null is checked with ToBounds against its scene's size. If a metadata assignment throws,
 * every scene is set back to the speaker it had before that call, failures are logged, and the
 * exception is rethrown.
 */
using System.Linq;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Commands;

public sealed class SetSceneSpeakerCommand : IUndoRedoCommand
{
    private readonly (Scene Scene, SceneSpeakerSettings? Before, SceneSpeakerSettings? After)[] _changes;

    public DateTime Timestamp { get; } = DateTime.UtcNow;
    /// <summary>
    /// Before is read from each scene's current Speaker when the command is built, so the command
    /// must be created before the change is applied.
    /// </summary>
    public SetSceneSpeakerCommand(IEnumerable<(Scene Scene, SceneSpeakerSettings After)> changes, string description)
    {
        _changes = changes.Select(c => (c.Scene, c.Scene.Metadata.Speaker, (SceneSpeakerSettings?)c.After)).ToArray();
        Description = description;
    }

    public string Description { get; }

    /// <summary>
    /// Here the caller supplies both states, and either one may be null.
    /// </summary>
    public SetSceneSpeakerCommand(Scene scene, SceneSpeakerSettings? before, SceneSpeakerSettings? after, string description)
    {
        _changes = [(scene, before, after)];
        Description = description;
    }

    public void Execute() => ApplyTransaction(undo: false);
    public void Undo() => ApplyTransaction(undo: true);

    private void ApplyTransaction(bool undo)
    {
        // Completeness is validated before any observer can see an intermediate state.
        foreach (var change in _changes)
        {
            var settings = undo ? change.Before : change.After;
            // The result is discarded; any exception ToBounds throws is raised before any Speaker
            // assignment.
            settings?.ToBounds(change.Scene.Metadata.Size);
        }
        // Captured per call, so rollback returns to the state just before this Execute or Undo,
        // not to the constructor's Before values.
        var previous = _changes.Select(change => change.Scene.Metadata.Speaker).ToArray();
        try
        {
            foreach (var change in _changes)
                change.Scene.Metadata.Speaker = undo ? change.Before : change.After;
        }
        catch
        {
            for (var index = 0; index < _changes.Length; index++)
            {
                try { _changes[index].Scene.Metadata.Speaker = previous[index]; }
                catch (Exception exception) { Engine.Diagnostics.DiagnosticsLogger.Error("SetSceneSpeakerCommand.RollbackObserver", exception); }
            }
            throw;
        }
    }

    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
    public void Dispose() { }
}
