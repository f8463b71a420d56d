/*
 * Holds one open presentation document: its project, storage context, slide selection, undo
 * services and rich-text coordinator, plus the load, save and close state the UI binds to.
 * Dirtiness is derived from three inputs: the project's content version compared with the last
 * saved version, a save-retry flag, and whether the document has a path. Each change to those
 * inputs, or to State or IsClosing, publishes a fresh mutation snapshot object that
 * CaptureProjectMutationState hands out without locking. Disposal runs once, through one of three
 * paths that differ only in how the storage context is released.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.ViewModels;

public sealed class PresentationDocumentSession : BaseViewModel,
    IProjectDocumentMutationStateSource, IDisposable, IAsyncDisposable
{
    private string? _filePath;
    private string _title;
    private bool _isActive;
    private PresentationDocumentState _state;
    private string? _errorMessage;
    /// <summary>
    /// Accessed through Interlocked so the 64-bit value is read and written atomically even on
    /// 32-bit platforms.
    /// </summary>
    private long _savedContentVersion;
    /// <summary>
    /// 0 or 1; kept as an int so it can use Volatile reads and writes.
    /// </summary>
    private int _saveNeedsRetry;
    /// <summary>
    /// Set once here; it lets a document without a path still count as clean.
    /// </summary>
    private readonly bool _isNewBlankDocument;
    /// <summary>
    /// An int so Interlocked.Exchange can let exactly one dispose call through.
    /// </summary>
    private int _isDisposed;
    private bool _isClosing;
    /// <summary>
    /// Overwritten by the constructor's RefreshMutationSnapshot call before any other member can
    /// read it.
    /// </summary>
    private ProjectDocumentMutationSnapshot _mutationSnapshot = new(0L, 0L, false, false, false, false);

    public PresentationDocumentSession(
        Guid sessionId,
        string? filePath,
        string title,
        CallaVia.Studio.Domain.Project.Project project,
        ProjectStorageContext storageContext,
        Func<string, bool>? externalBusInUse = null,
        bool isNewBlankDocument = false)
    {
        if (sessionId == Guid.Empty)
            throw new ArgumentException("Session id must not be empty.", nameof(sessionId));
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(storageContext);
        // The storage must belong to this session; SwapStorageContext enforces the same rule on
        // replacements.
        if (storageContext.SessionId != sessionId)
            throw new ArgumentException("Storage context belongs to another session.", nameof(storageContext));

        SessionId = sessionId;
        _filePath = filePath;
        _title = title;
        Project = project;
        StorageContext = storageContext;
        _state = PresentationDocumentState.Ready;
        // The session starts clean by version because saved equals current.
        _savedContentVersion = project.ContentVersion;
        _isNewBlankDocument = isNewBlankDocument;
        SlideSelection = new SlideSelectionModel(project);
        UndoServices = CreateUndoServices(project, externalBusInUse);
        TextEditing = new RichTextEditingCoordinator(UndoServices.Manager, UndoServices.Recorder);
        // The snapshot is built after all fields are set and before the version event is
        // subscribed.
        RefreshMutationSnapshot();
        Project.ContentVersionChanged += OnProjectContentVersionChanged;
    }

    public Guid SessionId { get; }
    public string? FilePath
    {
        get => _filePath;
        internal set
        {
            // Assigning a path can remove the "no path" reason for dirtiness. Saving an untitled
            // document at version 3 with saved 3 sets a path and turns IsDirty false, so the
            // dependent flags are re-raised.
            if (!SetProperty(ref _filePath, value))
                return;
            RefreshMutationSnapshot();
            OnPropertyChanged(nameof(IsDirty));
            OnPropertyChanged(nameof(IsUntouchedNewDocument));
        }
    }
    public string Title
    {
        get => _title;
        internal set
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(value);
            SetProperty(ref _title, value);
        }
    }
    public CallaVia.Studio.Domain.Project.Project Project { get; }
    public ProjectStorageContext StorageContext { get; private set; }
    public SlideSelectionModel SlideSelection { get; }
    public UndoServicesBundle UndoServices { get; }
    internal RichTextEditingCoordinator TextEditing { get; }

    public bool IsActive
    {
        get => _isActive;
        internal set
        {
            if (_isActive == value) return;
            _isActive = value;
            OnPropertyChangedSafely(nameof(IsActive));
        }
    }

    public PresentationDocumentState State
    {
        get => _state;
        internal set
        {
            if (_state == value) return;
            _state = value;
            // The snapshot is refreshed before the notifications, so listeners that call
            // CaptureProjectMutationState already see the new Saving and Loading flags.
            RefreshMutationSnapshot();
            OnPropertyChangedSafely(nameof(State));
            OnPropertyChangedSafely(nameof(IsLoading));
            OnPropertyChangedSafely(nameof(HasError));
            OnPropertyChangedSafely(nameof(CanActivate));
            OnPropertyChangedSafely(nameof(IsUntouchedNewDocument));
        }
    }

    public bool IsLoading => State is PresentationDocumentState.Loading or PresentationDocumentState.Saving;
    public bool HasError => State == PresentationDocumentState.Error;
    /// <summary>
    /// Only Loading and Closed block activation; Error, Saving and Ready documents can still be
    /// activated.
    /// </summary>
    public bool CanActivate => State is not (PresentationDocumentState.Loading or PresentationDocumentState.Closed);

    public string? ErrorMessage
    {
        get => _errorMessage;
        internal set
        {
            // Ordinal comparison, so only a real text change raises a notification.
            if (string.Equals(_errorMessage, value, StringComparison.Ordinal)) return;
            _errorMessage = value;
            OnPropertyChangedSafely(nameof(ErrorMessage));
        }
    }

    public long SavedContentVersion => System.Threading.Interlocked.Read(ref _savedContentVersion);

    /// <summary>
    /// Example: a pathless document with version 5 and saved 5 is dirty unless it was created as a
    /// new blank document; with a path, it becomes dirty only on a retry flag or a version
    /// mismatch.
    /// </summary>
    public bool IsDirty
        => (FilePath is null && !_isNewBlankDocument)
        || System.Threading.Volatile.Read(ref _saveNeedsRetry) != 0
        || Project.ContentVersion != SavedContentVersion;

    /// <summary>
    /// Given IsDirty's first clause, this can be true only for a session created with
    /// isNewBlankDocument.
    /// </summary>
    public bool IsUntouchedNewDocument
        => FilePath is null
        && State == PresentationDocumentState.Ready
        && !IsDirty;

    public bool IsClosing
    {
        get => _isClosing;
        internal set
        {
            // IsClosing feeds the snapshot's last field, so the snapshot is rebuilt whenever the
            // value changes.
            if (SetProperty(ref _isClosing, value))
                RefreshMutationSnapshot();
        }
    }

    /// <summary>
    /// Returns the last published snapshot without recomputing it.
    /// </summary>
    public ProjectDocumentMutationSnapshot CaptureProjectMutationState()
        => System.Threading.Volatile.Read(ref _mutationSnapshot);

    internal void MarkSaved(long savedContentVersion)
    {
        // Any non-negative version is accepted. Saving version 7 while the project is already at 9
        // leaves IsDirty true.
        if (savedContentVersion < 0)
            throw new ArgumentOutOfRangeException(nameof(savedContentVersion));
        // Removing the handler and then adding it leaves exactly one subscription, whether or not
        // the handler had already detached itself.
        Project.ContentVersionChanged -= OnProjectContentVersionChanged;
        System.Threading.Interlocked.Exchange(ref _savedContentVersion, savedContentVersion);
        System.Threading.Volatile.Write(ref _saveNeedsRetry, 0);
        RefreshMutationSnapshot();
        Project.ContentVersionChanged += OnProjectContentVersionChanged;
        OnPropertyChanged(nameof(SavedContentVersion));
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(IsUntouchedNewDocument));
    }

    internal void MarkSaveNeedsRetry()
    {
        // Keeps IsDirty true until the next MarkSaved, even when the versions match.
        System.Threading.Volatile.Write(ref _saveNeedsRetry, 1);
        RefreshMutationSnapshot();
        OnPropertyChanged(nameof(IsDirty));
    }
    public void Dispose() => DisposeCore(preserveOwnedStorage: false);

    public async ValueTask DisposeAsync()
    {
        using var timing = new DocumentLifecycleTiming(SessionId, "document-dispose-async");
        // Storage is skipped in DisposeCore and released asynchronously afterwards instead.
        DisposeCore(preserveOwnedStorage: false, deferStorageDisposal: true);
        await StorageContext.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Tears down the session but calls the storage context's preserving dispose instead of a full
    /// one.
    /// </summary>
    internal void DisposePreservingOwnedStorage() => DisposeCore(preserveOwnedStorage: true);

    private void DisposeCore(bool preserveOwnedStorage, bool deferStorageDisposal = false)
    {
        // Only the first call of any dispose path proceeds; later calls return immediately.
        if (System.Threading.Interlocked.Exchange(ref _isDisposed, 1) != 0)
            return;
        using var timing = new DocumentLifecycleTiming(SessionId, "document-dispose");
        List<Exception>? failures = null;
        // Each step has its own try, so one failure does not skip the remaining teardown; failures
        // are collected, logged at the end, and not thrown.
        try { State = PresentationDocumentState.Closed; }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        Project.ContentVersionChanged -= OnProjectContentVersionChanged;
        try { SlideSelection.Dispose(); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { TextEditing.Dispose(); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { UndoServices.Recorder.Dispose(); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { UndoServices.Manager.Clear(); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try
        {
            // Deferred disposal skips storage here; otherwise storage is either preserved or fully
            // disposed.
            if (!deferStorageDisposal && preserveOwnedStorage) StorageContext.DisposePreservingOwnedStorage();
            else if (!deferStorageDisposal) StorageContext.Dispose();
        }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        if (failures is not null)
            foreach (var failure in failures)
                DiagnosticsLogger.Error(nameof(PresentationDocumentSession), failure);
    }

    private void OnProjectContentVersionChanged(object? sender, EventArgs e)
    {
        // The handler detaches itself, so only the first version bump after construction or after
        // MarkSaved refreshes the snapshot and raises notifications; MarkSaved reattaches it.
        Project.ContentVersionChanged -= OnProjectContentVersionChanged;
        RefreshMutationSnapshot();
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(IsUntouchedNewDocument));
    }

    internal ProjectStorageContext SwapStorageContext(ProjectStorageContext replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        // A closed replacement is rejected before any other check.
        replacement.ThrowIfClosed();
        if (replacement.SessionId != SessionId)
            throw new ArgumentException("Replacement storage belongs to another document session.", nameof(replacement));
        // Passing the current instance returns it unchanged and raises no notification.
        if (ReferenceEquals(StorageContext, replacement))
            return StorageContext;
        var previous = StorageContext;
        StorageContext = replacement;
        OnPropertyChanged(nameof(StorageContext));
        // The previous context is not disposed here; releasing it is up to the caller.
        return previous;
    }

    private void RefreshMutationSnapshot()
    {
        // Each input is read once, so the dirty flag and the stored versions come from the same
        // values. For example, current 4 and saved 3 give dirty true.
        var current = Project.ContentVersion;
        var saved = SavedContentVersion;
        var state = _state;
        // The whole new object is published with Volatile.Write, so readers get either the old
        // snapshot or the new one.
        System.Threading.Volatile.Write(ref _mutationSnapshot, new ProjectDocumentMutationSnapshot(
            current,
            saved,
            FilePath is null && !_isNewBlankDocument || System.Threading.Volatile.Read(ref _saveNeedsRetry) != 0 || current != saved,
            state == PresentationDocumentState.Saving,
            state == PresentationDocumentState.Loading,
            IsClosing));
    }

    private static UndoServicesBundle CreateUndoServices(CallaVia.Studio.Domain.Project.Project project, Func<string, bool>? externalBusInUse)
    {
        // Every session's undo manager is built with the same fixed arguments.
        var undoManager = new UndoRedoManager(100, 268435456L);
        var historyRecorder = new HistoryRecorder(undoManager);
        // The recorder is attached to the project and to the scene that is current when the
        // session is created.
        historyRecorder.AttachProject(project);
        historyRecorder.AttachScene(project.CurrentScene);
        // The helpers share one manager and, except for the animation operations, one recorder, so
        // all their edits go into a single history.
        return new UndoServicesBundle(
            undoManager,
            historyRecorder,
            new UndoableSceneOperations(undoManager, historyRecorder, externalBusInUse),
            new SceneOperationScopes(undoManager, historyRecorder, project),
            new UndoableSceneAnimationOperations(undoManager));
    }
}
