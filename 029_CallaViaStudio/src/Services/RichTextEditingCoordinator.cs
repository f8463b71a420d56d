using System.ComponentModel;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Services;

/// <summary>
/// Keeps at most one rich-text draft open for a document. While a draft is open, undo and redo
/// act on its own history; commit records the whole edit as one entry in the document history,
/// cancel puts the element back as it was when editing began.
/// </summary>
internal sealed class RichTextEditingCoordinator : IDisposable
{
    private readonly IUndoRedoManager _documentHistory;
    private readonly IHistoryRecorder? _recorder;
    private IDisposable? _recordingSuppression;

    public RichTextEditingCoordinator(IUndoRedoManager documentHistory, IHistoryRecorder? recorder = null)
    {
        _documentHistory = documentHistory ?? throw new ArgumentNullException(nameof(documentHistory));
        _recorder = recorder;
        _documentHistory.PropertyChanged += OnHistoryChanged;
    }

    public RichTextDraftSession? Active { get; private set; }

    /// <summary>Raised when a draft opens or closes.</summary>
    public event EventHandler? ActiveChanged;

    /// <summary>Raised when what undo and redo can do changes.</summary>
    public event EventHandler? StateChanged;

    /// <summary>True while the document history runs an undo, redo or command.</summary>
    public bool IsDocumentCommandExecuting => _documentHistory.IsExecuting;

    public bool CanUndo => Active?.History.CanUndo ?? _documentHistory.CanUndo;
    public bool CanRedo => Active?.History.CanRedo ?? _documentHistory.CanRedo;

    public void Undo()
    {
        if (Active is { } draft) draft.History.Undo();
        else _documentHistory.Undo();
    }

    public void Redo()
    {
        if (Active is { } draft) draft.History.Redo();
        else _documentHistory.Redo();
    }

    /// <summary>
    /// Opens a draft for the element, or returns the open one when it already edits it; a draft
    /// of another element is committed first.
    /// </summary>
    public RichTextDraftSession Begin(SceneElement element, Scene? scene)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (Active is { IsClosed: false } current && ReferenceEquals(current.Source, element)) return current;
        Commit();
        var draft = new RichTextDraftSession(element, scene);
        // The draft's edits reach the document history only through Commit, so the recorder
        // leaves them alone while it is open.
        _recordingSuppression = _recorder?.Suppress();
        draft.History.PropertyChanged += OnHistoryChanged;
        Active = draft;
        ActiveChanged?.Invoke(this, EventArgs.Empty);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return draft;
    }

    /// <summary>Closes the draft and records its net change, if any, as one document entry.</summary>
    public void Commit()
    {
        if (Active is not { } draft) return;
        IElementSnapshot? after = null;
        try
        {
            draft.CompletePendingInput(true);
            after = ElementSnapshot.Capture(draft.Source);
            if (!draft.Before.StateEquals(after))
            {
                var command = new RichTextEditCommand(draft.Source, draft.Selection, draft.Before.Clone(), after,
                    draft.BeforeSelection, draft.Selection.CaptureSelection(), LocalizationManager.Instance.Get("Text"));
                after = null;
                if (!_documentHistory.AddExecutedCommand(command))
                {
                    command.Dispose();
                    throw new InvalidOperationException("Rich-text commit was rejected by the document history.");
                }
            }
        }
        finally
        {
            after?.Dispose();
        }
        Close(draft);
    }

    /// <summary>Closes the draft and restores the element and selection it started from.</summary>
    public void Cancel()
    {
        if (Active is not { } draft) return;
        try
        {
            draft.CompletePendingInput(false);
            draft.Before.Restore(draft.Source);
            draft.Selection.RestoreSelection(draft.BeforeSelection);
        }
        finally
        {
            Close(draft);
        }
    }

    private void Close(RichTextDraftSession draft)
    {
        draft.History.PropertyChanged -= OnHistoryChanged;
        draft.Close();
        draft.Before.Dispose();
        _recordingSuppression?.Dispose();
        _recordingSuppression = null;
        _recorder?.RefreshShadows([draft.Source]);
        Active = null;
        ActiveChanged?.Invoke(this, EventArgs.Empty);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnHistoryChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or "" or nameof(IUndoRedoManager.CanUndo) or nameof(IUndoRedoManager.CanRedo))
            StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        Cancel();
        _documentHistory.PropertyChanged -= OnHistoryChanged;
    }
}
