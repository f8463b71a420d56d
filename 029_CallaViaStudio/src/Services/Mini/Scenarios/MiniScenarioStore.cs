/*
 * Holds one scenario draft (document, resource workspace, revision, source path) and connects it
 * to a runtime coordinator and a serialized save queue. Create, open and import calls register
 * with the materialization tracker, build a candidate workspace through the materializer, and end
 * in CommitCandidate, which opens the document on the coordinator and swaps the draft under the
 * gate lock. Saves snapshot the draft under the lock into a request that holds a workspace read
 * lease, and the queue reports back through OnSaveCompleted. Disposal rejects new work, drains
 * saves and materializations, then disposes pending workspaces through MiniScenarioStoreDisposer,
 * and it can be retried when workspace cleanup fails.
 */
using System.IO;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Runtime;
using CallaVia.Studio.Services.Mini.Takes;

namespace CallaVia.Studio.Services.Mini.Scenarios;

/// <summary>
/// Mutable state (_draft, the flags, _disposeTask and the pending cleanup list) is read and written
/// only while _gate is held.
/// </summary>
internal sealed class MiniScenarioStore : IAsyncDisposable
{
    private readonly MiniScenarioRuntimeLifetime _runtimeLifetime;
    /// <summary>
    /// The store's own lease on the runtime, taken at construction and released when disposal
    /// starts.
    /// </summary>
    private readonly MiniScenarioRuntimeLease _scenarioLease;
    private readonly MiniScenarioRuntimeCoordinator _coordinator;
    private readonly MiniScenarioSession _session;
    private readonly MiniScenarioCandidateMaterializer _candidateMaterializer;
    private readonly MiniScenarioSaveQueue _saveQueue;
    private readonly MiniScenarioPathPolicy _pathPolicy;
    private readonly MiniScenarioMaterializationTracker _materializations;
    private MiniScenarioDraft? _draft;
    private Task? _disposeTask;
    /// <summary>
    /// Allows one take controller per store; it is set only after the controller constructor
    /// succeeds.
    /// </summary>
    private bool _takeControllerCreated;
    /// <summary>
    /// Set when DisposeAsync begins. EnsureActive then rejects new work with a StoreDisposing error
    /// while the drains run.
    /// </summary>
    private bool _disposeStarted;
    /// <summary>
    /// Set once workspace cleanup begins, after which EnsureActive throws ObjectDisposedException.
    /// A cleanup retry leaves both flags set, so the store never becomes usable again.
    /// </summary>
    private bool _disposed;
    private readonly Lock _gate = new();
    private readonly MiniScenarioDisposalFailureLedger _disposalFailures = new();
    /// <summary>
    /// Workspaces whose owner was released but which still report CleanupPending; disposal disposes
    /// each one and removes it once cleaned.
    /// </summary>
    private readonly List<MiniScenarioResourceWorkspace> _cleanupPendingWorkspaces = [];
    /// <summary>
    /// Cancelled when disposal starts; its token is shared by the materialization tracker and the
    /// save queue.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();

    /// <summary>
    /// Order matters here: the lease is acquired before the coordinator is read from the same
    /// lifetime, and the path policy is built first because the materializer takes its normalized
    /// WorkspaceOwnerRoot. A null publisher or loader falls back to the shared Instance.
    /// </summary>
    internal MiniScenarioStore(
        string workspaceOwnerRoot,
        MiniScenarioAutosaveOptions autosaveOptions,
        Action<Exception> failureSink,
        IMiniScenarioAtomicPublisher? atomicPublisher = null,
        IMiniScenarioCandidateLoader? candidateLoader = null)
    {
        ArgumentNullException.ThrowIfNull(failureSink);
        _runtimeLifetime = new MiniScenarioRuntimeLifetime();
        _scenarioLease = _runtimeLifetime.Acquire();
        _coordinator = _runtimeLifetime.Coordinator;
        _pathPolicy = new MiniScenarioPathPolicy(workspaceOwnerRoot, autosaveOptions);
        _materializations = new MiniScenarioMaterializationTracker(_lifetimeCancellation.Token);
        _candidateMaterializer = new MiniScenarioCandidateMaterializer(
            _pathPolicy.WorkspaceOwnerRoot,
            candidateLoader ?? MiniScenarioCandidateLoader.Instance,
            failureSink,
            TrackCleanupPending);
        _saveQueue = new MiniScenarioSaveQueue(
            atomicPublisher ?? MiniScenarioFileAtomicPublisher.Instance,
            _lifetimeCancellation.Token,
            OnSaveCompleted,
            failureSink);
        _session = new MiniScenarioSession(_coordinator);
    }

    /// <summary>
    /// Throws once disposal has started, so callers cannot reach the session of a store that is
    /// shutting down.
    /// </summary>
    internal IMiniScenarioSession Session
    {
        get
        {
            using var scope = _gate.EnterScope();
            EnsureActive();
            return _session;
        }
    }

    /// <summary>
    /// Does not call EnsureActive, so after cleanup clears the draft it returns null instead of
    /// throwing.
    /// </summary>
    internal ScenarioDocument? CurrentDocument
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _draft?.Document;
        }
    }

    /// <summary>
    /// The controller gets its own lease from the runtime lifetime. If construction throws, that
    /// lease is disposed and the flag stays false, so a later call may try again.
    /// </summary>
    internal MiniTakeController CreateTakeController(
        IMiniTakeEffectExecutor effectExecutor,
        Func<CallaVia.Studio.Domain.Mini.Takes.MiniTakeId>? takeIdFactory = null)
    {
        ArgumentNullException.ThrowIfNull(effectExecutor);
        using var scope = _gate.EnterScope();
        EnsureActive();
        if (_takeControllerCreated)
        {
            throw new InvalidOperationException("The Mini runtime already has its take effect owner.");
        }

        var effectLease = _runtimeLifetime.Acquire();
        try
        {
            var controller = new MiniTakeController(
                _coordinator,
                effectExecutor,
                takeIdFactory,
                effectLease);
            _takeControllerCreated = true;
            return controller;
        }
        catch
        {
            effectLease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Zero means no draft; the first committed draft gets revision 1.
    /// </summary>
    internal long Revision
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _draft?.Revision ?? 0;
        }
    }

    internal string? PrimaryTarget
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _draft?.PrimaryTarget;
        }
    }

    /// <summary>
    /// An empty workspace cannot back any resources, so ValidateExactResources in CommitCandidate
    /// could not pass for a document that has them. No caller token is given, so only cancellation
    /// from the tracker can apply; the draft gets no source path.
    /// </summary>
    internal ScenarioSessionCommandResult Create(ScenarioDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!document.Resources.IsEmpty)
        {
            throw new ArgumentException("Resource-backed documents require a captured candidate workspace.", nameof(document));
        }

        CancellationTokenSource materializationCancellation;
        // Registration happens under the same lock as EnsureActive, and DisposeAsync starts the
        // materialization drain under that lock, so a registration made here is always seen by the
        // drain.
        using (_gate.EnterScope())
        {
            EnsureActive();
            materializationCancellation = _materializations.Begin(CancellationToken.None);
        }

        try
        {
            var workspace = _candidateMaterializer.CreateEmptyWorkspace();
            return CommitCandidate(document, workspace, null, materializationCancellation.Token);
        }
        finally
        {
            // Runs even when commit throws, so the tracker's count is released and the disposal
            // drain can finish.
            materializationCancellation.Dispose();
            _materializations.End();
        }
    }

    /// <summary>
    /// The path is made absolute before the autosave root check so that relative or dotted forms
    /// are compared in full. CommitCandidate is passed as the callback that the materializer calls
    /// with the loaded document and workspace.
    /// </summary>
    internal async Task<ScenarioSessionCommandResult> OpenTrustedAsync(
        string sourcePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = Path.GetFullPath(sourcePath);
        CancellationTokenSource materializationCancellation;
        using (_gate.EnterScope())
        {
            EnsureActive();
            _pathPolicy.EnsureOutsideAutosaveRoot(fullPath);
            materializationCancellation = _materializations.Begin(cancellationToken);
        }

        try
        {
            return await _candidateMaterializer.OpenTrustedAsync(
                fullPath,
                materializationCancellation.Token,
                CommitCandidate).ConfigureAwait(false);
        }
        finally
        {
            materializationCancellation.Dispose();
            _materializations.End();
        }
    }

    /// <summary>
    /// Same registration, path check and cleanup as OpenTrustedAsync; the two differ only in which
    /// materializer method loads the file.
    /// </summary>
    internal async Task<ScenarioSessionCommandResult> OpenUntrustedAsync(
        string sourcePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = Path.GetFullPath(sourcePath);
        CancellationTokenSource materializationCancellation;
        using (_gate.EnterScope())
        {
            EnsureActive();
            _pathPolicy.EnsureOutsideAutosaveRoot(fullPath);
            materializationCancellation = _materializations.Begin(cancellationToken);
        }

        try
        {
            return await _candidateMaterializer.OpenUntrustedAsync(
                fullPath,
                materializationCancellation.Token,
                CommitCandidate).ConfigureAwait(false);
        }
        finally
        {
            materializationCancellation.Dispose();
            _materializations.End();
        }
    }

    /// <summary>
    /// Unlike the open methods, the source path is passed on as given, without being made absolute
    /// or checked against the autosave root.
    /// </summary>
    internal async Task<ScenarioSessionCommandResult> ImportTxtAsync(
        string sourcePath,
        MiniScenarioTxtImportOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();
        CancellationTokenSource materializationCancellation;
        using (_gate.EnterScope())
        {
            EnsureActive();
            materializationCancellation = _materializations.Begin(cancellationToken);
        }

        try
        {
            return await _candidateMaterializer.ImportTxtAsync(
                sourcePath,
                options,
                materializationCancellation.Token,
                CommitCandidate).ConfigureAwait(false);
        }
        finally
        {
            materializationCancellation.Dispose();
            _materializations.End();
        }
    }

    /// <summary>
    /// Closes the session on the coordinator but keeps _draft, so Reopen can open the same document
    /// again.
    /// </summary>
    internal ScenarioSessionCommandResult Close()
    {
        using var scope = _gate.EnterScope();
        EnsureActive();
        return _coordinator.Close();
    }

    internal ScenarioSessionCommandResult Reopen()
    {
        using var scope = _gate.EnterScope();
        EnsureActive();
        var draft = _draft?.Document
            ?? throw new MiniScenarioStoreException(MiniScenarioStoreErrorCode.NoDraft, "No scenario draft is available to reopen.");
        return _coordinator.Open(draft);
    }

    /// <summary>
    /// Only the draft's document changes, through draft.ReplaceDocument. The coordinator is not
    /// called and the workspace is not revalidated against the new document's resources here.
    /// </summary>
    internal void ReplaceDraft(ScenarioDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        using var scope = _gate.EnterScope();
        EnsureActive();
        var draft = _draft
            ?? throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.NoDraft,
                "No scenario draft is available to replace.");
        _draft = draft.ReplaceDocument(document);
    }

    /// <summary>
    /// Ordinary saves accept only CreateNew or ReplaceExisting; UpsertOwnedAutosave is used only by
    /// the autosave methods. The target must be outside the autosave root, and allowUnchanged is
    /// false, so every call produces a write request.
    /// </summary>
    internal Task<MiniScenarioSaveResult> SaveAsync(
        string targetPath,
        MiniScenarioSaveMode mode,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        if (mode is not (MiniScenarioSaveMode.CreateNew or MiniScenarioSaveMode.ReplaceExisting))
        {
            throw new ArgumentOutOfRangeException(nameof(mode), mode, "Ordinary save requires CreateNew or ReplaceExisting.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = Path.GetFullPath(targetPath);

        // The lock is held through EnqueueSave so that the document, revision and read lease in
        // the request all come from the same draft.
        using var scope = _gate.EnterScope();
        EnsureActive();
        _pathPolicy.EnsureOutsideAutosaveRoot(fullPath);
        return EnqueueSave(fullPath, mode, allowUnchanged: false, cancellationToken);
    }

    /// <summary>
    /// Saves a document other than the draft, but only while the draft is still at
    /// expectedRevision. For example, with the draft at revision 3, passing 3 proceeds and passing
    /// 2 throws. The document's resources must match the draft workspace exactly, because the
    /// request reads them through that workspace's lease.
    /// </summary>
    internal Task<MiniScenarioSaveResult> SaveCandidateAsync(
        ScenarioDocument document,
        long expectedRevision,
        string targetPath,
        MiniScenarioSaveMode mode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(expectedRevision);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        if (mode is not (MiniScenarioSaveMode.CreateNew or MiniScenarioSaveMode.ReplaceExisting))
        {
            throw new ArgumentOutOfRangeException(
                nameof(mode),
                mode,
                "Candidate save requires CreateNew or ReplaceExisting.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = Path.GetFullPath(targetPath);
        using var scope = _gate.EnterScope();
        EnsureActive();
        _pathPolicy.EnsureOutsideAutosaveRoot(fullPath);
        var draft = _draft
            ?? throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.NoDraft,
                "No scenario draft is available to save a candidate.");
        if (draft.Revision != expectedRevision)
        {
            throw new InvalidOperationException("The scenario draft changed before its candidate could be saved.");
        }

        draft.Workspace.ValidateExactResources(document.Resources);
        var request = new MiniScenarioSaveRequest(
            fullPath,
            mode,
            document,
            expectedRevision,
            draft.Workspace.AcquireReadLease(),
            canReturnUnchanged: false,
            cancellationToken);
        return _saveQueue.Enqueue(request);
    }

    /// <summary>
    /// The target comes from the document's ScenarioId. With allowUnchanged true, a draft at
    /// revision 5 that was already autosaved at 5 yields a request that may return unchanged.
    /// </summary>
    internal Task<MiniScenarioSaveResult> AutosaveAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var scope = _gate.EnterScope();
        EnsureActive();
        var document = _draft?.Document
            ?? throw new MiniScenarioStoreException(MiniScenarioStoreErrorCode.NoDraft, "No scenario draft is available to autosave.");
        var target = _pathPolicy.AutosaveOptions.GetTargetPath(document.ScenarioId);
        return EnqueueSave(target, MiniScenarioSaveMode.UpsertOwnedAutosave, allowUnchanged: true, cancellationToken);
    }

    /// <summary>
    /// Tags the request with the draft's current revision without checking it, and never allows the
    /// unchanged shortcut.
    /// </summary>
    internal Task<MiniScenarioSaveResult> AutosaveCandidateAsync(
        ScenarioDocument document,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        cancellationToken.ThrowIfCancellationRequested();
        using var scope = _gate.EnterScope();
        EnsureActive();
        var draft = _draft
            ?? throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.NoDraft,
                "No scenario draft is available to autosave.");
        draft.Workspace.ValidateExactResources(document.Resources);
        var request = new MiniScenarioSaveRequest(
            _pathPolicy.AutosaveOptions.GetTargetPath(document.ScenarioId),
            MiniScenarioSaveMode.UpsertOwnedAutosave,
            document,
            draft.Revision,
            draft.Workspace.AcquireReadLease(),
            canReturnUnchanged: false,
            cancellationToken);
        return _saveQueue.Enqueue(request);
    }

    /// <summary>
    /// Takes ownership of the workspace. When the document is rejected, cancelled, fails validation
    /// or the revision overflows, the finally block releases the new workspace and tracks it for
    /// cleanup. Once committed, the replaced draft's workspace is released instead. Resources are
    /// validated before the lock is taken.
    /// </summary>
    internal ScenarioSessionCommandResult CommitCandidate(
        ScenarioDocument document,
        MiniScenarioResourceWorkspace workspace,
        string? sourcePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(workspace);
        MiniScenarioResourceWorkspace? replacedWorkspace = null;
        var committed = false;
        try
        {
            workspace.ValidateExactResources(document.Resources);
            ScenarioSessionCommandResult result;
            using (_gate.EnterScope())
            {
                cancellationToken.ThrowIfCancellationRequested();
                EnsureActive();
                if (sourcePath is not null)
                {
                    var fullPath = Path.GetFullPath(sourcePath);
                    _pathPolicy.EnsureOutsideAutosaveRoot(fullPath);
                    sourcePath = fullPath;
                }

                // With no draft this gives 1; a draft at 7 gives 8. At long.MaxValue checked
                // throws OverflowException, which leaves committed false.
                var revision = checked((_draft?.Revision ?? 0) + 1);
                // The coordinator must accept the document before the draft changes; a rejected
                // result returns with the old draft and its workspace untouched.
                result = _coordinator.Open(document);
                if (!result.IsAccepted)
                {
                    return result;
                }

                replacedWorkspace = _draft?.Workspace;
                _draft = new MiniScenarioDraft(document, workspace, revision, sourcePath);
                committed = true;
            }

            // Released outside the main lock block; TrackCleanupPending takes the lock itself.
            if (replacedWorkspace is not null)
            {
                replacedWorkspace.ReleaseOwner();
                TrackCleanupPending(replacedWorkspace);
            }

            return result;
        }
        finally
        {
            if (!committed)
            {
                workspace.ReleaseOwner();
                TrackCleanupPending(workspace);
            }
        }
    }

    /// <summary>
    /// The first call creates the completion, rejects new work, deactivates the session, stops new
    /// leases, drops the store's lease and captures both drain tasks in one locked step. Later
    /// calls return the same task until a cleanup retry clears it. RunContinuationsAsynchronously
    /// keeps awaiting callers from running inline inside SetResult.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Task saveDrainTask = Task.CompletedTask;
        Task materializationDrainTask = Task.CompletedTask;
        TaskCompletionSource? completion = null;
        Task disposeTask;
        using (_gate.EnterScope())
        {
            if (_disposeTask is null)
            {
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeTask = completion.Task;
                _disposeStarted = true;
                _session.Deactivate();
                _runtimeLifetime.StopAcceptingLeases();
                _scenarioLease.Dispose();
                saveDrainTask = _saveQueue.WaitForDrainAsync();
                materializationDrainTask = _materializations.StopAndWaitForDrainAsync();
            }

            disposeTask = _disposeTask;
        }

        if (completion is not null)
        {
            try
            {
                // Cancellation runs outside the lock; a failure from it is recorded in the ledger
                // rather than ending disposal.
                _lifetimeCancellation.Cancel();
            }
            catch (Exception exception)
            {
                lock (_gate)
                {
                    _disposalFailures.CaptureCancellation(exception);
                }
            }

            // Not awaited here; its outcome reaches callers only through the completion task
            // returned below.
            MiniScenarioStoreDisposer.CompleteAsync(
                saveDrainTask,
                materializationDrainTask,
                completion,
                BeginWorkspaceCleanup,
                OnWorkspaceCleaned,
                DisposeLifetimeCancellation,
                _saveQueue.GetNotificationFailure,
                _disposalFailures,
                ResetDisposalForCleanupRetry);
        }

        return new ValueTask(disposeTask);
    }

    /// <summary>
    /// Marks the store disposed, adds the current draft's workspace if it is not already pending,
    /// clears the draft, and returns a copy so that OnWorkspaceCleaned can remove entries while the
    /// disposer loops.
    /// </summary>
    private MiniScenarioResourceWorkspace[] BeginWorkspaceCleanup()
    {
        lock (_gate)
        {
            _disposed = true;
            if (_draft?.Workspace is { } workspace && !_cleanupPendingWorkspaces.Contains(workspace))
            {
                _cleanupPendingWorkspaces.Add(workspace);
            }

            _draft = null;
            return _cleanupPendingWorkspaces.ToArray();
        }
    }

    private void OnWorkspaceCleaned(MiniScenarioResourceWorkspace workspace)
    {
        lock (_gate)
        {
            _cleanupPendingWorkspaces.Remove(workspace);
        }
    }

    /// <summary>
    /// Clears _disposeTask only if some workspace is still pending, so the next DisposeAsync call
    /// starts a fresh cleanup pass.
    /// </summary>
    private void ResetDisposalForCleanupRetry()
    {
        lock (_gate)
        {
            if (_cleanupPendingWorkspaces.Count > 0)
            {
                _disposeTask = null;
            }
        }
    }

    private void DisposeLifetimeCancellation()
    {
        _lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// Callers hold _gate. canReturnUnchanged is true only when unchanged results are allowed and
    /// the draft's AutosavedRevision equals its current Revision.
    /// </summary>
    private Task<MiniScenarioSaveResult> EnqueueSave(
        string target,
        MiniScenarioSaveMode mode,
        bool allowUnchanged,
        CancellationToken cancellationToken)
    {
        var draft = _draft
            ?? throw new MiniScenarioStoreException(MiniScenarioStoreErrorCode.NoDraft, "No scenario draft is available to save.");
        var request = new MiniScenarioSaveRequest(
            target,
            mode,
            draft.Document,
            draft.Revision,
            draft.Workspace.AcquireReadLease(),
            allowUnchanged && draft.AutosavedRevision == draft.Revision,
            cancellationToken);
        return _saveQueue.Enqueue(request);
    }

    /// <summary>
    /// Called by the save queue when a request completes; it is ignored once cleanup has cleared
    /// the draft.
    /// </summary>
    private void OnSaveCompleted(MiniScenarioSaveRequest request)
    {
        lock (_gate)
        {
            if (_draft is not null)
            {
                _draft = _draft.ApplySaveCompletion(request);
            }
        }
    }

    /// <summary>
    /// _disposed is checked first, so after cleanup begins callers get ObjectDisposedException
    /// rather than the disposing error.
    /// </summary>
    private void EnsureActive()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MiniScenarioStore));
        }
        if (_disposeStarted)
        {
            throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.StoreDisposing,
                "Scenario store is disposing.");
        }
    }

    /// <summary>
    /// Does nothing unless the workspace reports CleanupPending. The Contains check keeps a
    /// workspace from being listed twice.
    /// </summary>
    private void TrackCleanupPending(MiniScenarioResourceWorkspace workspace)
    {
        if (!workspace.CleanupPending)
        {
            return;
        }

        lock (_gate)
        {
            if (!_cleanupPendingWorkspaces.Contains(workspace))
            {
                _cleanupPendingWorkspaces.Add(workspace);
            }
        }
    }
}

/// <summary>
/// Waits for both drains, disposes each pending workspace in turn and reports it cleaned, then
/// disposes the lifetime cancellation source and lets the ledger throw any collected failures
/// before the completion succeeds. Any exception faults the completion; a WorkspaceFailure code
/// also resets the store so that DisposeAsync can be called again.
/// </summary>
internal static class MiniScenarioStoreDisposer
{
    internal static async Task CompleteAsync(
        Task saveDrain,
        Task materializationDrain,
        TaskCompletionSource completion,
        Func<MiniScenarioResourceWorkspace[]> beginWorkspaceCleanup,
        Action<MiniScenarioResourceWorkspace> workspaceCleaned,
        Action disposeLifetimeCancellation,
        Func<Exception?> getSaveNotificationFailure,
        MiniScenarioDisposalFailureLedger failureLedger,
        Action resetForCleanupRetry)
    {
        ArgumentNullException.ThrowIfNull(completion);
        ArgumentNullException.ThrowIfNull(beginWorkspaceCleanup);
        ArgumentNullException.ThrowIfNull(workspaceCleaned);
        ArgumentNullException.ThrowIfNull(disposeLifetimeCancellation);
        ArgumentNullException.ThrowIfNull(getSaveNotificationFailure);
        ArgumentNullException.ThrowIfNull(failureLedger);
        ArgumentNullException.ThrowIfNull(resetForCleanupRetry);

        try
        {
            var drains = new Task[] { saveDrain, materializationDrain };
            await Task.WhenAll(drains).ConfigureAwait(false);
            var workspaces = beginWorkspaceCleanup();
            foreach (var workspace in workspaces)
            {
                // A throw here ends the loop, so this and later workspaces stay in the pending
                // list for a retry.
                await workspace.DisposeAsync().ConfigureAwait(false);
                var notificationFailure = workspace.GetNotificationFailure();
                if (notificationFailure is not null)
                {
                    failureLedger.CaptureWorkspaceNotification(notificationFailure);
                }

                workspaceCleaned(workspace);
            }

            disposeLifetimeCancellation();
            // The save queue's notification failure is handed to the ledger along with the
            // failures it has already captured.
            failureLedger.ThrowIfAny(getSaveNotificationFailure());
            completion.SetResult();
        }
        catch (Exception exception)
        {
            if (exception is MiniScenarioStoreException storeFailure
                && storeFailure.Code == MiniScenarioStoreErrorCode.WorkspaceFailure)
            {
                resetForCleanupRetry();
            }

            completion.SetException(exception);
        }
    }

}

/// <summary>
/// The constructor rejects any code that is not a defined enum value with
/// ArgumentOutOfRangeException.
/// </summary>
internal sealed class MiniScenarioStoreException : Exception
{
    internal MiniScenarioStoreException(
        MiniScenarioStoreErrorCode code,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        if (!Enum.IsDefined(code))
        {
            throw new ArgumentOutOfRangeException(nameof(code), code, "Store error code is not defined.");
        }

        Code = code;
    }

    internal MiniScenarioStoreErrorCode Code { get; }
}

/// <summary>
/// Holds the imported workspace until it is detached. DetachWorkspace and DisposeAsync both swap
/// the field to null with Interlocked.Exchange, so only one of them gets the workspace. A second
/// detach throws, and disposing after a detach does nothing.
/// </summary>
internal sealed class MiniScenarioTxtImportCandidate(
    ScenarioDocument document,
    MiniScenarioResourceWorkspace workspace,
    MiniScenarioTextEncoding encoding) : IAsyncDisposable
{
    /// <summary>
    /// A null workspace or document throws ArgumentNullException when the candidate is constructed.
    /// </summary>
    private MiniScenarioResourceWorkspace? _workspace = workspace
        ?? throw new ArgumentNullException(nameof(workspace));

    internal ScenarioDocument Document { get; } = document
        ?? throw new ArgumentNullException(nameof(document));

    internal MiniScenarioTextEncoding Encoding { get; } = encoding;

    internal MiniScenarioResourceWorkspace DetachWorkspace()
    {
        return Interlocked.Exchange(ref _workspace, null)
            ?? throw new InvalidOperationException("TXT import candidate workspace was already detached.");
    }

    public async ValueTask DisposeAsync()
    {
        var workspace = Interlocked.Exchange(ref _workspace, null);
        if (workspace is not null)
        {
            await workspace.DisposeAsync().ConfigureAwait(false);
        }
    }
}
