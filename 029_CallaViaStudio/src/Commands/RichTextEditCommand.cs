/*
 * Records a rich-text edit to one scene element as an undoable command. On the first Execute it
 * captures the text session's selection and an element snapshot, runs the supplied mutation, and
 * captures both again. It then wraps the before and after snapshots in a
 * MultiElementSnapshotCommand, which all later Execute and Undo calls replay while the selection
 * is restored around them. A second constructor builds an already-executed command from snapshots
 * taken elsewhere. Typing commands on the same session and editing group can merge into one that
 * spans from the first command's before-selection to the last one's after-selection.
 */
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Commands;

internal sealed class RichTextEditCommand : IUndoRedoCommand, IAffectsSceneElements, IEffectiveHistoryCommand
{
    private readonly SceneElement _element;
    private readonly Scene? _scene;
    private readonly TextEditingSession _session;
    private TextEditingSession.SelectionState _beforeSelection;
    private TextEditingSession.SelectionState _afterSelection;
    /// <summary>
    /// Copied from the session on the first Execute; CanMergeWith requires equal values, so edits
    /// from different editing groups never combine.
    /// </summary>
    private long _editingGroup;
    private readonly bool _mergeTyping;
    private readonly bool _includeSelectionChanges;
    /// <summary>
    /// The mutation runs at most once and is cleared in the finally block. If that first run fails,
    /// a later Execute throws "Missing rich text mutation." because no snapshot command was built.
    /// </summary>
    private Action? _mutation;
    /// <summary>
    /// Holds the before snapshot only until the snapshot command takes it over. After a failed
    /// Execute it stays here, and Dispose releases it.
    /// </summary>
    private IElementSnapshot? _initialBefore;
    private IUndoRedoCommand? _snapshotCommand;
    private bool _disposed;

    public string Description { get; }
    public bool HasChanges { get; private set; }
    public DateTime Timestamp { get; private set; }
    public IReadOnlyList<SceneElement> AffectedElements { get; }
    /// <summary>
    /// Prefers the snapshot command's figure, then the pending before snapshot, else 0.
    /// </summary>
    public long EstimatedRetainedBytes => _snapshotCommand?.EstimatedRetainedBytes ?? _initialBefore?.EstimatedBytes ?? 0;

    public RichTextEditCommand(SceneElement element, TextEditingSession session, Action mutation,
        string description, bool mergeTyping, Scene? scene = null, bool includeSelectionChanges = false)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(mutation);
        // The session must edit the same Properties object as the element, so that the captured
        // selection and snapshot describe the same text. Execute checks this again.
        if (!ReferenceEquals(element.Properties, session.Properties))
            throw new ArgumentException("Text session must belong to the edited element.", nameof(session));
        _element = element;
        _scene = scene;
        _session = session;
        _mutation = mutation;
        Description = description;
        Timestamp = DateTime.UtcNow;
        _mergeTyping = mergeTyping;
        _includeSelectionChanges = includeSelectionChanges;
        AffectedElements = [element];
    }

    /// <summary>
    /// Used only by MergeWith, whose initializer supplies _snapshotCommand. The mutation stays
    /// null, and HasChanges is set true without comparing states.
    /// </summary>
    private RichTextEditCommand(RichTextEditCommand first, RichTextEditCommand last)
    {
        _element = first._element;
        _scene = first._scene;
        _session = first._session;
        _beforeSelection = first._beforeSelection;
        _afterSelection = last._afterSelection;
        _editingGroup = first._editingGroup;
        _mergeTyping = true;
        _includeSelectionChanges = first._includeSelectionChanges;
        AffectedElements = first.AffectedElements;
        Description = first.Description;
        Timestamp = last.Timestamp;
        HasChanges = true;
    }

    /// <summary>
    /// Chains with an empty mutation and mergeTyping false, then drops the mutation. The command
    /// therefore starts in its replay state, and Execute and Undo go straight to the snapshot
    /// command.
    /// </summary>
    internal RichTextEditCommand(
        SceneElement element,
        TextEditingSession session,
        IElementSnapshot before,
        IElementSnapshot after,
        TextEditingSession.SelectionState beforeSelection,
        TextEditingSession.SelectionState afterSelection,
        string description)
        : this(element, session, () => { }, description, false)
    {
        HasChanges = !before.StateEquals(after);
        _beforeSelection = beforeSelection;
        _afterSelection = afterSelection;
        _mutation = null;
        _snapshotCommand = new MultiElementSnapshotCommand(
            null,
            AffectedElements,
            [before],
            [after],
            SceneElementChangeType.Modified,
            description);
    }

    public void Execute()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // On redo, or after the snapshot constructor, the stored snapshots are replayed and the
        // after-selection is restored instead of running the mutation again.
        if (_snapshotCommand is not null)
        {
            _snapshotCommand.Execute();
            _session.RestoreSelection(_afterSelection);
            return;
        }
        if (!ReferenceEquals(_element.Properties, _session.Properties))
            throw new InvalidOperationException("The edited element properties were replaced.");
        _editingGroup = _session.EditingGroup;
        _beforeSelection = _session.CaptureSelection();
        var before = _initialBefore = ElementSnapshot.Capture(_element);
        IElementSnapshot? after = null;
        try
        {
            (_mutation ?? throw new InvalidOperationException("Missing rich text mutation."))();
            after = ElementSnapshot.Capture(_element);
            var contentChanged = !before.StateEquals(after);
            _afterSelection = _session.CaptureSelection();
            // A caret move with no text change counts as a change only when
            // includeSelectionChanges is true.
            HasChanges = contentChanged ||
                (_includeSelectionChanges && _beforeSelection != _afterSelection);
            // The scene is notified only when content changed, and never for selection-only edits.
            if (contentChanged)
                _scene?.NotifyElementsModified(AffectedElements, SceneElementChangeType.Modified);
            _snapshotCommand = new MultiElementSnapshotCommand(
                _scene,
                AffectedElements,
                [before],
                [after],
                SceneElementChangeType.Modified,
                Description)
            {
                ModificationMergeOwner = _mergeTyping ? _session : null
            };
            // The snapshots now belong to the snapshot command. Clearing these fields keeps
            // Dispose and the catch block from releasing them.
            _initialBefore = null;
            after = null;
        }
        catch
        {
            // The element and the selection are rolled back, and _snapshotCommand stays null, so
            // Undo later throws "has not executed".
            after?.Dispose();
            before.Restore(_element);
            _session.RestoreSelection(_beforeSelection);
            throw;
        }
        finally { _mutation = null; }
    }

    public void Undo()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        (_snapshotCommand ?? throw new InvalidOperationException("Rich text edit has not executed.")).Undo();
        _session.RestoreSelection(_beforeSelection);
    }

    /// <summary>
    /// Both commands must be live typing commands on the same session and group, and both must have
    /// executed. Their snapshot commands must also agree to merge.
    /// </summary>
    public bool CanMergeWith(IUndoRedoCommand other) =>
        !_disposed && _mergeTyping &&
        other is RichTextEditCommand command && !command._disposed && command._mergeTyping &&
        ReferenceEquals(_session, command._session) &&
        _editingGroup == command._editingGroup &&
        _snapshotCommand is not null &&
        command._snapshotCommand is not null &&
        _snapshotCommand.CanMergeWith(command._snapshotCommand);

    public IUndoRedoCommand MergeWith(IUndoRedoCommand other)
    {
        if (!CanMergeWith(other) || other is not RichTextEditCommand command)
            throw new InvalidOperationException("Incompatible rich text edit group.");
        return new RichTextEditCommand(this, command)
        {
            _snapshotCommand = _snapshotCommand!.MergeWith(command._snapshotCommand!)
        };
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _mutation = null;
        _initialBefore?.Dispose();
        _initialBefore = null;
        _snapshotCommand?.Dispose();
        _snapshotCommand = null;
    }
}
