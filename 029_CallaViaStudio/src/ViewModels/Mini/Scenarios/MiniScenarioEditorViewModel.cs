/*
 * Keeps an editable scenario draft (title and text) together with a chat history, a list of
 * attached materials and a list of generated ideas, and sends requests for them to an assistant
 * client. Each request copies the draft, history and attachments into a snapshot stamped with the
 * current revision and a new generation number. The request runs in the background, and its
 * outcome is marshalled back through the dispatch delegate, where it is accepted only if the
 * operation is still the current one. Chat results are appended to the history, while other
 * results become a proposal. A proposal can be applied only while the revision, and for selection
 * rewrites the selection, still matches the snapshot. Files pass through BeginFileOperation,
 * CompleteFilePreparation and ApplyMaterialCommit in that order, and Save builds the document and
 * hands it to RequestSubmit.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Services.EditorApi.Scenarios;
using CallaVia.Studio.Services.EditorApi.Scenarios.Contracts;
using CallaVia.Studio.Services.Mini.Scenarios.Desktop;

namespace CallaVia.Studio.ViewModels.Mini.Scenarios;

/// <summary>
/// After Dispose, every Can* gate reads false, and any completion or progress callback that arrives
/// later is dropped.
/// </summary>
internal sealed class MiniScenarioEditorViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Sent as IdeaCount in every ideas request, and passed to the validator as the number of ideas
    /// the response must contain.
    /// </summary>
    private const int DefaultIdeaCount = 3;
    /// <summary>
    /// Used both when a selection rewrite cannot start and when a stale proposal is applied; in
    /// both cases it is shown with the SelectionValidation presentation.
    /// </summary>
    private const string InvalidSelectionCode = "InvalidSelection";
    private const string ValidationFailedCode = "ValidationFailed";
    /// <summary>
    /// Written into every generation and ideas request body.
    /// </summary>
    private const string ContractVersion = "1.0";
    private const string ProtocolErrorCode = "ProtocolError";
    private const string InterruptedCode = "Interrupted";
    /// <summary>
    /// Prefix for diagnostics entries; the failing method or path name is appended, as in
    /// "MiniScenarioEditor.Ideas".
    /// </summary>
    private const string LogSource = "MiniScenarioEditor";
    /// <summary>
    /// Supplies the scenario id, resources and attachment resource ids, which MaterializeDocument
    /// copies unchanged; only the title and text come from the draft.
    /// </summary>
    private readonly ScenarioDocument _baseDocument;
    private readonly Guid _organizationId;
    private readonly string _language;
    private readonly IScenarioAssistantClient _assistant;
    private readonly IScenarioIdeasClient? _ideasClient;
    /// <summary>
    /// Runs completions and progress updates. The default runs them inline on the calling thread;
    /// for request completions that thread is the continuation thread, because the awaits use
    /// ConfigureAwait(false).
    /// </summary>
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// If the factory returns Guid.Empty, the request is abandoned with a ProtocolError that
    /// carries no retry option.
    /// </summary>
    private readonly Func<Guid> _requestIdFactory;
    private readonly ObservableCollection<ScenarioChatMessageViewModel> _history = [];
    private readonly ObservableCollection<ScenarioMaterialViewModel> _materials = [];
    private readonly ObservableCollection<ScenarioIdeaViewModel> _ideas = [];
    /// <summary>
    /// Holds only operation-driven changes, namely applied proposals and .txt imports. Any manual
    /// edit to Title or Text empties both stacks.
    /// </summary>
    private readonly Stack<DraftOperation> _undo = [];
    private readonly Stack<DraftOperation> _redo = [];
    private string _title;
    private string _text;
    /// <summary>
    /// Starts at the base revision and goes up by one on every draft change and every change to the
    /// material list. Proposals record it and become stale once it moves.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Shared by ideas and generation requests, and incremented for each one started. An older
    /// operation whose generation no longer matches is treated as superseded.
    /// </summary>
    private long _generation;
    private ActiveOperation? _activeOperation;
    private ActiveIdeasOperation? _activeIdeasOperation;
    /// <summary>
    /// Mode and prompt of the last failed generation request, kept only when the failure was marked
    /// retryable.
    /// </summary>
    private RetryState? _retryState;
    /// <summary>
    /// Topic of the last failed ideas request that may be retried. SetError overwrites this and
    /// _retryState together.
    /// </summary>
    private string? _ideasRetryTopic;
    /// <summary>
    /// The latest non-chat result, kept together with the snapshot it was produced from so that it
    /// can be checked for staleness.
    /// </summary>
    private ProposalState? _proposal;
    private string _prompt = string.Empty;
    private int _selectionStart;
    private int _selectionLength;
    private bool _isBusy;
    private ScenarioProgressPhase? _progressPhase;
    private bool _hasError;
    private string? _errorCode;
    private string? _errorMessage;
    private ErrorPresentationKind _errorPresentation;
    /// <summary>
    /// Set by a successful Save and never cleared afterwards, so CanSave stays false from then on.
    /// </summary>
    private bool _submissionRequested;
    private bool _disposed;
    private bool _isFileBusy;
    /// <summary>
    /// Holds a prepared file that reported Ready and awaits commit. While it is set, new requests,
    /// further file additions and Save are all blocked.
    /// </summary>
    private MiniScenarioFilePreparationResult? _pendingMaterialPreparation;
    private MiniScenarioMaterialErrorCode _fileErrorCode;
    private readonly bool _assistantAvailable;
    private readonly bool _filePreparationAvailable;

    internal MiniScenarioEditorViewModel(
        ScenarioDocument document,
        long baseRevision,
        Guid organizationId,
        string language,
        IScenarioAssistantClient assistant,
        Action<Action>? dispatch = null,
        Func<Guid>? requestIdFactory = null,
        bool assistantAvailable = true,
        bool filePreparationAvailable = true,
        IScenarioIdeasClient? ideasClient = null)
    {
        ArgumentNullException.ThrowIfNull(document, nameof(document));
        ArgumentNullException.ThrowIfNull(language, nameof(language));
        ArgumentNullException.ThrowIfNull(assistant, nameof(assistant));
        if (baseRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(baseRevision));
        }

        // An empty organization id is accepted only when the assistant is disabled; otherwise it
        // would be copied into every request body.
        if (assistantAvailable && organizationId == Guid.Empty)
        {
            throw new ArgumentException("Organization identifier must not be empty.", nameof(organizationId));
        }
        if (language.Length == 0)
        {
            throw new ArgumentException("Language must not be empty.", nameof(language));
        }

        _baseDocument = document;
        BaseRevision = baseRevision;
        _organizationId = organizationId;
        _language = language;
        _assistant = assistant;
        // Without an explicit ideas client, the assistant itself is used if it also implements
        // IScenarioIdeasClient; otherwise ideas stay unavailable.
        _ideasClient = ideasClient ?? assistant as IScenarioIdeasClient;
        _assistantAvailable = assistantAvailable;
        _filePreparationAvailable = filePreparationAvailable;
        _dispatch = dispatch ?? DispatchInline;
        _requestIdFactory = requestIdFactory ?? CreateRequestId;
        _title = document.Name;
        _text = document.Text;
        _revision = baseRevision;
        History = new ReadOnlyObservableCollection<ScenarioChatMessageViewModel>(_history);
        Materials = new ReadOnlyObservableCollection<ScenarioMaterialViewModel>(_materials);
        Ideas = new ReadOnlyObservableCollection<ScenarioIdeaViewModel>(_ideas);
        // Each command's can-execute predicate reads the matching Can* property. RaiseState
        // refreshes all of them after any state change.
        SendCommand = new AsyncCommand(() => SendComposerAsync(), () => CanSendComposer);
        GenerateFullCommand = new AsyncCommand(() => SendAsync(ScenarioGenerationMode.GenerateFull), () => CanGenerateFull);
        GenerateIdeasCommand = new AsyncCommand(GenerateIdeasAsync, () => CanGenerateIdeas);
        // The can-execute check rejects a null idea, and GenerateFromIdeaAsync checks for null
        // again, so the null-forgiving argument is not dereferenced.
        GenerateFromIdeaCommand = new AsyncCommand<ScenarioIdeaViewModel?>(
            idea => GenerateFromIdeaAsync(idea!),
            idea => idea is not null && CanGenerateFromIdea);
        RewriteFullCommand = new AsyncCommand(() => SendAsync(ScenarioGenerationMode.RewriteFull), () => CanRewriteFull);
        RewriteSelectionCommand = new AsyncCommand(() => SendAsync(ScenarioGenerationMode.RewriteSelection), () => CanRewriteSelection);
        // Enabled only while a request is running.
        CancelGenerationCommand = new Command(CancelGeneration, () => IsBusy);
        RetryCommand = new AsyncCommand(RetryAsync, () => CanRetry);
        ApplyProposalCommand = new Command(ApplyProposal, () => CanApply);
        ClearHistoryCommand = new Command(ClearHistory, () => HasHistory && !IsBusy);
        RemoveMaterialCommand = new Command<ScenarioMaterialViewModel?>(
            material => RemoveMaterial(material!),
            material => material is not null && !IsBusy && !IsFileBusy);
        UndoCommand = new Command(Undo, () => CanUndo);
        RedoCommand = new Command(Redo, () => CanRedo);
        SaveCommand = new Command(Save, () => CanSave);
        // Always executable; Close itself does nothing after disposal.
        CloseCommand = new Command(Close);
    }

    /// <summary>
    /// Raised once by Save, carrying both revisions, the materialized document and the current
    /// materials in list order.
    /// </summary>
    internal event Action<MiniScenarioEditorSubmission>? RequestSubmit;

    internal event Action? RequestClose;

    /// <summary>
    /// The revision the editor opened at. It is sent in the submission next to the current
    /// Revision, so the receiver can compare the two.
    /// </summary>
    public long BaseRevision { get; }

    public long Revision => _revision;

    /// <summary>
    /// A null value throws. Setting the same string, by ordinal comparison, is a no-op. Any real
    /// change is a manual edit, which bumps the revision and empties undo and redo.
    /// </summary>
    public string Title
    {
        get => _title;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (StringComparer.Ordinal.Equals(_title, value))
            {
                return;
            }

            SetDraft(value, _text, DraftMutationKind.Manual);
        }
    }

    /// <summary>
    /// Unlike Title, a null value is stored as an empty string rather than rejected, and an empty
    /// draft is what enables generate-full and ideas.
    /// </summary>
    public string Text
    {
        get => _text;
        set
        {
            var normalized = value ?? string.Empty;
            if (StringComparer.Ordinal.Equals(_text, normalized))
            {
                return;
            }

            SetDraft(_title, normalized, DraftMutationKind.Manual);
        }
    }

    /// <summary>
    /// RaiseState follows because most Can* gates require Prompt.Length &gt; 0.
    /// </summary>
    public string Prompt
    {
        get => _prompt;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (StringComparer.Ordinal.Equals(_prompt, value))
            {
                return;
            }

            _prompt = value;
            OnPropertyChanged();
            RaiseState();
        }
    }

    /// <summary>
    /// The value is not range-checked here. Its validity is tested lazily by
    /// TryCreateSelectionFingerprint, and moving the selection can make a selection-rewrite
    /// proposal stale.
    /// </summary>
    public int SelectionStart
    {
        get => _selectionStart;
        set
        {
            if (_selectionStart == value)
            {
                return;
            }

            _selectionStart = value;
            OnPropertyChanged();
            RaiseSelectionState();
        }
    }

    public int SelectionLength
    {
        get => _selectionLength;
        set
        {
            if (_selectionLength == value)
            {
                return;
            }

            _selectionLength = value;
            OnPropertyChanged();
            RaiseSelectionState();
        }
    }

    public ReadOnlyObservableCollection<ScenarioChatMessageViewModel> History { get; }

    public bool HasHistory => _history.Count > 0;

    public ReadOnlyObservableCollection<ScenarioMaterialViewModel> Materials { get; }

    public bool HasMaterials => _materials.Count > 0;

    public ReadOnlyObservableCollection<ScenarioIdeaViewModel> Ideas { get; }

    public bool HasIdeas => _ideas.Count > 0;

    /// <summary>
    /// The setter raises only its own change notification; callers follow up with RaiseState so
    /// that commands re-evaluate.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value)
            {
                return;
            }

            _isBusy = value;
            OnPropertyChanged();
        }
    }

    public bool HasProgress => ProgressPhase is not null;

    public ScenarioProgressPhase? ProgressPhase
    {
        get => _progressPhase;
        private set
        {
            if (_progressPhase == value)
            {
                return;
            }

            _progressPhase = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasProgress));
        }
    }

    public bool HasProposal => _proposal is not null;

    /// <summary>
    /// True when a proposal exists but the revision has moved, or when a selection rewrite's
    /// current selection no longer matches the snapshot.
    /// </summary>
    public bool IsProposalStale => _proposal is not null && !CanApplyProposal(_proposal);

    public ScenarioGenerationMode? ProposalMode => _proposal?.Result.Mode;

    public string? ProposalAssistantMessage => _proposal?.Result.AssistantMessage;

    /// <summary>
    /// Recomputed on every read. For a selection rewrite, the replacement is spliced into the
    /// snapshot's text, not into the current text.
    /// </summary>
    public string? ProposalTitle => _proposal is null ? null : CreateEffectiveProposalDraft(_proposal).Title;

    public string? ProposalText => _proposal is null ? null : CreateEffectiveProposalDraft(_proposal).Text;

    public bool HasError
    {
        get => _hasError;
        private set
        {
            if (_hasError == value)
            {
                return;
            }

            _hasError = value;
            OnPropertyChanged();
            RaiseErrorPresentationState();
        }
    }

    public string? ErrorCode
    {
        get => _errorCode;
        private set
        {
            if (StringComparer.Ordinal.Equals(_errorCode, value))
            {
                return;
            }

            _errorCode = value;
            OnPropertyChanged();
            RaiseErrorPresentationState();
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (StringComparer.Ordinal.Equals(_errorMessage, value))
            {
                return;
            }

            _errorMessage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The three presentation flags are mutually exclusive, because SetError stores exactly one
    /// ErrorPresentationKind.
    /// </summary>
    public bool HasSelectionValidationError =>
        HasError && _errorPresentation == ErrorPresentationKind.SelectionValidation;

    public bool HasDraftValidationError =>
        HasError && _errorPresentation == ErrorPresentationKind.DraftValidation;

    public bool HasAssistantError =>
        HasError && _errorPresentation == ErrorPresentationKind.Assistant;

    /// <summary>
    /// CanRetry also requires that a new request could start now, so this reads false while busy or
    /// while a file is pending, even if retry state is stored.
    /// </summary>
    public bool HasRetryableAssistantError => HasAssistantError && CanRetry;

    /// <summary>
    /// Matches the code "AiLlmUnavailable" exactly, using ordinal comparison.
    /// </summary>
    public bool HasProviderUnavailableAssistantError =>
        HasRetryableAssistantError &&
        StringComparer.Ordinal.Equals(ErrorCode, "AiLlmUnavailable");

    public bool HasGenericRetryableAssistantError =>
        HasRetryableAssistantError && !HasProviderUnavailableAssistantError;

    public bool HasNonRetryableAssistantError => HasAssistantError && !CanRetry;

    public bool IsFileBusy
    {
        get => _isFileBusy;
        private set
        {
            if (_isFileBusy == value)
            {
                return;
            }

            _isFileBusy = value;
            OnPropertyChanged();
        }
    }

    public bool HasPendingMaterial => _pendingMaterialPreparation is not null;

    public bool HasPendingTxtMaterial => _pendingMaterialPreparation?.Candidate is MiniScenarioTxtMaterialCandidate;

    public bool HasPendingAttachmentMaterial => _pendingMaterialPreparation?.Candidate is MiniScenarioAttachmentMaterialCandidate;

    public string? PendingMaterialDisplayName => _pendingMaterialPreparation?.Candidate?.DisplayName;

    /// <summary>
    /// True for the six listed codes; None or any other code gives false.
    /// </summary>
    public bool HasFileError =>
        HasUnsupportedFileError ||
        HasSourceDisappearedFileError ||
        HasReadFileError ||
        HasOversizedFileError ||
        HasDuplicateFileError ||
        HasInvalidCandidateFileError;

    public bool HasUnsupportedFileError => FileErrorCode == MiniScenarioMaterialErrorCode.UnsupportedType;

    public bool HasSourceDisappearedFileError => FileErrorCode == MiniScenarioMaterialErrorCode.SourceDisappeared;

    public bool HasReadFileError => FileErrorCode == MiniScenarioMaterialErrorCode.ReadFailed;

    public bool HasOversizedFileError => FileErrorCode == MiniScenarioMaterialErrorCode.Oversized;

    public bool HasDuplicateFileError => FileErrorCode == MiniScenarioMaterialErrorCode.Duplicate;

    public bool HasInvalidCandidateFileError => FileErrorCode == MiniScenarioMaterialErrorCode.InvalidCandidate;

    public MiniScenarioMaterialErrorCode FileErrorCode
    {
        get => _fileErrorCode;
        private set
        {
            if (_fileErrorCode == value)
            {
                return;
            }

            _fileErrorCode = value;
            OnPropertyChanged();
            RaiseFileErrorPresentationState();
        }
    }

    public bool IsAssistantAvailable => _assistantAvailable;

    public bool IsIdeasAvailable => _ideasClient is not null;

    public bool IsFilePreparationAvailable => _filePreparationAvailable;

    public bool CanSendChat => IsAssistantAvailable && CanStartRequest && Prompt.Length > 0;

    public bool CanSendComposer => IsAssistantAvailable && CanStartRequest && Prompt.Length > 0;

    /// <summary>
    /// Ideas are offered only for an empty draft and need a non-empty prompt to use as the topic.
    /// </summary>
    public bool CanGenerateIdeas =>
        IsAssistantAvailable &&
        IsIdeasAvailable &&
        CanStartRequest &&
        Prompt.Length > 0 &&
        Text.Length == 0;

    /// <summary>
    /// Needs no prompt, because GenerateFromIdeaAsync builds the prompt from the chosen idea.
    /// </summary>
    public bool CanGenerateFromIdea => IsAssistantAvailable && CanStartRequest && Text.Length == 0;

    public bool CanGenerateFull => IsAssistantAvailable && CanStartRequest && Prompt.Length > 0 && Text.Length == 0;

    public bool CanRewriteFull => IsAssistantAvailable && CanStartRequest && Prompt.Length > 0 && Text.Length > 0;

    /// <summary>
    /// The selection must be non-empty, lie inside Text, have valid UTF-16 and start and end on
    /// grapheme boundaries.
    /// </summary>
    public bool CanRewriteSelection =>
        IsAssistantAvailable &&
        CanStartRequest &&
        Prompt.Length > 0 &&
        TryCreateSelectionFingerprint(
            Text,
            SelectionStart,
            SelectionLength,
            out _);

    /// <summary>
    /// &amp;&amp; binds tighter than ||. Retry is possible when the stored generation retry could
    /// start now, or when the stored ideas topic could start now.
    /// </summary>
    public bool CanRetry =>
        _retryState is { } state && CanStartMode(state.Mode, state.Prompt) ||
        _ideasRetryTopic is { } topic && CanStartIdeas(topic);

    /// <summary>
    /// Only one file at a time: a prepared file must be committed or discarded before another can
    /// be added.
    /// </summary>
    public bool CanAddFile =>
        IsFilePreparationAvailable &&
        !_disposed &&
        !IsBusy &&
        !IsFileBusy &&
        !HasPendingMaterial;

    public bool CanApply => !_disposed && !IsBusy && _proposal is not null && CanApplyProposal(_proposal);

    public bool CanUndo => !_disposed && !IsBusy && !IsFileBusy && _undo.Count > 0;

    public bool CanRedo => !_disposed && !IsBusy && !IsFileBusy && _redo.Count > 0;

    /// <summary>
    /// Blocked while a file is being prepared or is waiting for commit, and after one submission
    /// has been requested.
    /// </summary>
    public bool CanSave => !_disposed && !_submissionRequested && !IsBusy && !IsFileBusy && !HasPendingMaterial;

    public AsyncCommand SendCommand { get; }

    public AsyncCommand GenerateFullCommand { get; }

    public AsyncCommand GenerateIdeasCommand { get; }

    public AsyncCommand<ScenarioIdeaViewModel?> GenerateFromIdeaCommand { get; }

    public AsyncCommand RewriteFullCommand { get; }

    public AsyncCommand RewriteSelectionCommand { get; }

    public Command CancelGenerationCommand { get; }

    public AsyncCommand RetryCommand { get; }

    public Command ApplyProposalCommand { get; }

    public Command ClearHistoryCommand { get; }

    public Command<ScenarioMaterialViewModel?> RemoveMaterialCommand { get; }

    public Command UndoCommand { get; }

    public Command RedoCommand { get; }

    public Command SaveCommand { get; }

    public Command CloseCommand { get; }

    internal Task SendAsync(ScenarioGenerationMode mode)
    {
        return StartRequestAsync(mode, Prompt);
    }

    /// <summary>
    /// An empty draft routes the composer to GenerateFull; any existing text routes it to Chat. For
    /// example, Text "" gives GenerateFull, and Text "Intro" gives Chat.
    /// </summary>
    internal Task SendComposerAsync()
    {
        var mode = Text.Length == 0
            ? ScenarioGenerationMode.GenerateFull
            : ScenarioGenerationMode.Chat;
        return SendAsync(mode);
    }

    internal Task GenerateIdeasAsync()
    {
        return StartIdeasAsync(Prompt);
    }

    /// <summary>
    /// The prompt becomes "Title", a newline, then "Summary". It is written into Prompt so the user
    /// sees it and a retry reuses it. The ideas list is cleared before the request starts.
    /// </summary>
    internal Task GenerateFromIdeaAsync(ScenarioIdeaViewModel idea)
    {
        if (idea is null || !CanGenerateFromIdea)
        {
            return Task.CompletedTask;
        }

        var prompt = idea.Title + Environment.NewLine + idea.Summary;
        Prompt = prompt;
        _ideas.Clear();
        RaiseIdeasState();
        return StartRequestAsync(ScenarioGenerationMode.GenerateFull, prompt);
    }

    /// <summary>
    /// The ideas topic is checked first. Each SetError call stores at most one of the two retry
    /// targets, so the other is null at that point.
    /// </summary>
    internal Task RetryAsync()
    {
        if (!CanRetry)
        {
            return Task.CompletedTask;
        }

        if (_ideasRetryTopic is { } topic)
        {
            return StartIdeasAsync(topic);
        }

        return _retryState is { } state
            ? StartRequestAsync(state.Mode, state.Prompt)
            : Task.CompletedTask;
    }

    /// <summary>
    /// The active references are cleared before cancelling. Any completion dispatched later then
    /// fails the current-operation check and is dropped. CancelAndDetach also completes the command
    /// task, so the awaiting command finishes. No error or retry state is recorded.
    /// </summary>
    public void CancelGeneration()
    {
        var operation = _activeOperation;
        var ideasOperation = _activeIdeasOperation;
        if (operation is null && ideasOperation is null)
        {
            return;
        }

        _activeOperation = null;
        _activeIdeasOperation = null;
        try
        {
            operation?.CancelAndDetach();
            ideasOperation?.CancelAndDetach();
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(LogSource + "." + nameof(CancelGeneration), ex);
        }
        finally
        {
            IsBusy = false;
            ProgressPhase = null;
            RaiseState();
        }
    }

    /// <summary>
    /// A stale proposal is kept and reported rather than discarded. A fresh one is cleared before
    /// SetDraft so that SetDraft's proposal notifications already see no proposal. The change is
    /// applied as an operation, so the undo history survives. The pair is then pushed onto undo and
    /// redo is emptied.
    /// </summary>
    public void ApplyProposal()
    {
        var proposal = _proposal;
        if (proposal is null || !CanApplyProposal(proposal))
        {
            if (proposal is not null)
            {
                SetError(
                    InvalidSelectionCode,
                    "The scenario proposal is stale.",
                    null,
                    ErrorPresentationKind.SelectionValidation);
                RaiseProposalState();
            }

            return;
        }

        var before = CaptureDraft();
        var after = CreateAppliedDraft(proposal);
        _proposal = null;
        SetDraft(after.Title, after.Text, DraftMutationKind.Operation);
        _undo.Push(new DraftOperation(before, after));
        _redo.Clear();
        RaiseProposalState();
        RaiseUndoState();
    }

    /// <summary>
    /// History is copied into every generation request, so clearing it removes that context from
    /// the next request.
    /// </summary>
    public void ClearHistory()
    {
        if (_disposed || IsBusy || _history.Count == 0)
        {
            return;
        }

        _history.Clear();
        OnPropertyChanged(nameof(HasHistory));
        RaiseState();
    }

    /// <summary>
    /// The host calls this before preparing a file. IsFileBusy then blocks requests, undo and Save
    /// until CompleteFilePreparation runs. Any previous file error is reset. The call is ignored
    /// when CanAddFile is false.
    /// </summary>
    internal void BeginFileOperation()
    {
        if (!CanAddFile)
        {
            return;
        }

        IsFileBusy = true;
        SetFileError(MiniScenarioMaterialErrorCode.None);
        RaiseState();
    }

    /// <summary>
    /// Ignored unless BeginFileOperation set IsFileBusy first. Only a Ready result is held as
    /// pending; any other status only records its error code.
    /// </summary>
    internal void CompleteFilePreparation(MiniScenarioFilePreparationResult result)
    {
        ArgumentNullException.ThrowIfNull(result, nameof(result));
        if (_disposed || !IsFileBusy)
        {
            return;
        }

        IsFileBusy = false;
        _pendingMaterialPreparation = result.Status == MiniScenarioFilePreparationStatus.Ready ? result : null;
        SetFileError(result.ErrorCode);
        RaiseMaterialState();
        RaiseState();
    }

    /// <summary>
    /// ConfirmationRequired keeps the pending file. Any other status that is not Accepted drops it.
    /// Accepted replaces the material list and can also import a .txt file into the draft.
    /// </summary>
    internal void ApplyMaterialCommit(MiniScenarioMaterialCommitResult result)
    {
        ArgumentNullException.ThrowIfNull(result, nameof(result));
        if (_disposed || IsBusy || IsFileBusy)
        {
            return;
        }

        SetFileError(result.ErrorCode);
        if (result.Status == MiniScenarioMaterialCommitStatus.ConfirmationRequired)
        {
            RaiseMaterialState();
            return;
        }

        _pendingMaterialPreparation = null;
        if (result.Status != MiniScenarioMaterialCommitStatus.Accepted)
        {
            RaiseMaterialState();
            RaiseState();
            return;
        }

        var materialsChanged = SynchronizeMaterials(result.AcceptedMaterials);
        if (result.TxtImportCandidate is not null)
        {
            var before = CaptureDraft();
            // The title is the display name without its extension, so "notes.txt" becomes "notes".
            // The import goes through the undo stack like an applied proposal.
            var title = Path.GetFileNameWithoutExtension(result.TxtImportCandidate.DisplayName);
            var after = new DraftState(title, result.TxtImportCandidate.Text);
            SetDraft(after.Title, after.Text, DraftMutationKind.Operation);
            _undo.Push(new DraftOperation(before, after));
            _redo.Clear();
            materialsChanged = true;
        }

        // SetDraft already bumps the revision when an import changes the draft. This extra bump
        // covers a change to the material list alone, so any proposal built on the old attachments
        // becomes stale.
        if (materialsChanged && result.TxtImportCandidate is null)
        {
            IncrementRevision();
            _redo.Clear();
        }

        RaiseMaterialState();
        RaiseUndoState();
        RaiseState();
    }

    /// <summary>
    /// The collection's Remove result decides whether anything happened. A removal bumps the
    /// revision, which makes current proposals stale, and empties redo.
    /// </summary>
    internal void RemoveMaterial(ScenarioMaterialViewModel material)
    {
        if (_disposed || IsBusy || IsFileBusy || material is null || !_materials.Remove(material))
        {
            return;
        }

        IncrementRevision();
        _redo.Clear();
        RaiseMaterialState();
        RaiseUndoState();
        RaiseState();
    }

    /// <summary>
    /// SetDraft is called as an operation so the stacks are not cleared. The revision still goes
    /// up, so an undo also makes any open proposal stale.
    /// </summary>
    public void Undo()
    {
        if (!CanUndo)
        {
            return;
        }

        var operation = _undo.Pop();
        SetDraft(operation.Before.Title, operation.Before.Text, DraftMutationKind.Operation);
        _redo.Push(operation);
        RaiseUndoState();
    }

    public void Redo()
    {
        if (!CanRedo)
        {
            return;
        }

        var operation = _redo.Pop();
        SetDraft(operation.After.Title, operation.After.Text, DraftMutationKind.Operation);
        _undo.Push(operation);
        RaiseUndoState();
    }

    /// <summary>
    /// If constructing the document throws ArgumentException, a draft validation error is shown and
    /// nothing is submitted. Otherwise _submissionRequested is set before RaiseState, so Save is
    /// disabled before any RequestSubmit handler runs.
    /// </summary>
    public void Save()
    {
        if (!CanSave)
        {
            return;
        }

        ScenarioDocument document;
        try
        {
            document = MaterializeDocument();
        }
        catch (ArgumentException)
        {
            SetError(
                ValidationFailedCode,
                "The scenario draft is invalid.",
                null,
                ErrorPresentationKind.DraftValidation);
            return;
        }

        _submissionRequested = true;
        var materialsBuilder = ImmutableArray.CreateBuilder<MiniScenarioAttachmentMaterialCandidate>(_materials.Count);
        foreach (var material in _materials)
        {
            materialsBuilder.Add(material.Candidate);
        }

        var submission = new MiniScenarioEditorSubmission(
            BaseRevision,
            Revision,
            document,
            materialsBuilder.MoveToImmutable());
        RaiseState();
        RequestSubmit?.Invoke(submission);
    }

    /// <summary>
    /// Has none of Save's guards; an exception from building the document reaches the caller.
    /// </summary>
    internal ScenarioDocument CreateAutosaveDocument()
    {
        return MaterializeDocument();
    }

    public void Close()
    {
        if (_disposed)
        {
            return;
        }

        RequestClose?.Invoke();
    }

    /// <summary>
    /// Cancels and detaches both operations, which also completes their command tasks. It clears
    /// history, ideas and the pending file, but leaves the draft and materials as they are.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        var operation = _activeOperation;
        var ideasOperation = _activeIdeasOperation;
        _activeOperation = null;
        _activeIdeasOperation = null;
        try
        {
            operation?.CancelAndDetach();
            ideasOperation?.CancelAndDetach();
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(LogSource + "." + nameof(Dispose), ex);
        }
        finally
        {
            _history.Clear();
            _ideas.Clear();
            _pendingMaterialPreparation = null;
            IsBusy = false;
            IsFileBusy = false;
            ProgressPhase = null;
        }
    }

    /// <summary>
    /// Succeeds only for a non-empty range inside the text whose two ends are both grapheme
    /// boundaries. For example, with "cafe" followed by a combining acute accent (5 chars), start 3
    /// with length 1 ends at 4, inside the accented letter, and fails; start 3 with length 2 ends
    /// at 5, the text length, and succeeds.
    /// </summary>
    internal static bool TryCreateSelectionFingerprint(
        string text,
        int start,
        int length,
        out ScenarioSelectionFingerprint? fingerprint)
    {
        ArgumentNullException.ThrowIfNull(text, nameof(text));
        fingerprint = null;
        if (start < 0 || length <= 0)
        {
            return false;
        }

        int end;
        try
        {
            // With int.MaxValue as start and 1 as length, the checked sum throws and the method
            // returns false, instead of wrapping to a negative end.
            checked
            {
                end = start + length;
            }
        }
        catch (OverflowException)
        {
            return false;
        }

        // Lone surrogates are rejected before grapheme parsing.
        if (end > text.Length || !ContainsValidUtf16(text))
        {
            return false;
        }

        var boundaries = StringInfo.ParseCombiningCharacters(text);
        if (!IsGraphemeBoundary(boundaries, text.Length, start) ||
            !IsGraphemeBoundary(boundaries, text.Length, end))
        {
            return false;
        }

        // Records the start, the length and the selected substring. CanApplyProposal later
        // compares this with Equals against the fingerprint stored in the snapshot.
        fingerprint = new ScenarioSelectionFingerprint(start, length, text.Substring(start, length));
        return true;
    }

    /// <summary>
    /// Marks the editor busy, clears any error and drops the proposal before a request id exists.
    /// If the factory then returns Guid.Empty, busy is reset and a ProtocolError without retry is
    /// shown. The returned task is the operation's command lifetime, so the async command stays
    /// running until the request finishes or is cancelled.
    /// </summary>
    private Task StartIdeasAsync(string topic)
    {
        if (!CanStartIdeas(topic) || _ideasClient is null)
        {
            return Task.CompletedTask;
        }

        IsBusy = true;
        ProgressPhase = null;
        ClearError();
        _proposal = null;
        RaiseProposalState();
        RaiseState();
        // The checked increment throws on overflow instead of wrapping, which would break the
        // stale-generation checks.
        var generation = checked(++_generation);
        var requestId = _requestIdFactory();
        if (requestId == Guid.Empty)
        {
            IsBusy = false;
            SetError(ProtocolErrorCode, "The request identifier is invalid.", null);
            return Task.CompletedTask;
        }

        var body = new GenerateScenarioIdeasBody
        {
            ContractVersion = ContractVersion,
            RequestId = requestId,
            OrganizationId = _organizationId,
            Topic = topic,
            Language = _language,
            IdeaCount = DefaultIdeaCount,
            Attachments = CreateAttachmentSnapshot()
        };
        var operation = new ActiveIdeasOperation(generation, topic, body, new CancellationTokenSource());
        _activeIdeasOperation = operation;
        _ideasRetryTopic = null;
        // Not awaited: the request runs on its own, and its results come back only through
        // DispatchIfAlive.
        _ = RunIdeasRequestAsync(operation);
        return operation.CommandLifetime;
    }

    /// <summary>
    /// After ConfigureAwait(false), the rest of this method may run on a pool thread, so all state
    /// changes are routed through DispatchIfAlive. An OperationCanceledException counts as
    /// cancellation only if this operation's own token was cancelled; any other exception becomes
    /// an Interrupted failure.
    /// </summary>
    private async Task RunIdeasRequestAsync(ActiveIdeasOperation operation)
    {
        try
        {
            EditorApiResult<GenerateScenarioIdeasResponse?> outcome;
            try
            {
                outcome = await _ideasClient!.GenerateIdeasAsync(operation.Body, operation.Cancellation.Token)
                    .ConfigureAwait(false);
                // A null outcome is replaced by a ProtocolError failure that is not retryable.
                var normalizedOutcome = outcome ?? EditorApiResult<GenerateScenarioIdeasResponse?>.FailWithMetadata(
                    "Scenario assistant returned no ideas outcome.",
                    null,
                    ProtocolErrorCode,
                    false);
                DispatchIfAlive(() => CompleteIdeasRequest(operation, normalizedOutcome));
            }
            catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
            {
                DispatchIfAlive(() => CompleteIdeasCancellation(operation));
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(LogSource + ".Ideas", ex);
                DispatchIfAlive(() => CompleteIdeasFailure(operation));
            }
        }
        finally
        {
            // Always runs, so the token source can be disposed once both this call and Detach have
            // happened, in either order.
            operation.MarkRequestReturned();
        }
    }

    /// <summary>
    /// A transport or service failure keeps the topic for retry only when Retryable is exactly
    /// true. A response that fails validation is always retryable. On success, the ideas list is
    /// replaced wholesale.
    /// </summary>
    private void CompleteIdeasRequest(
        ActiveIdeasOperation operation,
        EditorApiResult<GenerateScenarioIdeasResponse?> outcome)
    {
        if (!TryFinishIdeasOperation(operation))
        {
            return;
        }

        try
        {
            if (!outcome.Success || outcome.Value is null)
            {
                SetError(
                    outcome.ErrorCode ?? ProtocolErrorCode,
                    outcome.ErrorMessage ?? "Scenario assistant returned no ideas.",
                    null,
                    ErrorPresentationKind.Assistant,
                    outcome.Retryable == true ? operation.Topic : null);
                return;
            }

            var validation = ScenarioContractValidator.ValidateIdeasResponse(
                outcome.Value,
                operation.Body.RequestId,
                operation.Body.IdeaCount);
            if (!validation.Success)
            {
                SetError(
                    validation.ErrorCode ?? ProtocolErrorCode,
                    validation.ErrorMessage ?? "Scenario assistant returned invalid ideas.",
                    null,
                    ErrorPresentationKind.Assistant,
                    operation.Topic);
                return;
            }

            _ideas.Clear();
            foreach (var idea in outcome.Value.Ideas)
            {
                _ideas.Add(new ScenarioIdeaViewModel(idea));
            }

            RaiseIdeasState();
            RaiseState();
        }
        finally
        {
            // Runs in finally so the command task completes even if an error path throws.
            operation.CompleteCommand();
        }
    }

    /// <summary>
    /// A cancelled request leaves no error; only the command gates are refreshed.
    /// </summary>
    private void CompleteIdeasCancellation(ActiveIdeasOperation operation)
    {
        if (!TryFinishIdeasOperation(operation))
        {
            return;
        }

        try
        {
            RaiseState();
        }
        finally
        {
            operation.CompleteCommand();
        }
    }

    /// <summary>
    /// An unexpected exception is shown as Interrupted and always keeps the topic for retry.
    /// </summary>
    private void CompleteIdeasFailure(ActiveIdeasOperation operation)
    {
        if (!TryFinishIdeasOperation(operation))
        {
            return;
        }

        try
        {
            SetError(
                InterruptedCode,
                "Scenario ideas request failed.",
                null,
                ErrorPresentationKind.Assistant,
                operation.Topic);
        }
        finally
        {
            operation.CompleteCommand();
        }
    }

    /// <summary>
    /// Rejects the call after disposal, after the operation was already finished, when another
    /// ideas operation has replaced it, or when any newer request has moved the shared generation.
    /// Otherwise it clears the active slot and detaches the operation.
    /// </summary>
    private bool TryFinishIdeasOperation(ActiveIdeasOperation operation)
    {
        if (_disposed ||
            operation.Terminal ||
            !ReferenceEquals(_activeIdeasOperation, operation) ||
            operation.Generation != _generation)
        {
            return false;
        }

        _activeIdeasOperation = null;
        operation.Terminal = true;
        operation.Detach();
        IsBusy = false;
        ProgressPhase = null;
        return true;
    }

    /// <summary>
    /// Uses the same rule as CanGenerateIdeas, but tests the given topic instead of Prompt, so a
    /// retry uses the topic stored at failure.
    /// </summary>
    private bool CanStartIdeas(string topic)
    {
        return IsAssistantAvailable &&
               IsIdeasAvailable &&
               CanStartRequest &&
               topic.Length > 0 &&
               Text.Length == 0;
    }

    /// <summary>
    /// For RewriteSelection, a rejected start shows a selection error whenever the assistant is
    /// available and the editor is neither disposed nor busy. Other modes are rejected silently.
    /// </summary>
    private Task StartRequestAsync(ScenarioGenerationMode mode, string prompt)
    {
        if (!CanStartMode(mode, prompt))
        {
            if (mode == ScenarioGenerationMode.RewriteSelection &&
                IsAssistantAvailable &&
                !_disposed &&
                !IsBusy)
            {
                SetError(
                    InvalidSelectionCode,
                    "Select a complete text range.",
                    null,
                    ErrorPresentationKind.SelectionValidation);
            }

            return Task.CompletedTask;
        }

        // Starting a generation removes any ideas still listed.
        if (_ideas.Count > 0)
        {
            _ideas.Clear();
            RaiseIdeasState();
        }

        IsBusy = true;
        ProgressPhase = null;
        ClearError();
        _proposal = null;
        RaiseProposalState();
        RaiseState();
        var generation = checked(++_generation);
        var requestId = _requestIdFactory();
        if (requestId == Guid.Empty)
        {
            IsBusy = false;
            SetError(ProtocolErrorCode, "The request identifier is invalid.", null);
            return Task.CompletedTask;
        }

        // The snapshot is built right after CanStartMode on the same call, so the selection it
        // validates is the one that was just checked. The current Revision is recorded here for
        // the later staleness check.
        var operation = new ActiveOperation(
            CreateRequestSnapshot(generation, requestId, mode, prompt),
            new CancellationTokenSource());
        _activeOperation = operation;
        _retryState = null;
        // Each progress report is routed through DispatchProgress, whatever thread the client
        // reports from.
        var progress = new CallbackProgress<ScenarioProgressEvent>(value => DispatchProgress(operation, value));
        _ = RunRequestAsync(operation, progress);
        return operation.CommandLifetime;
    }

    /// <summary>
    /// Follows the same pattern as RunIdeasRequestAsync, with progress reporting added and
    /// CompleteFailure used for unexpected exceptions.
    /// </summary>
    private async Task RunRequestAsync(ActiveOperation operation, IProgress<ScenarioProgressEvent> progress)
    {
        try
        {
            EditorApiResult<ScenarioGenerationResult?> outcome;
            try
            {
                outcome = await _assistant.GenerateAsync(operation.Snapshot.Body, progress, operation.Cancellation.Token)
                    .ConfigureAwait(false);
                var normalizedOutcome = NormalizeOutcome(outcome);
                DispatchIfAlive(() => CompleteRequest(operation, normalizedOutcome));
            }
            catch (OperationCanceledException) when (operation.Cancellation.IsCancellationRequested)
            {
                DispatchIfAlive(() => CompleteCancellation(operation));
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(LogSource, ex);
                DispatchIfAlive(() => CompleteFailure(
                    operation,
                    InterruptedCode,
                    "Scenario assistant failed."));
            }
        }
        finally
        {
            operation.MarkRequestReturned();
        }
    }

    private static EditorApiResult<ScenarioGenerationResult?> NormalizeOutcome(
        EditorApiResult<ScenarioGenerationResult?> outcome)
    {
        return outcome ?? EditorApiResult<ScenarioGenerationResult?>.FailWithMetadata(
            "Scenario assistant returned no outcome.",
            null,
            ProtocolErrorCode,
            false);
    }

    /// <summary>
    /// Throws if the selection is invalid, which holds only if the caller skipped CanStartMode.
    /// History and attachments are copied into fresh arrays, so later edits to those lists do not
    /// change the request body.
    /// </summary>
    private RequestSnapshot CreateRequestSnapshot(
        long generation,
        Guid requestId,
        ScenarioGenerationMode mode,
        string prompt)
    {
        ScenarioSelectionFingerprint? selection = null;
        if (mode == ScenarioGenerationMode.RewriteSelection &&
            !TryCreateSelectionFingerprint(Text, SelectionStart, SelectionLength, out selection))
        {
            throw new InvalidOperationException("Selection was validated before request snapshot creation.");
        }

        var history = new ScenarioHistoryMessageBody[_history.Count];
        for (var index = 0; index < _history.Count; index++)
        {
            var message = _history[index];
            history[index] = new ScenarioHistoryMessageBody
            {
                Role = message.Role,
                Content = message.Content
            };
        }

        var attachments = CreateAttachmentSnapshot();
        var body = new GenerateScenarioBody
        {
            ContractVersion = ContractVersion,
            RequestId = requestId,
            OrganizationId = _organizationId,
            Mode = mode,
            Message = prompt,
            Language = _language,
            Scenario = new ScenarioSnapshotBody { Title = Title, Text = Text },
            Selection = selection is null
                ? null
                : new ScenarioSelectionBody
                {
                    Start = selection.Start,
                    Length = selection.Length,
                    Text = selection.Text
                },
            History = Array.AsReadOnly(history),
            Attachments = attachments
        };
        return new RequestSnapshot(generation, Revision, body, selection);
    }

    /// <summary>
    /// Builds one attachment entry per material, in list order, from the candidate's name, media
    /// type, size, hash, text and truncation flag.
    /// </summary>
    private IReadOnlyList<ScenarioAttachmentBody> CreateAttachmentSnapshot()
    {
        var attachments = new ScenarioAttachmentBody[_materials.Count];
        for (var index = 0; index < _materials.Count; index++)
        {
            var candidate = _materials[index].Candidate;
            attachments[index] = new ScenarioAttachmentBody
            {
                Name = candidate.DisplayName,
                MediaType = candidate.MediaType,
                SizeBytes = candidate.SizeBytes,
                Sha256 = candidate.Sha256,
                Text = candidate.Text,
                Truncated = candidate.Truncated
            };
        }

        return Array.AsReadOnly(attachments);
    }

    /// <summary>
    /// May be called on the client's thread. A null event throws there, and after disposal the
    /// event is dropped before dispatch.
    /// </summary>
    private void DispatchProgress(ActiveOperation operation, ScenarioProgressEvent progress)
    {
        ArgumentNullException.ThrowIfNull(progress, nameof(progress));
        if (_disposed)
        {
            return;
        }

        _dispatch(() => AcceptProgress(operation, progress));
    }

    /// <summary>
    /// Drops events for a superseded operation, events with another request id, events with an
    /// undefined phase and events whose sequence does not increase. ProgressSequence starts at 0,
    /// so the first accepted event must have a sequence above 0. For example, sequences 1, 3, 2
    /// show phases 1 and 3 only.
    /// </summary>
    private void AcceptProgress(ActiveOperation operation, ScenarioProgressEvent progress)
    {
        if (!IsCurrent(operation) ||
            progress is null ||
            progress.RequestId != operation.Snapshot.Body.RequestId ||
            !Enum.IsDefined(progress.Phase) ||
            progress.Sequence <= operation.ProgressSequence)
        {
            return;
        }

        operation.ProgressSequence = progress.Sequence;
        ProgressPhase = progress.Phase;
    }

    /// <summary>
    /// A failed outcome stores mode and prompt for retry only when Retryable is true; a result that
    /// fails validation is always retryable. A Chat result appends the user turn and the reply to
    /// the history and empties Prompt. Any other mode becomes the proposal, bound to the snapshot
    /// it came from.
    /// </summary>
    private void CompleteRequest(
        ActiveOperation operation,
        EditorApiResult<ScenarioGenerationResult?> outcome)
    {
        if (!TryFinishOperation(operation))
        {
            return;
        }

        try
        {
            if (!outcome.Success || outcome.Value is null)
            {
                var retryState = outcome.Retryable == true
                    ? new RetryState(operation.Snapshot.Body.Mode, operation.Snapshot.Body.Message)
                    : null;
                SetError(
                    outcome.ErrorCode ?? ProtocolErrorCode,
                    outcome.ErrorMessage ?? "Scenario assistant returned no result.",
                    retryState);
                return;
            }

            var validation = ScenarioContractValidator.ValidateGenerationResult(
                outcome.Value,
                operation.Snapshot.Body.Mode);
            if (!validation.Success)
            {
                SetError(
                    validation.ErrorCode ?? ProtocolErrorCode,
                    validation.ErrorMessage ?? "Scenario assistant returned an invalid result.",
                    new RetryState(operation.Snapshot.Body.Mode, operation.Snapshot.Body.Message));
                return;
            }

            if (operation.Snapshot.Body.Mode == ScenarioGenerationMode.Chat)
            {
                _history.Add(new ScenarioChatMessageViewModel(
                    ScenarioHistoryRole.User,
                    operation.Snapshot.Body.Message));
                _history.Add(new ScenarioChatMessageViewModel(
                    ScenarioHistoryRole.Assistant,
                    outcome.Value.AssistantMessage));
                Prompt = string.Empty;
                OnPropertyChanged(nameof(HasHistory));
            }
            else
            {
                _proposal = new ProposalState(operation.Snapshot, outcome.Value);
                RaiseProposalState();
            }
            RaiseState();
        }
        finally
        {
            operation.CompleteCommand();
        }
    }

    /// <summary>
    /// A cancelled request sets no error and no retry state.
    /// </summary>
    private void CompleteCancellation(ActiveOperation operation)
    {
        if (TryFinishOperation(operation))
        {
            try
            {
                RaiseState();
            }
            finally
            {
                operation.CompleteCommand();
            }
        }
    }

    /// <summary>
    /// Always stores the original mode and prompt for retry.
    /// </summary>
    private void CompleteFailure(ActiveOperation operation, string errorCode, string errorMessage)
    {
        if (!TryFinishOperation(operation))
        {
            return;
        }

        try
        {
            SetError(
                errorCode,
                errorMessage,
                new RetryState(operation.Snapshot.Body.Mode, operation.Snapshot.Body.Message));
        }
        finally
        {
            operation.CompleteCommand();
        }
    }

    /// <summary>
    /// Clears the active slot and marks the operation terminal, so a second completion for it is
    /// ignored. Detach lets the token source be disposed once the request has returned.
    /// </summary>
    private bool TryFinishOperation(ActiveOperation operation)
    {
        if (!IsCurrent(operation))
        {
            return false;
        }

        _activeOperation = null;
        operation.Terminal = true;
        operation.Detach();
        IsBusy = false;
        ProgressPhase = null;
        return true;
    }

    /// <summary>
    /// An operation is current only while not disposed, not terminal, still the active instance and
    /// holding the newest generation.
    /// </summary>
    private bool IsCurrent(ActiveOperation operation)
    {
        return !_disposed &&
               !operation.Terminal &&
               ReferenceEquals(_activeOperation, operation) &&
               operation.Snapshot.Generation == _generation;
    }

    /// <summary>
    /// Chat accepts any draft. GenerateFull needs an empty draft, RewriteFull a non-empty one, and
    /// RewriteSelection a valid selection. Any other mode value is rejected.
    /// </summary>
    private bool CanStartMode(ScenarioGenerationMode mode, string prompt)
    {
        if (!CanStartRequest || prompt.Length == 0)
        {
            return false;
        }

        return mode switch
        {
            ScenarioGenerationMode.Chat => true,
            ScenarioGenerationMode.GenerateFull => Text.Length == 0,
            ScenarioGenerationMode.RewriteFull => Text.Length > 0,
            ScenarioGenerationMode.RewriteSelection =>
                TryCreateSelectionFingerprint(Text, SelectionStart, SelectionLength, out _),
            _ => false
        };
    }

    /// <summary>
    /// Any draft or material change since the request started moves Revision and makes the proposal
    /// stale. A selection rewrite also needs the current selection's fingerprint to equal the one
    /// in the snapshot.
    /// </summary>
    private bool CanApplyProposal(ProposalState proposal)
    {
        if (Revision != proposal.Snapshot.Revision)
        {
            return false;
        }

        return proposal.Result.Mode != ScenarioGenerationMode.RewriteSelection ||
               TryCreateSelectionFingerprint(Text, SelectionStart, SelectionLength, out var fingerprint) &&
               Equals(fingerprint, proposal.Snapshot.Selection);
    }

    private DraftState CreateAppliedDraft(ProposalState proposal)
    {
        return CreateEffectiveProposalDraft(proposal);
    }

    /// <summary>
    /// Full modes use the result's title, or the snapshot title when it is null, and take
    /// ScenarioText as non-null. A result reaches a proposal only after ValidateGenerationResult
    /// succeeded for its mode. A Chat result throws here, since chat never creates a proposal.
    /// </summary>
    private static DraftState CreateEffectiveProposalDraft(ProposalState proposal)
    {
        return proposal.Result.Mode switch
        {
            ScenarioGenerationMode.GenerateFull or ScenarioGenerationMode.RewriteFull =>
                new DraftState(
                    proposal.Result.ScenarioTitle ?? proposal.Snapshot.Body.Scenario.Title,
                    proposal.Result.ScenarioText!),
            ScenarioGenerationMode.RewriteSelection =>
                CreateSelectionDraft(proposal),
            _ => throw new InvalidOperationException("Chat results do not create proposals.")
        };
    }

    /// <summary>
    /// Splices the replacement into the snapshot's text. For example, "Hello world" with start 6,
    /// length 5 and replacement "there" gives "Hello there". This matches the current text because
    /// applying requires the revision to be unchanged.
    /// </summary>
    private static DraftState CreateSelectionDraft(ProposalState proposal)
    {
        var selection = proposal.Snapshot.Selection!;
        var replacement = proposal.Result.ReplacementText!;
        var original = proposal.Snapshot.Body.Scenario.Text;
        var proposed = string.Concat(
            original.AsSpan(0, selection.Start),
            replacement.AsSpan(),
            original.AsSpan(selection.Start + selection.Length));
        return new DraftState(proposal.Snapshot.Body.Scenario.Title, proposed);
    }

    private DraftState CaptureDraft()
    {
        return new DraftState(Title, Text);
    }

    /// <summary>
    /// Returns early when neither part changed, so the revision moves only on a real change. A
    /// manual edit empties both stacks; an operation leaves them for the caller to manage. Title
    /// and Text notifications are raised only for the part that changed.
    /// </summary>
    private void SetDraft(string title, string text, DraftMutationKind mutationKind)
    {
        var titleChanged = !StringComparer.Ordinal.Equals(_title, title);
        var textChanged = !StringComparer.Ordinal.Equals(_text, text);
        if (!titleChanged && !textChanged)
        {
            return;
        }

        _title = title;
        _text = text;
        IncrementRevision();
        if (mutationKind == DraftMutationKind.Manual)
        {
            _undo.Clear();
            _redo.Clear();
            RaiseUndoState();
        }

        if (titleChanged)
        {
            OnPropertyChanged(nameof(Title));
        }

        if (textChanged)
        {
            OnPropertyChanged(nameof(Text));
        }

        RaiseProposalState();
        RaiseState();
    }

    private void IncrementRevision()
    {
        // The checked addition throws on overflow instead of wrapping to a value that an old
        // proposal might match.
        _revision = checked(_revision + 1);
        OnPropertyChanged(nameof(Revision));
    }

    /// <summary>
    /// Compares candidate instances by reference, position by position. For example, [A, B] against
    /// [A, B] reports no change, while [B, A] or [A] rebuilds the list with new view models. The
    /// result is true only when the list was rebuilt.
    /// </summary>
    private bool SynchronizeMaterials(ImmutableArray<MiniScenarioAttachmentMaterialCandidate> acceptedMaterials)
    {
        var unchanged = _materials.Count == acceptedMaterials.Length;
        if (unchanged)
        {
            for (var index = 0; index < _materials.Count; index++)
            {
                if (!ReferenceEquals(_materials[index].Candidate, acceptedMaterials[index]))
                {
                    unchanged = false;
                    break;
                }
            }
        }

        if (unchanged)
        {
            return false;
        }

        _materials.Clear();
        foreach (var candidate in acceptedMaterials)
        {
            _materials.Add(new ScenarioMaterialViewModel(candidate));
        }

        return true;
    }

    /// <summary>
    /// Only the title and text come from the editor; everything else is copied from the base
    /// document.
    /// </summary>
    private ScenarioDocument MaterializeDocument()
    {
        return new ScenarioDocument(
            _baseDocument.ScenarioId,
            Title,
            Text,
            _baseDocument.Resources,
            _baseDocument.AttachmentResourceIds);
    }

    /// <summary>
    /// Raises no command notifications itself; its callers follow with RaiseState.
    /// </summary>
    private void ClearError()
    {
        _errorPresentation = ErrorPresentationKind.None;
        HasError = false;
        ErrorCode = null;
        ErrorMessage = null;
        _retryState = null;
        _ideasRetryTopic = null;
    }

    /// <summary>
    /// The presentation kind is stored before HasError changes, so the dependent flags read the new
    /// kind when they are raised. Both retry targets are overwritten, so an error without retry
    /// information removes any earlier retry option.
    /// </summary>
    private void SetError(
        string code,
        string message,
        RetryState? retryState,
        ErrorPresentationKind presentationKind = ErrorPresentationKind.Assistant,
        string? ideasRetryTopic = null)
    {
        if (presentationKind == ErrorPresentationKind.None)
        {
            throw new ArgumentOutOfRangeException(nameof(presentationKind));
        }

        _errorPresentation = presentationKind;
        HasError = true;
        ErrorCode = code;
        ErrorMessage = message;
        _retryState = retryState;
        _ideasRetryTopic = ideasRetryTopic;
        RaiseState();
    }

    private void SetFileError(MiniScenarioMaterialErrorCode code)
    {
        FileErrorCode = code;
    }

    /// <summary>
    /// Checks disposal on the calling thread. The completion methods check _disposed again after
    /// dispatch, since disposal may happen in between.
    /// </summary>
    private void DispatchIfAlive(Action action)
    {
        if (!_disposed)
        {
            _dispatch(action);
        }
    }

    /// <summary>
    /// A selection change can affect only selection rewrites and whether the current proposal is
    /// stale or can be applied.
    /// </summary>
    private void RaiseSelectionState()
    {
        OnPropertyChanged(nameof(CanRewriteSelection));
        OnPropertyChanged(nameof(IsProposalStale));
        OnPropertyChanged(nameof(CanApply));
        RewriteSelectionCommand.RaiseCanExecuteChanged();
        ApplyProposalCommand.RaiseCanExecuteChanged();
    }

    private void RaiseProposalState()
    {
        OnPropertyChanged(nameof(HasProposal));
        OnPropertyChanged(nameof(IsProposalStale));
        OnPropertyChanged(nameof(ProposalMode));
        OnPropertyChanged(nameof(ProposalAssistantMessage));
        OnPropertyChanged(nameof(ProposalTitle));
        OnPropertyChanged(nameof(ProposalText));
        OnPropertyChanged(nameof(CanApply));
        ApplyProposalCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Ideas requests carry the attachment list, so any ideas shown are cleared whenever the
    /// material state changes.
    /// </summary>
    private void RaiseMaterialState()
    {
        if (_ideas.Count > 0)
        {
            _ideas.Clear();
            RaiseIdeasState();
        }

        OnPropertyChanged(nameof(HasMaterials));
        OnPropertyChanged(nameof(HasPendingMaterial));
        OnPropertyChanged(nameof(HasPendingTxtMaterial));
        OnPropertyChanged(nameof(HasPendingAttachmentMaterial));
        OnPropertyChanged(nameof(PendingMaterialDisplayName));
        OnPropertyChanged(nameof(CanAddFile));
        OnPropertyChanged(nameof(CanSave));
        RemoveMaterialCommand.RaiseCanExecuteChanged();
        SaveCommand.RaiseCanExecuteChanged();
    }

    private void RaiseIdeasState()
    {
        OnPropertyChanged(nameof(HasIdeas));
        OnPropertyChanged(nameof(CanGenerateFromIdea));
        GenerateFromIdeaCommand.RaiseCanExecuteChanged();
    }

    private void RaiseErrorPresentationState()
    {
        OnPropertyChanged(nameof(HasSelectionValidationError));
        OnPropertyChanged(nameof(HasDraftValidationError));
        OnPropertyChanged(nameof(HasAssistantError));
        OnPropertyChanged(nameof(HasRetryableAssistantError));
        OnPropertyChanged(nameof(HasProviderUnavailableAssistantError));
        OnPropertyChanged(nameof(HasGenericRetryableAssistantError));
        OnPropertyChanged(nameof(HasNonRetryableAssistantError));
    }

    private void RaiseFileErrorPresentationState()
    {
        OnPropertyChanged(nameof(HasFileError));
        OnPropertyChanged(nameof(HasUnsupportedFileError));
        OnPropertyChanged(nameof(HasSourceDisappearedFileError));
        OnPropertyChanged(nameof(HasReadFileError));
        OnPropertyChanged(nameof(HasOversizedFileError));
        OnPropertyChanged(nameof(HasDuplicateFileError));
        OnPropertyChanged(nameof(HasInvalidCandidateFileError));
    }

    private void RaiseUndoState()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        UndoCommand.RaiseCanExecuteChanged();
        RedoCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Refreshes every gate and command that depends on busy state, prompt, draft, errors, files or
    /// disposal; most state changes end here.
    /// </summary>
    private void RaiseState()
    {
        OnPropertyChanged(nameof(CanSendChat));
        OnPropertyChanged(nameof(CanSendComposer));
        OnPropertyChanged(nameof(CanGenerateIdeas));
        OnPropertyChanged(nameof(CanGenerateFromIdea));
        OnPropertyChanged(nameof(CanGenerateFull));
        OnPropertyChanged(nameof(CanRewriteFull));
        OnPropertyChanged(nameof(CanRewriteSelection));
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(HasRetryableAssistantError));
        OnPropertyChanged(nameof(HasProviderUnavailableAssistantError));
        OnPropertyChanged(nameof(HasGenericRetryableAssistantError));
        OnPropertyChanged(nameof(HasNonRetryableAssistantError));
        OnPropertyChanged(nameof(CanAddFile));
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(CanSave));
        SendCommand.RaiseCanExecuteChanged();
        GenerateFullCommand.RaiseCanExecuteChanged();
        GenerateIdeasCommand.RaiseCanExecuteChanged();
        GenerateFromIdeaCommand.RaiseCanExecuteChanged();
        RewriteFullCommand.RaiseCanExecuteChanged();
        RewriteSelectionCommand.RaiseCanExecuteChanged();
        CancelGenerationCommand.RaiseCanExecuteChanged();
        RetryCommand.RaiseCanExecuteChanged();
        ApplyProposalCommand.RaiseCanExecuteChanged();
        ClearHistoryCommand.RaiseCanExecuteChanged();
        RemoveMaterialCommand.RaiseCanExecuteChanged();
        UndoCommand.RaiseCanExecuteChanged();
        RedoCommand.RaiseCanExecuteChanged();
        SaveCommand.RaiseCanExecuteChanged();
    }

    private static bool ContainsValidUtf16(string text)
    {
        for (var index = 0; index < text.Length; index++)
        {
            if (char.IsHighSurrogate(text[index]))
            {
                index++;
                if (index >= text.Length || !char.IsLowSurrogate(text[index]))
                {
                    return false;
                }

                continue;
            }

            if (char.IsLowSurrogate(text[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// StringInfo.ParseCombiningCharacters lists only the start indices of text elements, so the
    /// end of the text is accepted separately. The list is searched linearly.
    /// </summary>
    private static bool IsGraphemeBoundary(int[] starts, int textLength, int value)
    {
        if (value == textLength)
        {
            return true;
        }

        foreach (var start in starts)
        {
            if (start == value)
            {
                return true;
            }
        }

        return false;
    }

    private static void DispatchInline(Action action)
    {
        action();
    }

    private static Guid CreateRequestId()
    {
        return Guid.NewGuid();
    }

    /// <summary>
    /// Shared by every request and retry gate: nothing new may start while busy, while a file is
    /// being prepared or waiting, or after disposal.
    /// </summary>
    private bool CanStartRequest =>
        IsAssistantAvailable &&
        !_disposed &&
        !IsBusy &&
        !IsFileBusy &&
        !HasPendingMaterial;

    /// <summary>
    /// Manual edits empty the undo and redo stacks; operations such as proposal applies, imports,
    /// undo and redo do not.
    /// </summary>
    private enum DraftMutationKind
    {
        Manual,
        Operation
    }

    /// <summary>
    /// None exists only for the cleared state; SetError rejects it.
    /// </summary>
    private enum ErrorPresentationKind
    {
        None,
        SelectionValidation,
        DraftValidation,
        Assistant
    }

    /// <summary>
    /// The token source is disposed only after both Detach and MarkRequestReturned have run,
    /// whichever comes second, and the Interlocked flag makes that happen once. Command completion
    /// uses RunContinuationsAsynchronously, so awaiting code does not run inline inside
    /// TrySetResult.
    /// </summary>
    private sealed class ActiveIdeasOperation
    {
        private int _detached;
        private int _requestReturned;
        private int _cancellationDisposed;
        private readonly TaskCompletionSource _commandCompletion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal ActiveIdeasOperation(
            long generation,
            string topic,
            GenerateScenarioIdeasBody body,
            CancellationTokenSource cancellation)
        {
            Generation = generation;
            Topic = topic;
            Body = body;
            Cancellation = cancellation;
        }

        internal long Generation { get; }

        internal string Topic { get; }

        internal GenerateScenarioIdeasBody Body { get; }

        internal CancellationTokenSource Cancellation { get; }

        /// <summary>
        /// Set when the operation is finished on the dispatcher side, so a later completion for it
        /// is ignored.
        /// </summary>
        internal bool Terminal;

        internal Task CommandLifetime => _commandCompletion.Task;

        /// <summary>
        /// The finally block detaches and completes the command even if Cancel throws from a
        /// registered callback.
        /// </summary>
        internal void CancelAndDetach()
        {
            try
            {
                Cancellation.Cancel();
            }
            finally
            {
                Detach();
                CompleteCommand();
            }
        }

        internal void Detach()
        {
            Interlocked.Exchange(ref _detached, 1);
            TryDisposeCancellation();
        }

        internal void CompleteCommand()
        {
            _commandCompletion.TrySetResult();
        }

        internal void MarkRequestReturned()
        {
            Interlocked.Exchange(ref _requestReturned, 1);
            TryDisposeCancellation();
        }

        private void TryDisposeCancellation()
        {
            if (Volatile.Read(in _detached) == 0 ||
                Volatile.Read(in _requestReturned) == 0 ||
                Interlocked.Exchange(ref _cancellationDisposed, 1) != 0)
            {
                return;
            }

            Cancellation.Dispose();
        }
    }

    /// <summary>
    /// Has the same lifetime rules as ActiveIdeasOperation, and also tracks the last accepted
    /// progress sequence.
    /// </summary>
    private sealed class ActiveOperation
    {
        private int _detached;
        private int _requestReturned;
        private int _cancellationDisposed;
        private readonly TaskCompletionSource _commandCompletion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal ActiveOperation(RequestSnapshot snapshot, CancellationTokenSource cancellation)
        {
            Snapshot = snapshot;
            Cancellation = cancellation;
        }

        internal RequestSnapshot Snapshot { get; }

        internal CancellationTokenSource Cancellation { get; }

        /// <summary>
        /// Starts at 0 and only increases, as AcceptProgress accepts only strictly larger
        /// sequences.
        /// </summary>
        internal int ProgressSequence;

        internal bool Terminal;

        internal Task CommandLifetime => _commandCompletion.Task;

        internal void CancelAndDetach()
        {
            try
            {
                Cancellation.Cancel();
            }
            finally
            {
                Detach();
                CompleteCommand();
            }
        }

        internal void Detach()
        {
            Interlocked.Exchange(ref _detached, 1);
            TryDisposeCancellation();
        }

        internal void CompleteCommand()
        {
            _commandCompletion.TrySetResult();
        }

        internal void MarkRequestReturned()
        {
            Interlocked.Exchange(ref _requestReturned, 1);
            TryDisposeCancellation();
        }

        private void TryDisposeCancellation()
        {
            if (Volatile.Read(in _detached) == 0 ||
                Volatile.Read(in _requestReturned) == 0 ||
                Interlocked.Exchange(ref _cancellationDisposed, 1) != 0)
            {
                return;
            }

            Cancellation.Dispose();
        }
    }

    /// <summary>
    /// Revision is the editor revision when the request started; Selection is the validated
    /// fingerprint, set only for selection rewrites.
    /// </summary>
    private sealed class RequestSnapshot
    {
        internal RequestSnapshot(
            long generation,
            long revision,
            GenerateScenarioBody body,
            ScenarioSelectionFingerprint? selection)
        {
            Generation = generation;
            Revision = revision;
            Body = body;
            Selection = selection;
        }

        internal long Generation { get; }

        internal long Revision { get; }

        internal GenerateScenarioBody Body { get; }

        internal ScenarioSelectionFingerprint? Selection { get; }
    }

    private sealed class ProposalState
    {
        internal ProposalState(RequestSnapshot snapshot, ScenarioGenerationResult result)
        {
            Snapshot = snapshot;
            Result = result;
        }

        internal RequestSnapshot Snapshot { get; }

        internal ScenarioGenerationResult Result { get; }
    }

    /// <summary>
    /// A retry starts a new request with this mode and prompt, but builds a fresh snapshot from the
    /// current draft, history and attachments.
    /// </summary>
    private sealed class RetryState
    {
        internal RetryState(ScenarioGenerationMode mode, string prompt)
        {
            Mode = mode;
            Prompt = prompt;
        }

        internal ScenarioGenerationMode Mode { get; }

        internal string Prompt { get; }
    }

    /// <summary>
    /// Undo restores Before and redo restores After; both go through SetDraft as operations.
    /// </summary>
    private sealed class DraftOperation
    {
        internal DraftOperation(DraftState before, DraftState after)
        {
            Before = before;
            After = after;
        }

        internal DraftState Before { get; }

        internal DraftState After { get; }
    }

    private readonly struct DraftState
    {
        internal DraftState(string title, string text)
        {
            Title = title;
            Text = text;
        }

        internal string Title { get; }

        internal string Text { get; }
    }

    /// <summary>
    /// Calls the callback synchronously on the reporting thread. This differs from
    /// Progress&lt;T&gt;, which posts to the captured SynchronizationContext; here thread
    /// marshalling is left to DispatchProgress.
    /// </summary>
    private sealed class CallbackProgress<T> : IProgress<T>
    {
        private readonly Action<T> _callback;

        internal CallbackProgress(Action<T> callback)
        {
            _callback = callback;
        }

        public void Report(T value)
        {
            _callback(value);
        }
    }
}
