/*
 * Brackets one rich-text editing window with element snapshots. The constructor records the model
 * and selection before input, Apply runs mutations and reverts if one throws, and Confirm records
 * the latest committed IME state. Complete keeps the current state or rolls back to the last
 * confirmation, then hands any real change to the undo history as one RichTextEditCommand. Cancel
 * and Dispose restore the starting state, and whichever path ends the edit raises Completed once.
 */
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Snapshots;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Services;

/// <summary>Uses IME confirmations as private history checkpoints for one rich-text edit window.</summary>
internal sealed class RichTextPendingEdit : IDisposable
{
    /// <param name="history">When set, completing an actual change registers one undoable command.</param>
    public RichTextPendingEdit(
        SceneElement element,
        TextEditingSession selection,
        IUndoRedoManager? history)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(selection);
        // Snapshots restore the element while selections restore the session, so both must share
        // one Properties object.
        if (!ReferenceEquals(element.Properties, selection.Properties))
            throw new ArgumentException("Pending input must belong to the edited element.", nameof(selection));
        _element = element; _selection = selection; _history = history;
        _beforeSelection = selection.CaptureSelection();
        _before = ElementSnapshot.Capture(element);
    }

    private readonly SceneElement _element;
    private readonly TextEditingSession _selection;
    private readonly IUndoRedoManager? _history;
    private readonly TextEditingSession.SelectionState _beforeSelection; private TextEditingSession.SelectionState? _confirmedSelection;
    private IElementSnapshot? _before, _confirmed; private bool _completionNotified;
    public bool IsCompleted { get; private set; }
    public event EventHandler? Completed;

    /// <summary>Runs a temporary mutation within the pending-edit contract.</summary>
    public void Apply(Action mutation)
    {
        ObjectDisposedException.ThrowIf(IsCompleted, this);
        ArgumentNullException.ThrowIfNull(mutation);
        try { mutation(); }
        catch { Cancel(); throw; }
    }

    /// <summary>Marks the current model as a committed IME coalescing point.</summary>
    public void Confirm()
    {
        ObjectDisposedException.ThrowIf(IsCompleted, this);
        var confirmed = ElementSnapshot.Capture(_element);
        // The new snapshot is captured before the old one is disposed, so a failed capture keeps
        // the previous checkpoint.
        _confirmed?.Dispose();
        _confirmed = confirmed;
        _confirmedSelection = _selection.CaptureSelection();
    }

    /// <summary>
    /// Finalizes the edit. An actual change enters history as an executed command; unless
    /// unconfirmed input is accepted, the last confirmed state is restored first.
    /// </summary>
    public bool Complete(bool acceptUnconfirmed)
    {
        ObjectDisposedException.ThrowIf(IsCompleted, this);
        IElementSnapshot? executed = null;
        try
        {
            if (!acceptUnconfirmed)
            {
                // With no confirmation there is nothing committed to keep, so the edit is
                // reverted; _confirmedSelection is set together with _confirmed, so it has a value
                // below.
                if (_confirmed is null) { Cancel(); return false; }
                _confirmed.Restore(_element);
                _selection.RestoreSelection(_confirmedSelection.Value);
            }
            executed = ElementSnapshot.Capture(_element);
            // No net change from the pre-edit snapshot means nothing enters history.
            if (_before!.StateEquals(executed)) { IsCompleted = true; ReleaseSnapshots(); return false; }
            var text = LocalizationManager.Instance.Get("Text");
            var command = new RichTextEditCommand(
                _element, _selection, _before, executed,
                _beforeSelection, _selection.CaptureSelection(), text);
            // The command now holds both snapshots, so the field and the local are cleared to keep
            // ReleaseSnapshots and the finally block from disposing them.
            _before = null; executed = null; IsCompleted = true; ReleaseSnapshots();
            if (_history is null) { command.Dispose(); return true; }
            bool added;
            // On a throw or a rejection, the command is undone and disposed before the error
            // propagates; the outer catch skips Cancel because IsCompleted is already true.
            try { added = _history.AddExecutedCommand(command); }
            catch
            {
                try { command.Undo(); }
                finally { command.Dispose(); }
                throw;
            }
            if (!added)
            {
                try { command.Undo(); }
                finally { command.Dispose(); }
                throw new InvalidOperationException("Pending text history commit was rejected.");
            }
            return true;
        }
        catch
        {
            if (!IsCompleted) Cancel();
            throw;
        }
        finally
        {
            try { executed?.Dispose(); }
            finally { NotifyCompletion(); }
        }
    }

    /// <summary>Restores the pre-edit model and selection.</summary>
    public void Cancel()
    {
        // IsCompleted is set before restoring, so repeat calls do nothing, and the selection is
        // restored even if the model restore throws.
        if (IsCompleted) return;
        IsCompleted = true;
        try
        {
            try { _before!.Restore(_element); }
            finally { _selection.RestoreSelection(_beforeSelection); }
        }
        finally
        {
            try { ReleaseSnapshots(); }
            finally { NotifyCompletion(); }
        }
    }

    private void NotifyCompletion()
    {
        // Fires at most once, and only after the edit has ended.
        if (!IsCompleted || _completionNotified) return;
        _completionNotified = true; Completed?.Invoke(this, EventArgs.Empty);
    }

    private void ReleaseSnapshots() { _before?.Dispose(); _before = null; _confirmed?.Dispose(); _confirmed = null; }
    public void Dispose() => Cancel();
}
