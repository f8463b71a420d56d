/*
 * Changes a scene's title through the project as an undoable command. The old title is captured at
 * construction. Execute sets the new title, and Undo restores the old one.
 */
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Commands;

internal sealed class SetSceneTitleCommand(Project project, Scene scene, string title,
    string description, Action<bool>? validateBeforeFirstCommit = null) : IUndoRedoCommand, IEffectiveHistoryCommand
{
    private readonly Project _project = project ?? throw new ArgumentNullException(nameof(project));
    private readonly Scene _scene = scene ?? throw new ArgumentNullException(nameof(scene));
    private readonly string _before = scene.Metadata.Title;
    private readonly string _after = title ?? throw new ArgumentNullException(nameof(title));
    /// <summary>
    /// Passed only on the first Execute and cleared afterwards, so redo calls skip the validation.
    /// </summary>
    private Action<bool>? _validateBeforeFirstCommit = validateBeforeFirstCommit;

    public DateTime Timestamp { get; } = DateTime.UtcNow;
    public void Execute()
    {
        // HasChanges comes from whatever SetSceneTitle returns for the forward change.
        HasChanges = _project.SetSceneTitle(_scene, _after, _validateBeforeFirstCommit);
        _validateBeforeFirstCommit = null;
    }
    /// <summary>
    /// The result of the undo call is ignored and does not update HasChanges.
    /// </summary>
    public void Undo() => _project.SetSceneTitle(_scene, _before);
    public string Description { get; } = description;
    public bool HasChanges { get; private set; }
    public bool CanMergeWith(IUndoRedoCommand other) => false;
    public IUndoRedoCommand MergeWith(IUndoRedoCommand other) => throw new NotSupportedException();
    public void Dispose() { }
}
