using System.Collections.ObjectModel;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.ProjectSync;
using CallaVia.Studio.Services.ProjectSync.Integration;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// The open presentations (tabs) and the active one. Documents are created, opened, restored from
/// autosave, activated, saved and closed here; WorkspaceRevision counts every change of the open
/// set, so a caller that read it can tell whether the set changed since. A save commits the
/// written archive as an immutable artifact, hands it to the sync outbox when the file is linked,
/// and announces it through ProjectSaved.
/// </summary>
public sealed class PresentationWorkspace : BaseViewModel, IAsyncDisposable
{
    private readonly IProjectArchiveOperations _archives;
    private readonly IActiveDocumentRouter _router;
    private readonly IPresentationWorkspaceInteraction _interaction;
    private readonly ICommittedProjectArtifactFactory _artifacts;
    private readonly IProjectSyncDurableSaveOutbox _outbox;
    private readonly IPresentationWriteAdmission _writeAdmission;
    private readonly ProjectSyncNativeSaveJournal _journal;
    private readonly Func<string, bool>? _externalBusInUse;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private PresentationDocumentSession? _activeDocument;
    private CallaVia.Studio.Domain.Elements.SceneElement? _mediaSelection;
    private Func<Task<IDisposable?>>? _closeScope;
    private Func<Task<IDisposable>>? _detachScope;
    private long _revision;
    private int _disposing;

    internal PresentationWorkspace(
        IProjectArchiveOperations archives,
        IActiveDocumentRouter router,
        IPresentationWorkspaceInteraction interaction,
        ICommittedProjectArtifactFactory artifacts,
        IProjectSyncDurableSaveOutbox outbox,
        IPresentationWriteAdmission writeAdmission,
        ProjectSyncNativeSaveJournal journal,
        Func<string, bool>? externalBusInUse = null)
    {
        _archives = archives ?? throw new ArgumentNullException(nameof(archives));
        _router = router ?? throw new ArgumentNullException(nameof(router));
        _interaction = interaction ?? throw new ArgumentNullException(nameof(interaction));
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        _outbox = outbox ?? throw new ArgumentNullException(nameof(outbox));
        _writeAdmission = writeAdmission ?? throw new ArgumentNullException(nameof(writeAdmission));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _externalBusInUse = externalBusInUse;
    }

    public ObservableCollection<PresentationDocumentSession> Documents { get; } = [];

    public PresentationDocumentSession? ActiveDocument
    {
        get => _activeDocument;
        private set => SetProperty(ref _activeDocument, value);
    }

    /// <summary>The media element the canvas has given play controls to, or null.</summary>
    public CallaVia.Studio.Domain.Elements.SceneElement? MediaSelection
    {
        get => _mediaSelection;
        set => SetProperty(ref _mediaSelection, value);
    }

    public long WorkspaceRevision => Interlocked.Read(ref _revision);

    public bool IsDisposingOrDisposed => Volatile.Read(ref _disposing) != 0;

    /// <summary>
    /// True while presentation writes are paused (a recording holds the write admission).
    /// </summary>
    public bool IsSavingPaused
    {
        get
        {
            using var admission = _writeAdmission.TryEnter(out _);
            return admission is null;
        }
    }

    /// <summary>
    /// Raised whenever the open set or the active document changes, so the session can be kept for
    /// the next start.
    /// </summary>
    public event EventHandler? RecoveryStatePreserving;

    public event ProjectSavedEventHandler? ProjectSaved;

    /// <summary>
    /// A scope taken before the active document closes (for example stopping outputs that show it).
    /// </summary>
    public void ConfigureActiveDocumentCloseScope(Func<Task<IDisposable?>>? scope) => _closeScope = scope;

    /// <summary>
    /// A scope taken before another document becomes active (for example detaching previews).
    /// </summary>
    public void ConfigureActiveDocumentDetachScope(Func<Task<IDisposable>>? scope) => _detachScope = scope;

    public Task<PresentationDocumentSession> NewAsync(CancellationToken cancellationToken = default) =>
        NewGuardedAsync(null, null, null, cancellationToken);

    internal async Task<PresentationDocumentSession> NewGuardedAsync(string? title, Action? before, Action? afterRegistration, CancellationToken cancellationToken)
    {
        ThrowIfDisposing();
        before?.Invoke();
        var sessionId = Guid.NewGuid();
        var storage = _archives.CreateStorageContext(sessionId);
        var project = _archives.CreateNew(storage);
        if (!string.IsNullOrWhiteSpace(title)) project.Title = title;
        var document = new PresentationDocumentSession(sessionId, null, string.IsNullOrWhiteSpace(title) ? project.Title : title, project, storage, _externalBusInUse, isNewBlankDocument: true);
        await RegisterAsync(document, afterRegistration).ConfigureAwait(true);
        await ActivateAsync(document, cancellationToken).ConfigureAwait(true);
        return document;
    }

    public Task<PresentationDocumentSession> OpenAsync(string filePath, CancellationToken cancellationToken = default) =>
        OpenGuardedAsync(filePath, null, null, cancellationToken);

    /// <summary>
    /// A file that is already open is activated instead of opened twice.
    /// </summary>
    internal async Task<PresentationDocumentSession> OpenGuardedAsync(string filePath, Action? before, Action? afterRegistration, CancellationToken cancellationToken)
    {
        ThrowIfDisposing();
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        before?.Invoke();
        string canonical = Path.GetFullPath(filePath);
        var existing = Documents.FirstOrDefault(document => document.FilePath is { } path
            && string.Equals(Path.GetFullPath(path), canonical, ProjectSyncPersistenceValidation.PathComparison()));
        if (existing is not null)
        {
            afterRegistration?.Invoke();
            await ActivateAsync(existing, cancellationToken).ConfigureAwait(true);
            return existing;
        }
        var sessionId = Guid.NewGuid();
        var storage = _archives.CreateStorageContext(sessionId);
        PresentationDocumentSession document;
        try
        {
            var project = await _archives.LoadAsync(storage, canonical, cancellationToken).ConfigureAwait(true);
            document = new PresentationDocumentSession(sessionId, canonical, Path.GetFileNameWithoutExtension(canonical), project, storage, _externalBusInUse);
        }
        catch
        {
            await storage.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        await RegisterAsync(document, afterRegistration).ConfigureAwait(true);
        await ActivateAsync(document, cancellationToken).ConfigureAwait(true);
        return document;
    }

    /// <summary>
    /// Loads a presentation file as a new untitled document, so the source file is never the save
    /// target (a generated deck, for example).
    /// </summary>
    public async Task<PresentationDocumentSession> ImportAsync(string filePath, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposing();
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var sessionId = Guid.NewGuid();
        var storage = _archives.CreateStorageContext(sessionId);
        PresentationDocumentSession document;
        try
        {
            var project = await _archives.LoadAsync(storage, Path.GetFullPath(filePath), cancellationToken).ConfigureAwait(true);
            document = new PresentationDocumentSession(sessionId, null, Path.GetFileNameWithoutExtension(filePath), project, storage, _externalBusInUse);
        }
        catch
        {
            await storage.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        await RegisterAsync(document, null).ConfigureAwait(true);
        await ActivateAsync(document, cancellationToken).ConfigureAwait(true);
        return document;
    }

    /// <summary>
    /// Null when the presentation has no autosave; the document is added without changing the
    /// active one unless none is active.
    /// </summary>
    public async Task<PresentationDocumentSession?> RestoreAutoSaveAsync(string presentationId, string? filePath, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposing();
        var sessionId = Guid.NewGuid();
        var storage = _archives.CreateStorageContext(sessionId, presentationId);
        Domain.Project.Project? project;
        try
        {
            project = await _archives.LoadAutoSaveAsync(storage, cancellationToken).ConfigureAwait(true);
        }
        catch
        {
            await storage.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        if (project is null)
        {
            await storage.DisposeAsync().ConfigureAwait(false);
            return null;
        }
        string? canonical = filePath is null ? null : Path.GetFullPath(filePath);
        var document = new PresentationDocumentSession(sessionId, canonical,
            canonical is null ? project.Title : Path.GetFileNameWithoutExtension(canonical), project, storage, _externalBusInUse);
        // The autosave is newer than the file: the document stays unsaved until the user saves it.
        document.MarkSaveNeedsRetry();
        await RegisterAsync(document, null).ConfigureAwait(true);
        if (ActiveDocument is null) await ActivateAsync(document, cancellationToken).ConfigureAwait(true);
        return document;
    }

    /// <summary>
    /// Registers a document built by a conversion job; validate runs before it is published.
    /// </summary>
    internal async Task<PresentationDocumentSession> RegisterConvertedDocumentAsync(
        ProjectStorageContext storage, Domain.Project.Project project, string title, Action validate, CancellationToken cancellationToken)
    {
        ThrowIfDisposing();
        validate();
        var document = new PresentationDocumentSession(storage.SessionId, null, string.IsNullOrWhiteSpace(title) ? project.Title : title, project, storage, _externalBusInUse);
        await RegisterAsync(document, validate).ConfigureAwait(true);
        await ActivateAsync(document, cancellationToken).ConfigureAwait(true);
        return document;
    }

    /// <summary>
    /// The active document, else the first open one, else a new one.
    /// </summary>
    public async Task<PresentationDocumentSession> EnsureDocumentOpenAsync(CancellationToken cancellationToken = default)
    {
        if (ActiveDocument is { } active) return active;
        if (Documents.FirstOrDefault(document => document.CanActivate) is { } open && await ActivateAsync(open, cancellationToken).ConfigureAwait(true))
            return open;
        return await NewAsync(cancellationToken).ConfigureAwait(true);
    }

    public async Task<bool> ActivateAsync(PresentationDocumentSession document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        cancellationToken.ThrowIfCancellationRequested();
        if (!Documents.Contains(document) || !document.CanActivate || document.IsClosing) return false;
        var previous = ActiveDocument;
        if (ReferenceEquals(previous, document)) return true;
        using (var detach = _detachScope is null || previous is null ? null : await _detachScope().ConfigureAwait(true))
        {
            if (!_router.TrySwitch(previous, document, out var error))
            {
                if (error is not null) DiagnosticsLogger.Error("Workspace", error);
                return false;
            }
            if (previous is not null) previous.IsActive = false;
            document.IsActive = true;
            ActiveDocument = document;
        }
        RecoveryStatePreserving?.Invoke(this, EventArgs.Empty);
        return true;
    }

    internal async Task<bool> ActivateGuardedAsync(PresentationDocumentSession document, Action guard, CancellationToken cancellationToken)
    {
        guard();
        return await ActivateAsync(document, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// The next (or previous) tab after the active one, wrapping around.
    /// </summary>
    public async Task<bool> ActivateAdjacentAsync(bool reverse)
    {
        if (Documents.Count < 2 || ActiveDocument is not { } active) return false;
        int index = Documents.IndexOf(active);
        for (int step = 1; step < Documents.Count; step++)
        {
            var candidate = Documents[(index + (reverse ? -step : step) + Documents.Count * step) % Documents.Count];
            if (candidate.CanActivate) return await ActivateAsync(candidate).ConfigureAwait(true);
        }
        return false;
    }

    /// <summary>
    /// False when the user cancels or the save the user chose fails.
    /// </summary>
    public async Task<bool> CloseAsync(PresentationDocumentSession document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!Documents.Contains(document) || document.IsClosing) return false;
        if (document.IsDirty && !document.IsUntouchedNewDocument)
        {
            switch (await _interaction.ConfirmCloseAsync(document, cancellationToken).ConfigureAwait(true))
            {
                case CloseDocumentDecision.Cancel:
                    return false;
                case CloseDocumentDecision.Save:
                    if (!await SaveAsync(document, cancellationToken).ConfigureAwait(true)) return false;
                    break;
            }
        }
        document.IsClosing = true;
        try
        {
            using (var scope = ReferenceEquals(document, ActiveDocument) && _closeScope is not null ? await _closeScope().ConfigureAwait(true) : null)
            {
                if (ReferenceEquals(document, ActiveDocument))
                {
                    var next = Documents.Where(item => !ReferenceEquals(item, document) && item.CanActivate).FirstOrDefault();
                    if (next is not null && !await ActivateAsync(next, cancellationToken).ConfigureAwait(true)) return false;
                    if (next is null)
                    {
                        if (!_router.TrySwitch(document, null, out var error))
                        {
                            if (error is not null) DiagnosticsLogger.Error("Workspace", error);
                            return false;
                        }
                        document.IsActive = false;
                        ActiveDocument = null;
                    }
                }
                Documents.Remove(document);
                Interlocked.Increment(ref _revision);
                OnPropertyChanged(nameof(WorkspaceRevision));
            }
        }
        finally
        {
            if (Documents.Contains(document)) document.IsClosing = false;
        }
        document.State = PresentationDocumentState.Closed;
        await document.DisposeAsync().ConfigureAwait(true);
        RecoveryStatePreserving?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Saves to the document's file, asking for one when it has none.
    /// </summary>
    public async Task<bool> SaveAsync(PresentationDocumentSession document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        string? path = document.FilePath ?? await _interaction.ChooseSavePathAsync(document, cancellationToken).ConfigureAwait(true);
        return path is not null && await SaveCoreAsync(document, path, document.FilePath is null ? ProjectSaveKind.SaveAs : ProjectSaveKind.Save, null, null, cancellationToken).ConfigureAwait(true);
    }

    public Task<bool> SaveAsAsync(PresentationDocumentSession document, string filePath, CancellationToken cancellationToken = default) =>
        SaveCoreAsync(document, filePath, ProjectSaveKind.SaveAs, null, null, cancellationToken);

    internal Task<bool> SaveGuardedAsync(PresentationDocumentSession document, string filePath, Action guard, ProjectArchiveWriteCondition condition, CancellationToken cancellationToken) =>
        SaveCoreAsync(document, filePath, document.FilePath is { } current
            && string.Equals(Path.GetFullPath(current), Path.GetFullPath(filePath), ProjectSyncPersistenceValidation.PathComparison()) ? ProjectSaveKind.Save : ProjectSaveKind.SaveAs,
            guard, condition, cancellationToken);

    /// <summary>
    /// Runs a job against one open document under presentation write admission; validate runs
    /// before and after, so a document closed or changed meanwhile fails the job.
    /// </summary>
    internal async Task<T> RunDocumentJobAsync<T>(PresentationDocumentSession document, Action validate, Func<CancellationToken, Task<T>> job, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ThrowIfDisposing();
        validate();
        using var admission = _writeAdmission.TryEnter(out var admissionToken)
            ?? throw new OperationCanceledException("Presentation writes are paused.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, admissionToken, document.StorageContext.LifetimeToken);
        T result = await job(linked.Token).ConfigureAwait(true);
        validate();
        return result;
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposing, 1) != 0) return;
        // The document list and the active document are bound to views, so they change on the UI
        // thread even when the service container is disposed from another one.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var document in Documents.ToArray())
            {
                document.State = PresentationDocumentState.Closed;
                // An unsaved document's owned storage is preserved so the autosave restores it on the next
                // start; a saved one has nothing to recover and reopens clean from its file.
                if (document.IsDirty) document.DisposePreservingOwnedStorage();
                else document.Dispose();
            }
            Documents.Clear();
            ActiveDocument = null;
            _gate.Dispose();
        });
    }

    private async Task RegisterAsync(PresentationDocumentSession document, Action? afterRegistration)
    {
        Documents.Add(document);
        Interlocked.Increment(ref _revision);
        OnPropertyChanged(nameof(WorkspaceRevision));
        try
        {
            afterRegistration?.Invoke();
        }
        catch
        {
            Documents.Remove(document);
            Interlocked.Increment(ref _revision);
            OnPropertyChanged(nameof(WorkspaceRevision));
            await document.DisposeAsync().ConfigureAwait(true);
            throw;
        }
        RecoveryStatePreserving?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Writes the archive (conditionally when a condition is given), marks the document saved,
    /// commits the written file as an immutable artifact, hands it to the sync outbox when the path
    /// is cloud-linked, and announces the save. A linked save that cannot be captured is refused
    /// before the file changes.
    /// </summary>
    private async Task<bool> SaveCoreAsync(PresentationDocumentSession document, string filePath, ProjectSaveKind kind,
        Action? guard, ProjectArchiveWriteCondition? condition, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(true);
        var previousState = document.State;
        ProjectSyncDurableSaveCapture? capture = null;
        try
        {
            guard?.Invoke();
            using var admission = _writeAdmission.TryEnter(out var admissionToken);
            if (admission is null) return false;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, admissionToken);
            string canonical = Path.GetFullPath(filePath);
            bool samePath = document.FilePath is { } current && string.Equals(Path.GetFullPath(current), canonical, ProjectSyncPersistenceValidation.PathComparison());
            capture = await _outbox.CaptureAsync(canonical, linked.Token).ConfigureAwait(true);
            document.State = PresentationDocumentState.Saving;
            CommittedProjectArtifact? prepared = null;
            // A linked save is journaled Prepared from its staging file before that file replaces the
            // canonical one, and Installed after, so the outbox finds its record; a conditional save is
            // journaled the same way around its install.
            Func<string, long, CancellationToken, Task>? prepare = capture is null ? null : (staging, written, token) =>
                {
                    prepared = _artifacts.Create(new CommittedProjectArtifactRequest(document.SessionId, staging, written, kind, token));
                    _journal.Prepare(capture, prepared, staging, document.StorageContext.PreservedOpaqueResourceMediaTypes);
                    return Task.CompletedTask;
                };
            long version = condition is not null && _archives is IProjectArchiveConditionalSaveOperations conditional
                ? await conditional.SaveConditionalAsync(document.StorageContext, document.Project, canonical, condition, prepare, () =>
                {
                    if (capture is not null) _journal.ConfirmInstalled(capture.OperationId);
                    guard?.Invoke();
                }, linked.Token).ConfigureAwait(true)
                : capture is not null && _archives is IProjectArchiveStagedSaveOperations staged
                ? await staged.SaveWithStagingAsync(document.StorageContext, document.Project, canonical, prepare,
                    () => _journal.ConfirmInstalled(capture.OperationId), linked.Token).ConfigureAwait(true)
                : await _archives.SaveAsync(document.StorageContext, document.Project, canonical, linked.Token).ConfigureAwait(true);
            document.MarkSaved(version);
            document.FilePath = canonical;
            document.Title = Path.GetFileNameWithoutExtension(canonical);
            document.State = PresentationDocumentState.Ready;
            await PublishSavedAsync(document, canonical, version, kind, samePath, capture, prepared).ConfigureAwait(true);
            RecoveryStatePreserving?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            DiagnosticsLogger.Error("Workspace", exception);
            // A linked save whose install was refused or failed aborts its Prepared record now.
            if (capture is not null) _journal.AbortIfUninstalled(capture.OperationId);
            document.MarkSaveNeedsRetry();
            document.State = previousState == PresentationDocumentState.Saving ? PresentationDocumentState.Ready : previousState;
            return false;
        }
        finally
        {
            if (document.State == PresentationDocumentState.Saving) document.State = PresentationDocumentState.Ready;
            _gate.Release();
        }
    }

    private async Task PublishSavedAsync(PresentationDocumentSession document, string canonical, long version, ProjectSaveKind kind, bool samePath,
        ProjectSyncDurableSaveCapture? capture, CommittedProjectArtifact? prepared)
    {
        CommittedProjectArtifact artifact;
        try
        {
            artifact = prepared ?? _artifacts.Create(new CommittedProjectArtifactRequest(document.SessionId, canonical, version, kind));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // The file is saved; only the sync hand-off is lost, and the journal notices the
            // unpublished file on the next probe.
            DiagnosticsLogger.Error("Workspace", exception);
            return;
        }
        CommittedProjectArtifactHandoff handoff = CommittedProjectArtifactHandoff.Available(artifact);
        if (capture is not null)
        {
            try
            {
                await _outbox.RegisterAsync(capture, artifact, version, CancellationToken.None).ConfigureAwait(true);
                handoff = CommittedProjectArtifactHandoff.DurablyOwned(artifact);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                DiagnosticsLogger.Error("Workspace", exception);
                await _outbox.ReconcileAsync(capture, artifact, version, exception, CancellationToken.None).ConfigureAwait(true);
                handoff = _journal.Snapshot().Any(record => record.OperationId == capture.OperationId)
                    ? CommittedProjectArtifactHandoff.DurablyOwned(artifact) : handoff;
            }
        }
        var result = new ProjectSavedResult(document.SessionId, canonical, version, kind,
            samePath ? ProjectSavedLinkDisposition.ExistingPath : ProjectSavedLinkDisposition.IndependentCopy, handoff);
        try
        {
            foreach (var handler in ProjectSaved?.GetInvocationList().Cast<ProjectSavedEventHandler>() ?? [])
            {
                try { await handler(this, new ProjectSavedEventArgs(result)).ConfigureAwait(true); }
                catch (Exception exception) { DiagnosticsLogger.Error("Workspace", exception); }
            }
        }
        finally
        {
            // An artifact nobody took durable ownership of is released once every listener ran.
            if (handoff.Status == CommittedProjectArtifactStatus.Available) _artifacts.Release(artifact);
        }
    }

    private void ThrowIfDisposing() => ObjectDisposedException.ThrowIf(IsDisposingOrDisposed, this);
}
