using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Snapshots;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Services;

/// <summary>
/// One open rich-text edit of a text element. Edits apply to the element at once and are undone
/// step by step through the session's own history; the coordinator turns the whole session into
/// one document history entry on commit, or restores the element on cancel.
/// </summary>
internal sealed class RichTextDraftSession
{
    internal RichTextDraftSession(SceneElement source, Scene? scene)
    {
        Source = source;
        Scene = scene;
        Properties = source.Properties as TextProperties
            ?? throw new ArgumentException("Rich-text editing needs a text element.", nameof(source));
        Selection = new TextEditingSession(Properties);
        Before = ElementSnapshot.Capture(source);
        BeforeSelection = Selection.CaptureSelection();
    }

    /// <summary>The element being edited.</summary>
    public SceneElement Source { get; }

    /// <summary>The element the editor writes to; the source itself, as edits are live.</summary>
    public SceneElement Draft => Source;

    public Scene? Scene { get; }
    public TextProperties Properties { get; }
    public TextEditingSession Selection { get; }
    public IUndoRedoManager History { get; } = new UndoRedoManager();
    public bool IsClosed { get; private set; }

    /// <summary>The input-method composition in progress, if any.</summary>
    public RichTextPendingEdit? PendingInput { get; private set; }

    internal IElementSnapshot Before { get; }
    internal TextEditingSession.SelectionState BeforeSelection { get; }

    /// <summary>Applies a change to the draft as one step of its own undo history.</summary>
    public void Edit(Action<TextEditingSession> mutation, bool mergeTyping)
    {
        ObjectDisposedException.ThrowIf(IsClosed, this);
        ArgumentNullException.ThrowIfNull(mutation);
        History.ExecuteCommand(new RichTextEditCommand(Draft, Selection, () => mutation(Selection),
            LocalizationManager.Instance.Get("Text"), mergeTyping, Scene));
    }

    public RichTextPendingEdit BeginPendingInput()
    {
        ObjectDisposedException.ThrowIf(IsClosed, this);
        CompletePendingInput(true);
        var pending = new RichTextPendingEdit(Draft, Selection, History);
        pending.Completed += (_, _) => { if (ReferenceEquals(PendingInput, pending)) PendingInput = null; };
        PendingInput = pending;
        return pending;
    }

    /// <summary>Finishes the open composition; unconfirmed input is kept only when accepted.</summary>
    public void CompletePendingInput(bool acceptUnconfirmed)
    {
        if (PendingInput is not { } pending) return;
        PendingInput = null;
        try
        {
            if (!pending.IsCompleted) pending.Complete(acceptUnconfirmed);
        }
        finally
        {
            pending.Dispose();
        }
    }

    internal void Close()
    {
        IsClosed = true;
        History.Clear();
    }
}
