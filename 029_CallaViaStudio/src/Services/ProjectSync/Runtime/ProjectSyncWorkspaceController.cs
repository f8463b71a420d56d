/*
 * Keeps the cloud sync state of open presentation documents current and exposes it as a single
 * projection for the active document. Each attached document session gets a DocumentRuntime that
 * holds its last cloud status, access, problem code and native-file probe result. Only the active
 * runtime is turned into a ProjectSyncRuntimeProjection and raised through ProjectionChanged.
 * User-driven operations (link, pull, publish a local file, resolve a conflict) run through the
 * runtime's single-flight gate, and those that change published state also take _publishGate,
 * which background publishing and pull-intent recovery share. A worker loop waits on the _wake
 * semaphore, then walks the current actor's links and hands each link that has pending work and a
 * due retry to background publishing. _sync guards the runtime map, the active runtime, retries,
 * the projection and the probe fields, while events and background tasks are started outside it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Integration;
using CallaVia.Studio.Services.ProjectSync.Workspace;
using CallaVia.Studio.ViewModels;
namespace CallaVia.Studio.Services.ProjectSync.Runtime;
internal sealed partial class ProjectSyncWorkspaceController : IActiveDocumentConsumer, IProjectSyncRuntimeProjectionSource, IDisposable
{
    /// <summary>
    /// Delay after live-output activity stops blocking before graphs are queued, the worker is
    /// woken and status is refreshed (see ResumeAfterRecordingAsync); cancelled if activity changes
    /// again first.
    /// </summary>
    internal static readonly TimeSpan ResumeDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A completed probe older than this is reset by RefreshCoreAsync, so the next Publish compares
    /// the file on disk again.
    /// </summary>
    private static readonly TimeSpan NativeProbeRefreshInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Cap for ScheduleRetry's backoff ceiling: 2 s doubles per attempt, so attempt 7 gives 256 s
    /// and attempt 8 would give 512 s, capped here to 300 s.
    /// </summary>
    private static readonly TimeSpan MaximumBackoff = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Backoff ceiling for the first retry (attempt 0); each later attempt doubles it up to
    /// MaximumBackoff.
    /// </summary>
    private static readonly TimeSpan BaseBackoff = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Null when no cloud is configured; most operations then return false, reject with
    /// no_active_binding, or only republish.
    /// </summary>
    private readonly ProjectSyncCloudRuntime? _cloud;
    private readonly IProjectSyncActorIdentityProvider _actors;
    private readonly ProjectSyncCloudLinkStore _links;
    private readonly ProjectSyncNativeSaveJournal _saves;
    private readonly ProjectSyncGraphPreparationWorker _graphs;
    private readonly ProjectSyncGraphArtifactBuilder _builder;
    private readonly ICommittedProjectArtifactFactory _artifacts;
    private readonly IPresentationWriteAdmission _admission;
    private readonly string _workRoot;
    /// <summary>
    /// Reads the current fingerprint of the linked file on disk for ProbeNativeFileAsync, which
    /// compares it with the link's stored NativeFingerprint.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<ProjectSyncFileFingerprint?>> _nativeFingerprintProbe;
    private readonly ProjectSyncPullIntentStore _pullIntents;
    /// <summary>
    /// Set only when the admission object is a ProjectLiveOutputStateHub; when null, IsBlocked is
    /// always false and no activity events arrive.
    /// </summary>
    private readonly ProjectLiveOutputStateHub? _liveOutputs;
    /// <summary>
    /// Guards _runtimes, _retries, _activeRuntime, _projection, _sequence, _isDisposed and the
    /// probe fields of every DocumentRuntime.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Keyed by document SessionId, so attaching the same session again reuses its status, access
    /// and problem.
    /// </summary>
    private readonly Dictionary<Guid, DocumentRuntime> _runtimes = [];
    /// <summary>
    /// Backoff state keyed by link ReplicaId; read by RetryDue, written by ScheduleRetry, and
    /// cleared when live output becomes blocked.
    /// </summary>
    private readonly Dictionary<Guid, BindingRetry> _retries = [];
    /// <summary>
    /// Counting semaphore starting at zero; each Wake adds one, and the worker drains all extra
    /// counts after waking, so a burst of wakes yields one pass.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);
    /// <summary>
    /// Binary gate held by pulls, conflict resolves, publish-local, background binding publishing
    /// and pull-intent recovery; SemaphoreSlim is not reentrant, so code already holding it passes
    /// gateHeld to avoid waiting on itself.
    /// </summary>
    private readonly SemaphoreSlim _publishGate = new(1, 1);
    /// <summary>
    /// Cancelled in Dispose; ends the worker loop, startup recovery and native probes.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Replaced on every live-output activity change; cancelling the old source drops pending
    /// delayed wakes and a pending resume.
    /// </summary>
    private CancellationTokenSource _timers = new();
    private DocumentRuntime? _activeRuntime;
    private ProjectSyncRuntimeProjection _projection;
    /// <summary>
    /// Increased under _sync for each built projection, so consumers can tell newer projections
    /// from older ones.
    /// </summary>
    private long _sequence;
    private bool _isDisposed;
    /// <summary>
    /// True while presentation activity blocks sync; the worker skips its pass and the projection
    /// shows BlockedRecording.
    /// </summary>
    private bool IsBlocked => _liveOutputs?.IsPresentationActivityBlocked ?? false;
    /// <summary>
    /// Reads the active runtime under the lock and yields null after disposal, so callers never act
    /// on a disposed controller.
    /// </summary>
    private DocumentRuntime? Active { get { lock (_sync) return _isDisposed ? null : _activeRuntime; } }
    public event EventHandler<ProjectSyncRuntimeProjectionChangedEventArgs>? ProjectionChanged;
    internal event EventHandler<ProjectSyncCloudPublishOutcome>? PublishCompleted;
    public ProjectSyncRuntimeProjection Projection { get { lock (_sync) return _projection; } }
    /// <summary>
    /// Construction order matters: the staging root and pull-intent store exist before startup
    /// recovery reads them; every event is subscribed; recovery of all pull intents and the worker
    /// loop then start on the thread pool, and Wake gives the worker an immediate first pass.
    /// </summary>
    internal ProjectSyncWorkspaceController(ProjectSyncCloudRuntime? cloud, IProjectSyncActorIdentityProvider actors,
                                            ProjectSyncCloudLinkStore links, ProjectSyncNativeSaveJournal saves,
                                            ProjectSyncGraphPreparationWorker graphs, ProjectSyncGraphArtifactBuilder builder,
                                            ICommittedProjectArtifactFactory artifacts, IPresentationWriteAdmission admission,
                                            string pullStagingRoot, Func<string, CancellationToken, Task<ProjectSyncFileFingerprint?>>? nativeFingerprintProbe = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pullStagingRoot);
        // The staging root is kept as a full path so later Path.Combine results do not depend on
        // the current directory.
        _workRoot = Path.GetFullPath(pullStagingRoot);
        _nativeFingerprintProbe = nativeFingerprintProbe ?? ProjectSyncPullWorkspaceTransaction.CaptureOptionalFingerprintAsync;
        Directory.CreateDirectory(_workRoot);
        _pullIntents = new(Path.Combine(_workRoot, "pull-intents"));
        _cloud = cloud;
        _actors = actors ?? throw new ArgumentNullException(nameof(actors));
        _links = links ?? throw new ArgumentNullException(nameof(links));
        _saves = saves ?? throw new ArgumentNullException(nameof(saves));
        _graphs = graphs ?? throw new ArgumentNullException(nameof(graphs));
        _builder = builder ?? throw new ArgumentNullException(nameof(builder));
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        _admission = admission ?? throw new ArgumentNullException(nameof(admission));
        // Reuses the admission object as the activity source when it is a hub; otherwise blocking
        // never applies.
        _liveOutputs = admission as ProjectLiveOutputStateHub;
        // Initial projection is Unlinked with no capabilities, the same shape Build returns when
        // there is no runtime.
        _projection = new(0, ProjectSyncUiState.Unlinked, ProjectSyncRuntimeCapabilities.None, null, null, null, false, null, null, null, null, null, null, null, null, null, false);
        if (_liveOutputs is not null) _liveOutputs.ActivityChanged += OnLiveOutputActivityChanged;
        _graphs.GraphPrepared += OnGraphPrepared;
        _graphs.GraphFailed += OnGraphFailed;
        _actors.ActorIdentityChanged += OnActorIdentityChanged;
        _links.Changed += OnLinksChanged;
        if (_cloud?.Tokens is not null) _cloud.Tokens.SignedIn += OnCloudSignedIn;
        // Recovers intents for every link (only is null); it waits for _publishGate, so it runs
        // after any publish already holding the gate.
        ObserveBackground(Task.Run(() => RecoverPullIntentsAsync(null, _lifetime.Token)));
        Task.Run(RunWorkerAsync);
        Wake();
    }

    /// <summary>
    /// Makes the document's runtime active, creating one on first attach, and projects it right
    /// away. The native probe is reset so the following Publish starts a fresh comparison with the
    /// file on disk. Unless recording blocks sync, a status refresh and any pending link operation
    /// for this path start in the background; both run through the runtime's single-flight gate.
    /// </summary>
    public void AttachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        DocumentRuntime runtime;
        lock (_sync)
        {
            ThrowIfDisposedLocked();
            if (!_runtimes.TryGetValue(document.SessionId, out runtime!))
            {
                runtime = new(document, _admission);
                _runtimes[document.SessionId] = runtime;
            }
            _activeRuntime = runtime;
            // Bumping ProbeEpoch makes any probe still running for this runtime discard its
            // result.
            runtime.ResetNativeProbe();
        }
        Publish(runtime);
        if (!IsBlocked)
        {
            ObserveBackground(RefreshStatusAsync());
            ObserveBackground(ResumePendingLinkAsync(runtime));
        }
    }

    /// <summary>
    /// Only the active document clears the active runtime; detaching any other session changes
    /// nothing. The runtime stays in _runtimes, so a later attach keeps its state.
    /// </summary>
    public void DetachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_sync)
        {
            if (_isDisposed || _activeRuntime is null || !ReferenceEquals(_activeRuntime.Document, document)) return;
            _activeRuntime = null;
        }
        // A null runtime builds the Unlinked projection with no capabilities.
        SetProjection(null);
    }

    /// <summary>
    /// Non-interactive status refresh for the active runtime. When there is nothing to query (no
    /// active document, sync blocked, or no cloud) it only republishes the current state. The
    /// refresh runs as a Refresh activity in the single-flight gate, so if another operation holds
    /// the flight it is skipped rather than queued.
    /// </summary>
    internal async Task RefreshStatusAsync(CancellationToken cancellationToken = default)
    {
        var runtime = Active;
        if (runtime is null || IsBlocked || _cloud is null)
        {
            if (runtime is not null) Publish(runtime);
            return;
        }
        await runtime.SingleFlight.TryRunAsync(ProjectSyncOperationActivity.Refresh, async token =>
        {
            await RefreshCoreAsync(runtime, interactive: false, token).ConfigureAwait(false);
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    internal void NotifyDocumentSaved(ProjectSavedResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Graph preparation is queued for a save whose artifact is durably owned, that is, held by
        // a link's outbox; any save republishes, as a first save gives the file its path.
        if (result.Artifact.Status == CommittedProjectArtifactStatus.DurablyOwned) _graphs.Queue();
        // The runtime is found by session, not by being active; Publish below then projects it
        // only if it is the active one.
        DocumentRuntime? runtime;
        lock (_sync) _runtimes.TryGetValue(result.SessionId, out runtime);
        if (runtime is not null)
        {
            // The saved content version has changed, so the earlier probe result no longer
            // describes the file.
            runtime.ResetNativeProbe();
            Publish(runtime);
        }
    }

    /// <summary>
    /// Returns true only when the flight ran to completion and LinkSelectionAsync reported success;
    /// a busy flight, no active document or no cloud all give false.
    /// </summary>
    internal async Task<bool> RunUnboundSelectionAsync(ProjectSyncUnboundSelection selection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selection);
        var runtime = Active;
        if (runtime is null || _cloud is null) return false;
        var result = await runtime.SingleFlight.TryRunAsync(ProjectSyncOperationActivity.Mutation, token => LinkSelectionAsync(runtime, selection, token), cancellationToken).ConfigureAwait(false);
        return result.Status == ProjectSyncSingleFlightStatus.Completed && result.Value;
    }

    /// <summary>
    /// Downloads the cloud head of a project into a new file at targetPath and returns the head it
    /// used. The graph is composed into a hidden staging file in the target's own directory and
    /// then moved onto the target. For target D:\p\Deck.vlsp the staging file is
    /// D:\p\.Deck.download-&lt;32 hex digits&gt;.vlsp. The finally block removes the staging file
    /// when composition or the move fails; after a successful move it no longer exists.
    /// </summary>
    internal async Task<ProjectSyncCloudHead> DownloadForOpenAsync(ProjectSyncOpenExistingSelection selection,
                                                                   string targetPath, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        var cloud = _cloud ?? throw new InvalidOperationException("Cloud is not configured.");
        // Fails early if the target exists; File.Move without overwrite also throws IOException if
        // a file appears there before the move.
        if (File.Exists(targetPath)) throw new IOException("The target file already exists.");
        var status = await cloud.Gateway.GetStatusAsync(selection.ProjectId, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Reads the graph at the head returned by this status call, so the returned head matches
        // the downloaded content.
        var graph = await cloud.Reader.ReadAsync(status.ProjectId, status.Head, cancellationToken).ConfigureAwait(false);
        var directory = Path.GetDirectoryName(Path.GetFullPath(targetPath))!;
        var staging = Path.Combine(directory, $".{Path.GetFileNameWithoutExtension(targetPath)}.download-{Guid.NewGuid():N}.vlsp");
        try
        {
            await ProjectSyncCloudGraphReader.ComposeArchiveAsync(graph, staging, _workRoot, cancellationToken).ConfigureAwait(false);
            // Checked before the move so that a cancelled open leaves no target file.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(staging, targetPath);
        }
        finally { ProjectSyncAtomicFile.TryDelete(staging); }
        DiagnosticsLogger.Log(nameof(ProjectSyncWorkspaceController),
            $"Cloud open downloaded objects={graph.DownloadedObjects} bytes={graph.DownloadedBytes}");
        return status.Head;
    }

    /// <summary>
    /// Links a document just opened from a download as a replica at the downloaded head. Returns
    /// false without side effects unless the document is the active one, has a path, the cloud is
    /// configured and the signed-in actor is still the selection's actor. Inside the flight it
    /// reads the authority epoch (throwing update_required when unsupported), fingerprints the file
    /// as it is now on disk, begins a replica link operation at head.RevisionId and completes it.
    /// </summary>
    internal async Task<bool> LinkDownloadedAsync(PresentationDocumentSession document, ProjectSyncOpenExistingSelection selection,
                                                  ProjectSyncCloudHead head, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(head);
        var runtime = Active;
        if (runtime is null || !ReferenceEquals(runtime.Document, document) || _cloud is null ||
            document.FilePath is null || _actors.CurrentActor != selection.Actor) return false;
        var result = await runtime.SingleFlight.TryRunAsync(ProjectSyncOperationActivity.Mutation, async token =>
        {
            var epoch = await AuthorityEpochAsync(token).ConfigureAwait(false);
            var fingerprint = await ProjectSyncPullWorkspaceTransaction.CaptureFingerprintAsync(document.FilePath, token).ConfigureAwait(false);
            var operation = _cloud.Linker.BeginReplica(selection.Actor, document.FilePath, selection.Home, selection.ProjectId, head.RevisionId, epoch, fingerprint);
            return await CompleteLinkAsync(runtime, operation, token).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        return result.Status == ProjectSyncSingleFlightStatus.Completed && result.Value;
    }

    /// <summary>
    /// Pulls the cloud head into the active document's workspace as a Pull activity under
    /// _publishGate. Awaits keep the captured context because the pull works on the workspace. A
    /// flight that did not complete is reported as operation_in_progress; a workspace whose active
    /// document is not this runtime's is rejected as no_active_binding.
    /// </summary>
    internal async Task<ProjectSyncWorkspaceApplyOutcome> ApplyAsync(PresentationWorkspace workspace, IProjectArchiveOperations archiveOperations,
                                                                     IProjectLiveOutputStateSource liveOutputSource, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(archiveOperations);
        ArgumentNullException.ThrowIfNull(liveOutputSource);
        var runtime = Active;
        if (runtime is null || _cloud is null || !ReferenceEquals(workspace.ActiveDocument, runtime.Document))
            return new ProjectSyncWorkspaceApplyRejected("no_active_binding");
        var result = await runtime.SingleFlight.TryRunAsync<ProjectSyncWorkspaceApplyOutcome>(ProjectSyncOperationActivity.Pull, async token =>
        {
            await _publishGate.WaitAsync(token).ConfigureAwait(true);
            try { return await PullAsync(runtime, workspace, archiveOperations, liveOutputSource, false, false, token).ConfigureAwait(true); }
            finally { _publishGate.Release(); }
        }, cancellationToken).ConfigureAwait(true);
        return result.Status == ProjectSyncSingleFlightStatus.Completed ? result.Value : new ProjectSyncWorkspaceApplyRejected("operation_in_progress");
    }

    /// <summary>
    /// Settles a local file that differs from the cloud: with publishLocal it queues the saved file
    /// as a new save record for the worker to publish; otherwise it pulls the cloud version over
    /// it. The link is read before the flight and checked again under the gate, so an actor or
    /// binding change in between gives identity_changed or binding_fenced.
    /// </summary>
    internal async Task<ProjectSyncWorkspaceApplyOutcome> ReviewLocalFileAsync(bool publishLocal, PresentationWorkspace workspace,
                                                                              IProjectArchiveOperations archiveOperations,
                                                                              IProjectLiveOutputStateSource liveOutputSource, CancellationToken cancellationToken)
    {
        var runtime = Active;
        if (runtime is null || _cloud is null || !ReferenceEquals(workspace.ActiveDocument, runtime.Document))
            return new ProjectSyncWorkspaceApplyRejected("no_active_binding");
        if (CurrentLink(runtime) is not { } link || _actors.CurrentActor != link.Actor || runtime.Document.FilePath is null)
            return new ProjectSyncWorkspaceApplyRejected("identity_changed");
        var onlyLocal = !publishLocal;
        var result = await runtime.SingleFlight.TryRunAsync<ProjectSyncWorkspaceApplyOutcome>(
            onlyLocal ? ProjectSyncOperationActivity.Pull : ProjectSyncOperationActivity.Push, async token =>
        {
            await _publishGate.WaitAsync(token).ConfigureAwait(true);
            try
            {
                if (CurrentLink(runtime) != link) return new ProjectSyncWorkspaceApplyRejected("binding_fenced");
                // Any save still waiting to publish must go first; the worker is woken to publish
                // it and the caller gets local_pending.
                if (RecordsFor(link).Any(IsUnpublishedLocal))
                {
                    Wake();
                    return new ProjectSyncWorkspaceApplyRejected("local_pending");
                }
                if (publishLocal)
                {
                    // Only saved content is queued, so unsaved edits would be left out; a dirty
                    // document is refused.
                    if (runtime.Document.IsDirty) return new ProjectSyncWorkspaceApplyRejected("local_changed");
                    // An empty media-type map is passed instead of the open document's preserved
                    // types.
                    await QueueExistingSavedAsync(runtime.Document, token, trustOpenDocumentMediaTypes: false).ConfigureAwait(true);
                    runtime.ResetNativeProbe();
                    Publish(runtime);
                    Wake();
                    return new ProjectSyncWorkspaceApplyCompleted();
                }
                return await PullAsync(runtime, workspace, archiveOperations, liveOutputSource, false, true, token).ConfigureAwait(true);
            }
            finally { _publishGate.Release(); }
        }, cancellationToken).ConfigureAwait(true);
        return result.Status == ProjectSyncSingleFlightStatus.Completed ? result.Value : new ProjectSyncWorkspaceApplyRejected("operation_in_progress");
    }

    /// <summary>
    /// Resolves the active conflict by keeping the cloud head slot or the local slot. The enum is
    /// validated before any other argument. Sign-in may be interactive and runs before _publishGate
    /// is taken, so a sign-in prompt does not hold up background publishing. Busy flights give
    /// operation_in_progress.
    /// </summary>
    internal async Task<ProjectSyncWorkspaceApplyOutcome> ResolveConflictAsync(PresentationWorkspace workspace,
                                                                              IProjectArchiveOperations archiveOperations,
                                                                              IProjectLiveOutputStateSource liveOutputSource,
                                                                              ProjectSyncConflictSlotChoice choice,
                                                                              CancellationToken cancellationToken = default)
    {
        if (!Enum.IsDefined(choice))
            throw new ArgumentOutOfRangeException(nameof(choice));
        ArgumentNullException.ThrowIfNull(workspace);
        var runtime = Active;
        if (runtime is null || _cloud is null || !ReferenceEquals(workspace.ActiveDocument, runtime.Document))
            return new ProjectSyncWorkspaceApplyRejected("no_active_binding");
        var result = await runtime.SingleFlight.TryRunAsync<ProjectSyncWorkspaceApplyOutcome>(
            ProjectSyncOperationActivity.Mutation, async token =>
        {
            var link = CurrentLink(runtime);
            if (link is null) return new ProjectSyncWorkspaceApplyRejected("no_active_binding");
            if (!await EnsureSignedInAsync(runtime, interactive: true, token).ConfigureAwait(true)) return new ProjectSyncWorkspaceApplyRejected("cloud_sign_in_required");
            await _publishGate.WaitAsync(token).ConfigureAwait(true);
            try { return await ResolveUnderGateAsync(runtime, link, workspace, archiveOperations, liveOutputSource, choice, token).ConfigureAwait(true); }
            finally { _publishGate.Release(); }
        }, cancellationToken).ConfigureAwait(true);
        return result.Status == ProjectSyncSingleFlightStatus.Completed ? result.Value : new ProjectSyncWorkspaceApplyRejected("operation_in_progress");
    }

    /// <summary>
    /// Runs with _publishGate held. Commits whose outcome is unknown are settled first, because the
    /// conflict cannot be judged while one may have landed. Then it reads status, sends one resolve
    /// command for the chosen slot, checks that the head became that slot's revision, and either
    /// acknowledges a retained local publication or pulls the chosen head into the workspace.
    /// </summary>
    private async Task<ProjectSyncWorkspaceApplyOutcome> ResolveUnderGateAsync(DocumentRuntime runtime, ProjectSyncCloudLink link,
                                                                               PresentationWorkspace workspace,
                                                                               IProjectArchiveOperations archiveOperations,
                                                                               IProjectLiveOutputStateSource liveOutputSource,
                                                                               ProjectSyncConflictSlotChoice choice, CancellationToken token)
    {
        // Cloud calls in this scope run as the link's actor.
        using var actorScope = ProjectSyncCloudActorScope.Enter(link.Actor);
        if (!await SettleUnknownCommitsAsync(link, token).ConfigureAwait(true)) return RejectUnknownCommit(runtime, link);
        var status = await _cloud!.Gateway.GetStatusAsync(link.ProjectId, link.ReplicaId, token).ConfigureAwait(true);
        runtime.Status = status;
        var conflict = status.Conflict;
        // The server shows no conflict, perhaps resolved elsewhere; a retained local publication
        // that became head is still acknowledged, but the caller is told the resolve did not
        // complete here.
        if (conflict is null)
        {
            await ReconcileResolvedAsync(runtime, link, status, true, token).ConfigureAwait(true);
            Publish(runtime);
            return new ProjectSyncWorkspaceApplyRejected("resolve_not_completed");
        }
        var (head, local) = SlotPair(conflict, link);
        var selected = choice == ProjectSyncConflictSlotChoice.CloudHead ? head : local;
        // Builds the wire body for a given operation id; used both to compare with stored commands
        // and to send. It binds the conflict epoch and current head token, so a body built for an
        // older state differs from the stored one.
        byte[] ResolveBody(Guid id) => ProjectSyncCloudWire.Resolve(id, link.AuthorityEpoch, link.ProjectId, link.ReplicaId, link.BindingEpoch,
            conflict.ConflictId, conflict.ConflictEpoch, status.Head.HeadToken, selected.SlotId);
        // Null means an earlier resolve for this conflict has an unknown outcome, which is treated
        // like an unknown commit.
        var resolveOperation = await ReusableCommandIdAsync("resolve_conflict", link.ProjectId, conflict.ConflictId, ResolveBody, token).ConfigureAwait(true);
        if (resolveOperation is null) return RejectUnknownCommit(runtime, link);
        ProjectSyncDiagnostics.Log(nameof(ProjectSyncWorkspaceController), "resolve_send", link, operationId: resolveOperation,
            revisionId: selected.RevisionId, headGeneration: status.Head.Generation, kind: "resolve");
        JsonResult(await _cloud.Gateway.ExecuteAsync(new(resolveOperation.Value, "resolve_conflict", link.AuthorityEpoch,
            ProjectSyncCloudCommandRoute.ResolveConflict, link.ProjectId, conflict.ConflictId, ResolveBody(resolveOperation.Value),
            ProjectSyncCloudCommandState.Pending, null, null), token).ConfigureAwait(true),
            out var result);
        // The command's result has been parsed, so its stored record is dropped.
        _cloud.Gateway.Commands.Forget(resolveOperation.Value);
        runtime.Status = result.Status;
        // Another change reached the head first; the chosen slot was not applied.
        if (result.Status.Head.RevisionId != selected.RevisionId) return new ProjectSyncWorkspaceApplyRejected("head_changed");
        // True when the chosen revision is a retained local publication now acknowledged as head,
        // so the file on disk already matches; otherwise the chosen head is pulled into the
        // workspace.
        if (await ReconcileResolvedAsync(runtime, link, result.Status, true, token).ConfigureAwait(true))
        {
            Publish(runtime);
            return new ProjectSyncWorkspaceApplyCompleted();
        }
        return await PullAsync(runtime, workspace, archiveOperations, liveOutputSource, true, false, token).ConfigureAwait(true);
    }

    /// <summary>
    /// The disposed flag is set under the lock so a second call returns at once. Events are
    /// unsubscribed before cancellation so no handler starts new work; cancelling the lifetime ends
    /// the worker loop and probes, and cancelling timers drops pending delayed wakes.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_isDisposed) return;
            _isDisposed = true;
        }
        if (_liveOutputs is not null) _liveOutputs.ActivityChanged -= OnLiveOutputActivityChanged;
        _graphs.GraphPrepared -= OnGraphPrepared;
        _graphs.GraphFailed -= OnGraphFailed;
        _actors.ActorIdentityChanged -= OnActorIdentityChanged;
        _links.Changed -= OnLinksChanged;
        if (_cloud?.Tokens is { } tokens) tokens.SignedIn -= OnCloudSignedIn;
        _lifetime.Cancel();
        _timers.Cancel();
    }

    /// <summary>
    /// Finishes a link operation and refreshes the runtime. A non-retryable problem deletes the
    /// pending operation and records its code; any other exception propagates and leaves the
    /// operation stored, so ResumePendingLinkAsync can finish it on a later attach. On success the
    /// runtime is reset so status, access and probe from before the link are not reused.
    /// </summary>
    private async Task<bool> CompleteLinkAsync(DocumentRuntime runtime, ProjectSyncCloudLinkOperation operation, CancellationToken cancellationToken)
    {
        try
        {
            await _cloud!.Linker.CompleteAsync(operation, cancellationToken).ConfigureAwait(false);
        }
        catch (ProjectSyncCloudProblemException exception) when (!exception.Problem.Retryable)
        {
            _cloud.Linker.Operations.Delete(operation.Id);
            runtime.Problem = exception.Problem.Code;
            Publish(runtime);
            return false;
        }
        runtime.Reset();
        await RefreshCoreAsync(runtime, interactive: false, cancellationToken).ConfigureAwait(false);
        Wake();
        return true;
    }

    /// <summary>
    /// Finishes a link operation left pending for the current actor and this path, but only when
    /// the path has no link yet. It runs without a cancellation token and through the Mutation
    /// flight, so it is skipped while another operation holds the flight.
    /// </summary>
    private async Task ResumePendingLinkAsync(DocumentRuntime runtime)
    {
        if (_cloud is null || _actors.CurrentActor is not { } actor ||
            runtime.Document.FilePath is not { } path ||
            _cloud.Linker.Operations.FindPending(actor, path) is not { } pending ||
            CurrentLink(runtime) is not null) return;
        await runtime.SingleFlight.TryRunAsync(
            ProjectSyncOperationActivity.Mutation,
            token => CompleteLinkAsync(runtime, pending, token),
            CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a sync graph from an immutable artifact of the document's saved version and
    /// fingerprints that same artifact. Both happen before the finally block releases the artifact,
    /// so the fingerprint and graph describe the same bytes.
    /// </summary>
    private async Task<(ProjectSyncGraphArtifact Artifact, ProjectSyncFileFingerprint Candidate)> BuildSavedGraphAsync(
        PresentationDocumentSession document, CancellationToken cancellationToken)
    {
        var artifact = _artifacts.Create(new(document.SessionId, document.FilePath!, document.SavedContentVersion,
            ProjectSaveKind.Save, cancellationToken));
        try
        {
            var candidate = await ProjectSyncPullWorkspaceTransaction.CaptureFingerprintAsync(artifact.ImmutablePath, cancellationToken).ConfigureAwait(false);
            var graph = await _builder.BuildAsync(artifact, document.StorageContext.PreservedOpaqueResourceMediaTypes, cancellationToken).ConfigureAwait(false);
            return (graph, candidate);
        }
        finally { _artifacts.Release(artifact); }
    }

    /// <summary>
    /// Records the document's current saved file as a new save for its link and prepares pending
    /// graphs. The caller must ensure an actor is signed in and the document has a path; a missing
    /// link throws InvalidDataException.
    /// </summary>
    private async Task QueueExistingSavedAsync(PresentationDocumentSession document, CancellationToken cancellationToken,
                                               bool trustOpenDocumentMediaTypes = true)
    {
        var link = _links.Find(_actors.CurrentActor!, document.FilePath!) ?? throw new InvalidDataException("Linked document lost its Cloud link.");
        var artifact = _artifacts.Create(new(document.SessionId, document.FilePath!, document.SavedContentVersion, ProjectSaveKind.Save, cancellationToken));
        _saves.RecordExistingSaved(Guid.NewGuid(), link, artifact,
            trustOpenDocumentMediaTypes
                ? document.StorageContext.PreservedOpaqueResourceMediaTypes
                : new Dictionary<string, string>());
        await _graphs.PreparePendingAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the local file next to the target before a cloud version replaces it. With target
    /// Talk.vlsp, marker M and stamp S the copy is "Talk (M S).vlsp", then "Talk (M S) 2.vlsp", "3"
    /// and so on while names are taken. The stamp has minute precision, so copies within one minute
    /// rely on the counter.
    /// </summary>
    private static void PreserveLocalCopy(string source, string target)
    {
        var directory = Path.GetDirectoryName(target)!;
        var baseName = Path.GetFileNameWithoutExtension(target);
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture);
        var marker = CallaVia.Studio.Localization.LocalizationManager.Instance.Get("ProjectSync_LocalCopyLabel");
        // A missing translation returns empty text or the key itself; either falls back to the
        // built-in label.
        if (string.IsNullOrWhiteSpace(marker) || marker == "ProjectSync_LocalCopyLabel") marker = "локальная версия";
        var candidate = Path.Combine(directory, $"{baseName} ({marker} {stamp}).vlsp");
        for (var version = 2; File.Exists(candidate); version++)
            candidate = Path.Combine(directory, $"{baseName} ({marker} {stamp}) {version}.vlsp");
        // overwrite is false, so a file created between the existence check and the copy makes the
        // copy throw rather than be replaced.
        File.Copy(source, candidate, overwrite: false);
        DiagnosticsLogger.Log(nameof(ProjectSyncWorkspaceController),
            "Local saved suffix preserved next to the project before applying the chosen Cloud version.");
    }

    /// <summary>
    /// Replays stored pull intents so an applied cloud revision advances its link's baseline. With
    /// only set, it returns before taking the gate when that replica has no intent, and replays
    /// just that replica's intent. Callers already holding _publishGate pass gateHeld. Failures
    /// that ForLocalFailure classifies are logged and their intent stays for a later pass; other
    /// exceptions end the loop and propagate.
    /// </summary>
    internal async Task RecoverPullIntentsAsync(ProjectSyncCloudLink? only, CancellationToken cancellationToken, bool gateHeld = false)
    {
        if (only is not null && !_pullIntents.Exists(only.ReplicaId)) return;
        if (!gateHeld) await _publishGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var intent in _pullIntents.Snapshot().Where(intent => only is null || intent.ReplicaId == only.ReplicaId))
            {
                try { await CompletePullIntentAsync(intent, cancellationToken).ConfigureAwait(false); }
                catch (Exception exception) when (ProjectSyncProblemCodes.ForLocalFailure(exception) is not null)
                {
                    ProjectSyncDiagnostics.Warn(nameof(ProjectSyncWorkspaceController), "pull_intent_recovery_failed",
                        operationId: intent.AckOperationId, revisionId: intent.Target.RevisionId,
                        headGeneration: intent.Target.HeadGeneration, kind: "recover",
                        exception: exception);
                }
            }
        }
        finally { if (!gateHeld) _publishGate.Release(); }
    }

    /// <summary>
    /// Completes one pull intent. It is dropped when the link is gone or no longer matches, or when
    /// the file on disk is not the one the pull wrote. Otherwise the link's baseline is moved to
    /// the target, listed save operations are marked resolved, and only then is the intent deleted,
    /// so a failure before that point leaves it for retry.
    /// </summary>
    private async Task CompletePullIntentAsync(ProjectSyncPullIntent intent, CancellationToken cancellationToken)
    {
        var link = _links.Find(intent.Actor, intent.LocalPath);
        if (link is null || !intent.Matches(link))
        {
            ProjectSyncDiagnostics.Warn(nameof(ProjectSyncWorkspaceController), "pull_intent_dropped",
                operationId: intent.AckOperationId, revisionId: intent.Target.RevisionId,
                headGeneration: intent.Target.HeadGeneration, kind: "recover", failureClass: "binding_changed");
            _pullIntents.Delete(intent.ReplicaId);
            return;
        }
        var file = await ProjectSyncPullWorkspaceTransaction.CaptureOptionalFingerprintAsync(intent.LocalPath, cancellationToken).ConfigureAwait(false);
        if (!intent.MatchesFile(file))
        {
            ProjectSyncDiagnostics.Log(nameof(ProjectSyncWorkspaceController), "pull_intent_dropped", link,
                operationId: intent.AckOperationId, revisionId: intent.Target.RevisionId,
                headGeneration: intent.Target.HeadGeneration, kind: "recover", failureClass: "file_not_switched");
            _pullIntents.Delete(intent.ReplicaId);
            return;
        }
        // Compare-and-swap loop: the baseline needs moving when its generation is behind the
        // target, or the revision matches but the stored fingerprint differs from the file. Losing
        // the swap re-reads the link; attempts 0 to 3 give at most four tries before IOException,
        // which keeps the intent.
        for (var attempt = 0; ; attempt++)
        {
            if (link.Baseline.HeadGeneration < intent.Target.HeadGeneration || (link.Baseline.RevisionId == intent.Target.RevisionId &&
                    !ProjectSyncPullWorkspaceTransaction.NullableFingerprintsEqual(link.NativeFingerprint, file)))
            {
                if (await _links.TryReplaceAsync(link, link.WithBaseline(intent.Target, intent.AckOperationId, file), cancellationToken).ConfigureAwait(false)) break;
                var refreshed = _links.Find(intent.Actor, intent.LocalPath);
                if (refreshed is null || !intent.Matches(refreshed) || attempt >= 3)
                    throw new IOException("Cloud link changed while completing the applied revision; it will be retried.");
                link = refreshed;
                continue;
            }
            break;
        }
        // Only saves in these states are marked resolved by the applied revision; saves in other
        // states are left as they are.
        foreach (var operation in intent.ResolvedSaveOperations)
        {
            var load = _saves.Load(operation);
            if (load.State is ProjectSyncNativeSaveState.Installed or ProjectSyncNativeSaveState.Snapshotted
                or ProjectSyncNativeSaveState.Outboxed or ProjectSyncNativeSaveState.GraphReady
                or ProjectSyncNativeSaveState.Blocked or ProjectSyncNativeSaveState.FormatRejected) _saves.MarkResolved(operation);
        }
        _pullIntents.Delete(intent.ReplicaId);
        ProjectSyncDiagnostics.Log(nameof(ProjectSyncWorkspaceController), "pull_intent_completed", link,
            operationId: intent.AckOperationId, revisionId: intent.Target.RevisionId,
            headGeneration: intent.Target.HeadGeneration, kind: "apply", failureClass: "baseline_advanced");
    }

    /// <summary>
    /// Chooses the operation id for a command so that a retry reuses an identical stored command.
    /// For each stored command of the same kind, project and target: a body identical to the one
    /// this id would produce returns that id; otherwise the old command is settled, forgotten on
    /// success or discarded on another known outcome. An unknown outcome returns null. With no
    /// reusable command, a fresh id is returned.
    /// </summary>
    internal async Task<Guid?> ReusableCommandIdAsync(string kind, Guid projectId, Guid targetId, Func<Guid, byte[]> body, CancellationToken cancellationToken)
    {
        var gateway = _cloud!.Gateway;
        foreach (var stored in gateway.Commands.All().Where(command => command.Kind == kind && command.ProjectId == projectId && command.TargetId == targetId))
        {
            if (stored.Body.AsSpan().SequenceEqual(body(stored.OperationId))) return stored.OperationId;
            var outcome = await gateway.SettleAsync(stored.OperationId, cancellationToken).ConfigureAwait(false);
            ProjectSyncDiagnostics.Log(nameof(ProjectSyncWorkspaceController), "command_settle",
                operationId: stored.OperationId, kind: kind, failureClass: outcome.ToString());
            if (outcome == ProjectSyncCloudCommandOutcome.Unknown) return null;
            if (outcome == ProjectSyncCloudCommandOutcome.Succeeded) gateway.Commands.Forget(stored.OperationId);
            else gateway.Commands.Discard(stored.OperationId);
        }
        return Guid.NewGuid();
    }

    /// <summary>
    /// A commit is unknown when its publication has no outcome yet and the gateway still holds a
    /// command whose outcome the gateway reports as unknown.
    /// </summary>
    private bool HasUnknownCommit(ProjectSyncNativeSaveRecord record)
    {
        if (_cloud is not null && record.Publication is { Outcome: null } publication
            && _cloud.Gateway.Commands.TryLoad(publication.CommitOperationId) is { } command)
            return ProjectSyncCloudGateway.IsOutcomeUnknown(command);
        return false;
    }

    /// <summary>
    /// Records commit_unknown on the runtime and wakes the worker so background publishing can
    /// settle the commit.
    /// </summary>
    private ProjectSyncWorkspaceApplyRejected RejectUnknownCommit(DocumentRuntime runtime, ProjectSyncCloudLink link)
    {
        ProjectSyncDiagnostics.Warn(nameof(ProjectSyncWorkspaceController), "resolve_refused", link,
            kind: "resolve", failureClass: "commit_unknown");
        runtime.Problem = "commit_unknown";
        Publish(runtime);
        Wake();
        return new("commit_unknown");
    }

    /// <summary>
    /// Settles each commit with an unknown outcome for this link before a resolve. The records are
    /// copied with ToArray because publishing changes the save journal. Any outcome other than
    /// Succeeded stops and returns false; a success reruns the publisher on that record so it is
    /// reconciled, and PublishCompleted is raised.
    /// </summary>
    internal async Task<bool> SettleUnknownCommitsAsync(ProjectSyncCloudLink link, CancellationToken cancellationToken)
    {
        var cloud = _cloud ?? throw new InvalidOperationException("Cloud is not configured.");
        using var actorScope = ProjectSyncCloudActorScope.Enter(link.Actor);
        foreach (var record in RecordsFor(link).Where(HasUnknownCommit).ToArray())
        {
            var commitId = record.Publication!.CommitOperationId;
            var outcome = await cloud.Gateway.SettleAsync(commitId, cancellationToken).ConfigureAwait(false);
            ProjectSyncDiagnostics.Log(nameof(ProjectSyncWorkspaceController), "commit_settle", link, record,
                operationId: commitId, kind: "resolve", failureClass: outcome.ToString());
            if (outcome != ProjectSyncCloudCommandOutcome.Succeeded) return false;
            var reconciled = await cloud.Publisher.PublishAsync(record.OperationId, cancellationToken).ConfigureAwait(false);
            PublishCompleted?.Invoke(this, reconciled);
        }
        return true;
    }

    /// <summary>
    /// Acknowledges a retained conflict publication once the server shows no conflict and the head
    /// is that publication's candidate revision. Returns true only after acknowledging; no conflict
    /// record, a different head or a remaining conflict return false without touching the gate. The
    /// worker is woken because later saves may now publish.
    /// </summary>
    private async Task<bool> ReconcileResolvedAsync(DocumentRuntime runtime, ProjectSyncCloudLink link, ProjectSyncCloudStatus status,
                                                    bool gateHeld, CancellationToken cancellationToken)
    {
        if (status.Conflict is not null) return false;
        var retained = RecordsFor(link).FirstOrDefault(record => record.State == ProjectSyncNativeSaveState.ConflictRetained);
        var publication = retained?.Publication;
        if (publication is null || publication.CandidateRevisionId != status.Head.RevisionId) return false;
        if (!gateHeld) await _publishGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The acknowledged publication takes the current head's generation and token.
            var acknowledged = publication.With(null, null, null, false, null, null, status.Head.Generation, status.Head.HeadToken, 0L, 0);
            var outcome = await _cloud!.Publisher.AcknowledgeAsync(retained!, link, acknowledged, cancellationToken).ConfigureAwait(false);
            runtime.Status = outcome.Status ?? status;
        }
        finally { if (!gateHeld) _publishGate.Release(); }
        Wake();
        return true;
    }

    /// <summary>
    /// The link comes from the current actor and the document's path; signing out or an unsaved
    /// document yields null, and every caller then treats the document as unlinked.
    /// </summary>
    private ProjectSyncCloudLink? CurrentLink(DocumentRuntime runtime)
    {
        var identity = _actors.CurrentActor;
        return identity is null || runtime.Document.FilePath is null
            ? null
            : _links.Find(identity, runtime.Document.FilePath);
    }

    /// <summary>
    /// Reads a fresh snapshot of the save journal on each call, so records can change between two
    /// calls.
    /// </summary>
    private IEnumerable<ProjectSyncNativeSaveRecord> RecordsFor(ProjectSyncCloudLink link) => _saves.Snapshot().Where(record => record.Link.SameBinding(link));

    private static bool LogCall(string method) => true;

    /// <summary>
    /// Saves that count as local work not yet published; Pending, Publishing and ConflictRetained
    /// are not in this set.
    /// </summary>
    private static bool IsUnpublishedLocal(ProjectSyncNativeSaveRecord record) => LogCall(nameof(IsUnpublishedLocal)) &&
        record.State is ProjectSyncNativeSaveState.Reserved or ProjectSyncNativeSaveState.Installed
        or ProjectSyncNativeSaveState.Snapshotted or ProjectSyncNativeSaveState.Outboxed or ProjectSyncNativeSaveState.GraphReady
        or ProjectSyncNativeSaveState.Blocked or ProjectSyncNativeSaveState.FormatRejected;

    /// <summary>
    /// Records a problem code, republishes and returns false, so a caller can return its result
    /// directly.
    /// </summary>
    private bool Reject(DocumentRuntime runtime, string code)
    {
        runtime.Problem = code;
        Publish(runtime);
        return false;
    }

    /// <summary>
    /// Single throws unless exactly one slot is the head. The local slot prefers this replica's
    /// slot, then the lowest SlotId; with non-head slots {SlotId 3, other replica} and {SlotId 5,
    /// this replica}, slot 5 is chosen.
    /// </summary>
    private static (ProjectSyncCloudConflictSlot Head, ProjectSyncCloudConflictSlot Local) SlotPair(ProjectSyncCloudConflict conflict, ProjectSyncCloudLink link)
    {
        var head = conflict.Slots.Single(slot => slot.IsHead);
        var local = conflict.Slots.Where(slot => !slot.IsHead).OrderBy(slot => slot.ReplicaId == link.ReplicaId ? 0 : 1).ThenBy(slot => slot.SlotId).First();
        return (head, local);
    }

    private static void JsonResult(JsonElement json, out ProjectSyncCloudResolveResult result) => result = ProjectSyncCloudWire.ParseResolve(json);

    /// <summary>
    /// Only the active, non-disposed runtime reaches the projection; for others this is a no-op.
    /// Publishing also starts a native probe when one is due.
    /// </summary>
    private void Publish(DocumentRuntime runtime)
    {
        bool active;
        lock (_sync)
        {
            active = !_isDisposed && ReferenceEquals(_activeRuntime, runtime);
        }
        if (active)
        {
            SetProjection(runtime);
            EnsureNativeProbe(runtime);
        }
    }

    /// <summary>
    /// Starts a background comparison of the linked file with the link's recorded fingerprint. It
    /// only applies when the link has a fingerprint and the document has a path, and it skips when
    /// a probe for the same link and saved version has already started. The file stamp is kept so
    /// RefreshCoreAsync can see later disk changes, and the new epoch tags this probe.
    /// </summary>
    private void EnsureNativeProbe(DocumentRuntime runtime)
    {
        if (CurrentLink(runtime) is not { NativeFingerprint: not null } link || runtime.Document.FilePath is null) return;
        var savedVersion = runtime.Document.SavedContentVersion;
        var stamp = NativeProbeStamp.Read(link.LocalPath);
        long epoch;
        lock (_sync)
        {
            if (_isDisposed || !ReferenceEquals(_activeRuntime, runtime) ||
                (runtime.ProbeLink == link && runtime.ProbeSavedVersion == savedVersion)) return;
            runtime.ProbeLink = link;
            runtime.ProbeSavedVersion = savedVersion;
            runtime.ProbeFileStamp = stamp;
            runtime.ProbeComplete = false;
            runtime.ProbeMatches = false;
            epoch = Interlocked.Increment(ref runtime.ProbeEpoch);
        }
        // Runs outside the lock; the probe checks its epoch when it finishes.
        ObserveBackground(ProbeNativeFileAsync(runtime, link, savedVersion, epoch));
    }

    /// <summary>
    /// Compares the file on disk with link.NativeFingerprint. An IO or access error leaves matches
    /// false and is logged. The result is stored and projected only if nothing newer has superseded
    /// it.
    /// </summary>
    private async Task ProbeNativeFileAsync(DocumentRuntime runtime, ProjectSyncCloudLink link, long savedVersion, long probeEpoch)
    {
        // Defaults to no match, so a failed read never shows the file as clean.
        var matches = false;
        try
        {
            var current = await _nativeFingerprintProbe(link.LocalPath, _lifetime.Token).ConfigureAwait(false);
            matches = ProjectSyncPullWorkspaceTransaction.NullableFingerprintsEqual(current, link.NativeFingerprint);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ProjectSyncDiagnostics.Warn(nameof(ProjectSyncWorkspaceController), "native_probe_failed", link,
                kind: "probe", failureClass: "file_unavailable", exception: exception);
        }
        lock (_sync)
        {
            // A later native save or a different active document supersedes this result.
            // Never relabel a stale external-file comparison as current editor state.
            if (_isDisposed || !ReferenceEquals(_activeRuntime, runtime) ||
                Interlocked.Read(ref runtime.ProbeEpoch) != probeEpoch ||
                runtime.ProbeLink != link || runtime.ProbeSavedVersion != savedVersion ||
                runtime.Document.SavedContentVersion != savedVersion ||
                runtime.Document.FilePath is not { } activePath ||
                !string.Equals(activePath, link.LocalPath, ProjectSyncPersistenceValidation.PathComparison()) ||
                CurrentLink(runtime) != link) return;
            runtime.ProbeMatches = matches;
            runtime.ProbeComplete = true;
            runtime.ProbeCompletedTimestamp = Stopwatch.GetTimestamp();
        }
        // The projection is rebuilt outside the lock so it reflects the completed probe.
        SetProjection(runtime);
    }

    /// <summary>
    /// Builds and stores the projection under the lock with the next sequence number, then raises
    /// the event outside the lock so handlers can call back into the controller.
    /// </summary>
    private void SetProjection(DocumentRuntime? runtime)
    {
        ProjectSyncRuntimeProjection projection;
        lock (_sync)
        {
            projection = _projection = Build(runtime, ++_sequence);
        }
        ProjectionChanged?.Invoke(this, new(projection));
    }

    /// <summary>
    /// Derives the UI state, capabilities, head, conflict and problem for one runtime from its
    /// cloud status, the link's save records and the native probe. No runtime or no path gives
    /// Unlinked with no capabilities; no link gives Unlinked with only the signed-in flag and any
    /// runtime problem.
    /// </summary>
    private ProjectSyncRuntimeProjection Build(DocumentRuntime? runtime, long sequence)
    {
        var signedIn = _cloud is not null && _actors.CurrentActor is not null;
        if (runtime is null || runtime.Document.FilePath is null)
            return new(sequence, ProjectSyncUiState.Unlinked, ProjectSyncRuntimeCapabilities.None, null, null, null, false, null, null, null, null, null, null, null, null, null, false);
        if (CurrentLink(runtime) is not { } link)
            return new(sequence, ProjectSyncUiState.Unlinked,
                new("2.0", signedIn, false, false, false, false, false, false, false),
                null, null, null, false, null, null,
                null, runtime.Problem is null ? null : Problem(runtime.Problem), null, null, null, null, null, false);
        var records = RecordsFor(link).ToArray();
        var status = runtime.Status;
        // Before access has been read, the document counts as editable.
        var editable = runtime.Access?.CanEdit ?? true;
        var conflict = status?.Conflict;
        var retainedConflict = records.Any(record => record.State == ProjectSyncNativeSaveState.ConflictRetained);
        var graphBlocked = records.FirstOrDefault(record => record.State == ProjectSyncNativeSaveState.Blocked);
        var formatRejected = records.FirstOrDefault(record => record.State == ProjectSyncNativeSaveState.FormatRejected);
        var publishing = records.Any(record => record.State == ProjectSyncNativeSaveState.Publishing);
        var localPending = records.Any(IsUnpublishedLocal);
        // A gap means the cloud head is ahead of the link's baseline, for example head generation
        // 7 against baseline 5.
        var gap = status is not null && status.Head.Generation > link.Baseline.HeadGeneration;
        // Clean needs a completed, matching probe for this link and the current saved version.
        var clean = link.NativeFingerprint is not null && runtime.ProbeLink == link &&
                    runtime.ProbeSavedVersion == runtime.Document.SavedContentVersion &&
                    runtime.ProbeComplete && runtime.ProbeMatches;
        var nativeChanged = link.NativeFingerprint is not null && runtime.ProbeLink == link &&
                            runtime.ProbeComplete && !runtime.ProbeMatches;
        var localFingerprintUnknown = link.NativeFingerprint is null;
        // Problem precedence: runtime problem, then a format-rejected record, then a graph-blocked
        // record, then the first graph failure among records still waiting for a graph.
        var condensedProblem = runtime.Problem ?? formatRejected?.BlockedCode ?? graphBlocked?.BlockedCode ??
            records.Where(record => record.State is ProjectSyncNativeSaveState.Pending or ProjectSyncNativeSaveState.Reserved or ProjectSyncNativeSaveState.Installed)
                .Select(record => _graphs.FailureFor(record.OperationId))
                .FirstOrDefault(code => code is not null);
        // The order of this ladder decides which condition wins: a live conflict shows Conflict
        // even while publishing, and with no problem or local work a gap on a clean file shows
        // Paused. Without status yet it stays Checking.
        var uiState = IsBlocked ? ProjectSyncUiState.BlockedRecording :
            conflict is not null ? ProjectSyncUiState.Conflict :
            condensedProblem == "offline" ? ProjectSyncUiState.Offline :
            condensedProblem is not null ? ProjectSyncUiState.RecoveryRequired :
            publishing ? ProjectSyncUiState.Publishing :
            localPending || retainedConflict ? ProjectSyncUiState.LocalPending :
            nativeChanged ? ProjectSyncUiState.RecoveryRequired :
            gap && clean ? ProjectSyncUiState.Paused :
            status is null ? ProjectSyncUiState.Checking :
            clean ? ProjectSyncUiState.Synchronized :
            ProjectSyncUiState.Checking;
        // Pull is offered only for a gap on a clean file with no local work and no conflict.
        var capabilities = new ProjectSyncRuntimeCapabilities("2.0", false,
            CanPush: false,
            CanPull: gap && !localPending && conflict is null && clean,
            CanAutoSync: editable && conflict is null,
            CanAcknowledgeApplied: true,
            CanRefreshConflictSlot: editable && conflict is null,
            CanResolveConflict: conflict is not null && editable, CanUnlink: true);
        // Only the cloud head is projected; origin times are left at MinValue.
        var headProjection = status is null ? null : new ProjectSyncHeadProjection(status.Head.RevisionId,
            status.Head.Generation, status.Head.Root.Sha256,
            status.Head.Root.Length, ProjectSyncOriginKind.Cloud, null, null, DateTimeOffset.MinValue);
        // The conflict is projected only when the UI state is Conflict.
        var conflictProjection = conflict is not null && uiState == ProjectSyncUiState.Conflict
            ? ConflictProjection(conflict, link, status!) : null;
        // A link without a recorded native fingerprint, or a probe showing the file changed,
        // reports local_changed when no other problem applies; read_only applies only when nothing
        // else does.
        ProjectSyncProblemProjection? problem = condensedProblem is not null ? Problem(condensedProblem)
            : localFingerprintUnknown || nativeChanged ? Problem("local_changed")
            : editable ? null : Problem("read_only");
        return new(sequence, uiState, capabilities, link.ProjectId, link.ReplicaId, link.BindingEpoch,
            localPending, null, headProjection, conflictProjection, problem, null, null, null, null,
            runtime.Access?.AccessVersion ?? status?.AccessVersion, !editable);
    }

    /// <summary>
    /// Builds the conflict view from the same head/local slot pair the resolve uses; the slot from
    /// this replica is labelled this device and the other as another copy. Only the head slot gets
    /// a revision number, the current head generation.
    /// </summary>
    private static ProjectSyncConflictProjection ConflictProjection(ProjectSyncCloudConflict conflict, ProjectSyncCloudLink link, ProjectSyncCloudStatus status)
    {
        ProjectSyncConflictSlotProjection Slot(ProjectSyncCloudConflictSlot slot)
        {
            var thisDevice = slot.ReplicaId == link.ReplicaId;
            return new(slot.SlotId, ProjectSyncConflictOriginKind.Unknown, slot.ReplicaId, slot.RevisionId,
                thisDevice ? ProjectSyncOriginKind.ThisDevice : ProjectSyncOriginKind.Cloud,
                CallaVia.Studio.Localization.LocalizationManager.Instance.Get(thisDevice ? "ProjectSync_Conflict_ThisDevice" : "ProjectSync_Conflict_OtherCopy"),
                null, DateTimeOffset.MinValue, slot.Root.Length,
                revision: slot.IsHead ? status.Head.Generation : null, referencesAuthoritativeHead: slot.IsHead);
        }

        var (head, local) = SlotPair(conflict, link);
        return new(conflict.ConflictId, conflict.ConflictEpoch.ToString(CultureInfo.InvariantCulture),
            DateTimeOffset.MinValue, status.Head.RevisionId, Slot(head), Slot(local));
    }

    /// <summary>
    /// Maps a problem code to its canonical code and localized text.
    /// </summary>
    private static ProjectSyncProblemProjection Problem(string code) => new(ProjectSyncProblemCodes.Canonical(code),
        ProjectSyncProblemCodes.Localize(code), 0);

    /// <summary>
    /// Attaches a continuation that logs a failed task's first inner exception type; cancelled or
    /// successful tasks log nothing.
    /// </summary>
    private static void ObserveBackground(Task task) => task.ContinueWith(static completed =>
    {
        var exception = completed.Exception;
        if (exception is not null) DiagnosticsLogger.Warn(nameof(ProjectSyncWorkspaceController), "Project Sync background task failed: " + exception.InnerException?.GetType().Name);
    }, TaskScheduler.Default);

    private void ThrowIfDisposedLocked()
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
    }

    /// <summary>
    /// Attempt counts retries for a replica; DueAt is the earliest time the worker may publish it
    /// again.
    /// </summary>
    private sealed record BindingRetry(int Attempt, DateTimeOffset DueAt);

    /// <summary>
    /// File size and last write time used to notice changes on disk without reading the file;
    /// records compare by value. A missing file or an IO or access error gives null.
    /// </summary>
    private readonly record struct NativeProbeStamp(long Length, DateTime LastWriteUtc)
    {
        internal static NativeProbeStamp? Read(string path)
        {
            try
            {
                var file = new FileInfo(path);
                return file.Exists ? new(file.Length, file.LastWriteTimeUtc) : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Per-session sync state. Fields other than ProbeEpoch are set from several threads and are
    /// read for the projection under _sync.
    /// </summary>
    private sealed class DocumentRuntime
    {
        /// <summary>
        /// A field rather than a property so Interlocked can take it by reference.
        /// </summary>
        internal long ProbeEpoch;

        internal DocumentRuntime(PresentationDocumentSession document, IPresentationWriteAdmission admission)
        {
            Document = document;
            SingleFlight = new(admission);
        }
        internal PresentationDocumentSession Document { get; }
        internal ProjectSyncSingleFlight SingleFlight { get; }
        internal ProjectSyncCloudStatus? Status { get; set; }
        internal ProjectSyncCloudAccessProjection? Access { get; set; }
        internal string? Problem { get; set; }
        internal long LastPullBytes { get; set; }
        internal ProjectSyncCloudLink? ProbeLink { get; set; }
        internal long ProbeSavedVersion { get; set; }
        internal bool ProbeComplete { get; set; }
        internal bool ProbeMatches { get; set; }
        internal NativeProbeStamp? ProbeFileStamp { get; set; }
        internal long ProbeCompletedTimestamp { get; set; }
        /// <summary>
        /// Clears the probe so the next EnsureNativeProbe starts over; the epoch bump drops the
        /// result of any probe still running.
        /// </summary>
        internal void ResetNativeProbe()
        {
            Interlocked.Increment(ref ProbeEpoch);
            ProbeLink = null; ProbeFileStamp = null;
            ProbeComplete = false; ProbeMatches = false;
            ProbeCompletedTimestamp = 0;
        }
        /// <summary>
        /// Drops everything learned from the cloud and the probe, used after a new link or an actor
        /// change.
        /// </summary>
        internal void Reset() { Status = null; Access = null; Problem = null; ResetNativeProbe(); }
    }

    /// <summary>
    /// Reads status for the runtime's link as the link's actor, fetches access again only when its
    /// version changed, and acknowledges a retained publication that became head. Cloud errors
    /// become problem codes rather than exceptions. The probe is then reset if it no longer fits
    /// the file, and the runtime is republished.
    /// </summary>
    private async Task RefreshCoreAsync(DocumentRuntime runtime, bool interactive, CancellationToken cancellationToken, bool gateHeld = false)
    {
        if (CurrentLink(runtime) is not { } link || _cloud is null) { Publish(runtime); return; }
        if (!await EnsureSignedInAsync(runtime, interactive, cancellationToken).ConfigureAwait(false)) return;
        using var actorScope = ProjectSyncCloudActorScope.Enter(link.Actor);
        try
        {
            var status = await _cloud.Gateway.GetStatusAsync(link.ProjectId, link.ReplicaId, cancellationToken).ConfigureAwait(false);
            runtime.Status = status; runtime.Problem = null;
            // Access is reused while the status reports the same access version.
            if (runtime.Access is null || runtime.Access.AccessVersion != status.AccessVersion)
                runtime.Access = await _cloud.Gateway.GetAccessAsync(link.ProjectId, cancellationToken).ConfigureAwait(false);
            await ReconcileResolvedAsync(runtime, link, status, gateHeld, cancellationToken).ConfigureAwait(false);
        }
        catch (ProjectSyncCloudProblemException exception)
        {
            // Known HTTP statuses map to fixed codes; any other retryable problem counts as
            // offline, the rest keep the server's code.
            runtime.Problem = exception.Problem.Status switch
            {
                401 => "cloud_sign_in_required",
                403 => "access_revoked",
                404 => "project_unavailable",
                410 => "project_deleted",
                426 => "update_required",
                _ when exception.Problem.Retryable => "offline",
                _ => exception.Problem.Code
            };
        }
        catch (ProjectSyncCloudTransportException) { runtime.Problem = "offline"; }
        catch (ProjectSyncCloudActorMismatchException) { runtime.Problem = "identity_changed"; }
        var probedStamp = NativeProbeStamp.Read(link.LocalPath);
        lock (_sync)
        {
            // Query freshness is independent of file freshness. A completed
            // no-mutation refresh therefore leaves a valid result in place while
            // the path and saved epoch are unchanged.
            if (runtime.ProbeLink != link ||
                runtime.ProbeSavedVersion != runtime.Document.SavedContentVersion ||
                (runtime.ProbeFileStamp != probedStamp ||
                    (runtime.ProbeComplete && Stopwatch.GetElapsedTime(runtime.ProbeCompletedTimestamp) >= NativeProbeRefreshInterval)))
                runtime.ResetNativeProbe();
        }
        Publish(runtime);
    }

    /// <summary>
    /// Returns true when a token is available or a silent login succeeds; with no token source it
    /// returns true. An interactive call with primary login skips the silent attempt and opens
    /// sign-in. On failure a problem code is recorded and the runtime republished.
    /// </summary>
    private async Task<bool> EnsureSignedInAsync(DocumentRuntime runtime, bool interactive, CancellationToken cancellationToken)
    {
        var tokens = _cloud?.Tokens;
        if (tokens is null) return true;
        var ready = tokens.AccessToken is not null ||
                    (!(interactive && tokens.UsesPrimaryLogin) && await tokens.TrySilentLoginAsync().ConfigureAwait(false));
        if (ready) return true;
        if (interactive) { var state = await tokens.SignInAsync(cancellationToken).ConfigureAwait(false); if (state == ProjectSyncCloudSignInState.Ready) return true; runtime.Problem = state == ProjectSyncCloudSignInState.IdentityMismatch ? "identity_changed" : state == ProjectSyncCloudSignInState.PrimaryUnavailable ? "primary_cloud_unavailable" : "cloud_sign_in_required"; }
        else runtime.Problem = tokens.UsesPrimaryLogin ? "primary_cloud_unavailable" : "cloud_sign_in_required";
        Publish(runtime);
        return false;
    }

    /// <summary>
    /// Server capabilities give the authority epoch that link operations carry; an unsupported
    /// server raises a non-retryable update_required problem.
    /// </summary>
    private async Task<long> AuthorityEpochAsync(CancellationToken cancellationToken)
    {
        var capabilities = await _cloud!.Gateway.GetCapabilitiesAsync(cancellationToken).ConfigureAwait(false);
        if (!capabilities.IsSupported) throw new ProjectSyncCloudProblemException(new(426, "update_required", false));
        return capabilities.AuthorityEpoch;
    }

    /// <summary>
    /// Background loop: wait for a wake, drain extra wakes, then go through the current actor's
    /// links. A link is considered only with a pending acknowledgement, a stored pull intent, or a
    /// publishable non-blocked save, and only when its retry is due. Failures in one pass are
    /// logged and the loop continues; cancelling the lifetime ends it.
    /// </summary>
    private async Task RunWorkerAsync()
    {
        var lifetime = _lifetime.Token;
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                await _wake.WaitAsync(lifetime).ConfigureAwait(false);
                while (_wake.CurrentCount > 0) await _wake.WaitAsync(lifetime).ConfigureAwait(false);
                // While blocked, signed out or without a cloud, the wake is consumed and nothing
                // runs; later activity changes and sign-in wake the loop again.
                if (IsBlocked || _cloud is null) continue;
                var actor = _actors.CurrentActor;
                if (actor is null) continue;
                foreach (var link in _links.Snapshot().Where(link => link.Actor == actor))
                {
                    lifetime.ThrowIfCancellationRequested();
                    if (link.PendingAckOperationId is null && !_pullIntents.Exists(link.ReplicaId) &&
                        !RecordsFor(link).Any(record => record.IsPublishable && record.State != ProjectSyncNativeSaveState.Blocked))
                        continue;
                    if (RetryDue(link)) await PublishInBackgroundAsync(link, lifetime).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { break; }
            catch (Exception exception) { ProjectSyncDiagnostics.Warn(nameof(ProjectSyncWorkspaceController), "worker_iteration_failed", kind: "worker", failureClass: "unhandled", exception: exception); }
        }
    }

    /// <summary>
    /// Publishes one link's saves in order while holding _publishGate. Pull intents for the link
    /// are recovered first so the baseline is current. Each of at most 16 steps stops on a blocked
    /// or format-rejected save, publishes the next save, and stops when the outcome says to wait or
    /// is blocked.
    /// </summary>
    private async Task PublishBindingAsync(ProjectSyncCloudLink link, CancellationToken cancellationToken)
    {
        await _publishGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await RecoverPullIntentsAsync(link, cancellationToken, gateHeld: true).ConfigureAwait(false);
            for (var step = 0; step < 16; step++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (RecordsFor(link).Any(record => record.State is ProjectSyncNativeSaveState.Blocked or ProjectSyncNativeSaveState.FormatRejected)) return;
                // A save already publishing goes first, then by save sequence; saves without a
                // sequence come last.
                var next = RecordsFor(link)
                    .Where(record => record.State is ProjectSyncNativeSaveState.Publishing or ProjectSyncNativeSaveState.Outboxed or ProjectSyncNativeSaveState.GraphReady)
                    .OrderBy(record => record.State == ProjectSyncNativeSaveState.Publishing ? 0 : 1)
                    .ThenBy(record => record.SaveOrder?.Sequence ?? long.MaxValue).FirstOrDefault();
                // With nothing ready, outboxed saves get their graphs prepared, and the loop
                // continues only if one became GraphReady.
                if (next is null)
                {
                    if (!RecordsFor(link).Any(record => record.State == ProjectSyncNativeSaveState.Outboxed)) return;
                    await _graphs.PreparePendingAsync(cancellationToken).ConfigureAwait(false);
                    if (!RecordsFor(link).Any(record => record.State == ProjectSyncNativeSaveState.GraphReady)) return;
                    continue;
                }
                ProjectSyncCloudPublishOutcome outcome;
                try { outcome = await _cloud!.Publisher.PublishAsync(next.OperationId, cancellationToken).ConfigureAwait(false); }
                catch (Exception exception) when (ProjectSyncProblemCodes.ForLocalFailure(exception) is { } localCode)
                {
                    BlockOnLocalFailure(link, next, localCode, exception);
                    return;
                }
                PublishCompleted?.Invoke(this, outcome);
                if (outcome.Kind is ProjectSyncCloudPublishKind.WaitingQueued or ProjectSyncCloudPublishKind.WaitingBaseline or ProjectSyncCloudPublishKind.Blocked)
                {
                    // Waiting and blocked outcomes stop this pass; only Blocked carries a problem
                    // code to the runtimes.
                    RefreshRuntimesFor(link, outcome.Kind == ProjectSyncCloudPublishKind.Blocked ? outcome.Code : null, outcome.Status);
                    return;
                }
                RefreshRuntimesFor(link, null, outcome.Status);
                // After a success, graphs for later saves are prepared for the next step.
                await _graphs.PreparePendingAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally { _publishGate.Release(); }
    }

    /// <summary>
    /// Marks the save blocked with the local failure code, but only if the reloaded record is still
    /// publishable. If storing the block fails, a retry is scheduled so the worker comes back.
    /// Affected runtimes are republished with the code either way.
    /// </summary>
    private void BlockOnLocalFailure(ProjectSyncCloudLink link, ProjectSyncNativeSaveRecord record, string code, Exception exception)
    {
        ProjectSyncDiagnostics.Warn(nameof(ProjectSyncWorkspaceController), "publish_local_failure", link, record,
            record.Publication?.CommitOperationId, kind: "publish", failureClass: code, exception: exception);
        try { if (_saves.Load(record.OperationId).IsPublishable) _saves.MarkBlocked(record.OperationId, code); }
        catch (Exception persistException) when (ProjectSyncProblemCodes.ForLocalFailure(persistException) is not null)
        {
            ProjectSyncDiagnostics.Warn(nameof(ProjectSyncWorkspaceController), "publish_block_not_persisted", link, record,
                kind: "publish", failureClass: code, exception: persistException);
            ScheduleRetry(link, null);
        }
        RefreshRuntimesFor(link, code);
    }

    /// <summary>
    /// A link with no retry entry is due at once.
    /// </summary>
    private bool RetryDue(ProjectSyncCloudLink link)
    {
        lock (_sync)
        {
            var left = _retries.TryGetValue(link.ReplicaId, out var retry) ? retry.DueAt - DateTimeOffset.UtcNow : TimeSpan.Zero;
            if (left <= TimeSpan.Zero) return true;
            // A retry not yet due gets a wake for the time left: its own delay may end a little before DueAt by the wall clock.
            _ = DelayThenWakeAsync(left, _timers.Token);
            return false;
        }
    }

    /// <summary>
    /// Records the next retry for a link and schedules a wake at that time. Attempt starts at 0 and
    /// grows by one per call; the delay is a uniform random fraction of the ceiling, so attempt 2
    /// gives a ceiling of 8000 ms and a delay in [0, 8 s). A server-given retryAfter replaces the
    /// random delay. Nothing is scheduled while blocked.
    /// </summary>
    private void ScheduleRetry(ProjectSyncCloudLink link, TimeSpan? retryAfter)
    {
        if (IsBlocked) return;
        TimeSpan delay; CancellationToken timers;
        lock (_sync)
        {
            var attempt = _retries.TryGetValue(link.ReplicaId, out var current) ? current.Attempt + 1 : 0;
            // The exponent is clamped at 16; the minimum with MaximumBackoff keeps the ceiling at
            // or below 300 s.
            var ceiling = Math.Min(MaximumBackoff.TotalMilliseconds, BaseBackoff.TotalMilliseconds * Math.Pow(2, Math.Min(attempt, 16)));
            delay = retryAfter ?? TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * ceiling);
            _retries[link.ReplicaId] = new(attempt, DateTimeOffset.UtcNow + delay);
            timers = _timers.Token;
        }
        _ = DelayThenWakeAsync(delay, timers);
    }

    /// <summary>
    /// Wakes the worker after the delay; cancelling the timer token ends it silently.
    /// </summary>
    private async Task DelayThenWakeAsync(TimeSpan delay, CancellationToken timers)
    {
        try { await Task.Delay(delay, timers).ConfigureAwait(false); Wake(); } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Replaces the timer source under the lock and cancels the old one outside it, dropping
    /// pending delayed wakes and a pending resume. Becoming blocked clears all retries so backoff
    /// restarts afterwards. The active runtime is republished, and once unblocked a resume is
    /// scheduled after ResumeDelay.
    /// </summary>
    private void OnLiveOutputActivityChanged(object? sender, EventArgs args)
    {
        CancellationTokenSource previous; CancellationToken timers;
        DocumentRuntime? runtime;
        lock (_sync)
        {
            if (_isDisposed) return;
            previous = _timers; _timers = new(); timers = _timers.Token;
            if (IsBlocked) _retries.Clear();
        }
        previous.Cancel(); previous.Dispose();
        runtime = Active;
        if (runtime is not null) Publish(runtime);
        if (!IsBlocked) ResumeAfterRecordingAsync(timers);
    }

    /// <summary>
    /// Waits ResumeDelay, then checks again because recording may have started meanwhile; only then
    /// are graphs queued, the worker woken and status refreshed.
    /// </summary>
    private async Task ResumeAfterRecordingAsync(CancellationToken timers)
    {
        try { await Task.Delay(ResumeDelay, timers).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        if (IsBlocked) return;
        _graphs.Queue();
        Wake();
        ObserveBackground(RefreshStatusAsync(timers));
    }

    /// <summary>
    /// A prepared graph may make a save publishable.
    /// </summary>
    private void OnGraphPrepared(object? sender, EventArgs args) => Wake();
    private void OnGraphFailed(object? sender, EventArgs args) { if (Active is { } runtime) Publish(runtime); }

    /// <summary>
    /// Status, access, problems and probes all belong to the previous actor, so every runtime is
    /// reset before the active one is republished and the worker woken.
    /// </summary>
    private void OnActorIdentityChanged()
    {
        DocumentRuntime[] runtimes;
        lock (_sync) runtimes = [.. _runtimes.Values];
        foreach (var runtime in runtimes) runtime.Reset();
        ProjectSyncDiagnostics.Log(nameof(ProjectSyncWorkspaceController), "actor_changed", kind: "auth",
            failureClass: _actors.CurrentActor is null ? "signed_out" : "switched");
        if (Active is { } current) Publish(current);
        Wake();
    }

    private void OnCloudSignedIn(object? sender, EventArgs args) => Wake();
    private void OnLinksChanged(object? sender, EventArgs args) { if (Active is { } runtime) Publish(runtime); }
    /// <summary>
    /// After Dispose no count is added, so the stopped loop is not woken.
    /// </summary>
    private void Wake() { if (!_lifetime.IsCancellationRequested) _wake.Release(); }

    /// <summary>
    /// Applies a publish result to every runtime whose normalized path matches the link's path. A
    /// null problem clears any earlier one; status is replaced only when given. Only the active
    /// runtime's projection changes.
    /// </summary>
    private void RefreshRuntimesFor(ProjectSyncCloudLink link, string? problem, ProjectSyncCloudStatus? status = null)
    {
        DocumentRuntime[] runtimes;
        lock (_sync)
            runtimes = [.. _runtimes.Values.Where(runtime => runtime.Document.FilePath is { } path && string.Equals(ProjectSyncPersistenceValidation.NormalizeLocalPath(path), link.LocalPath, ProjectSyncPersistenceValidation.PathComparison()))];
        foreach (var runtime in runtimes)
        {
            runtime.Problem = problem;
            if (status is not null) runtime.Status = status;
            Publish(runtime);
        }
    }
}
