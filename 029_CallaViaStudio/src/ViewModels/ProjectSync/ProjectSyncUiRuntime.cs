/*
 * Connects a ProjectSyncWorkspaceController to a CloudSyncStatusViewModel. The constructor builds
 * the action bundle the view model invokes, seeds the view model from the controller's current
 * projection, and hooks workspace, document and live-output events. A background poll loop calls
 * RefreshStatusAsync every 30 seconds while the foreground is requested and live presentation
 * activity is not blocked. _refreshSync guards the flags and the single CancellationTokenSource
 * that owns the running loop. The static Run helpers turn controller outcomes and non-cancellation
 * exceptions into localized warnings, while OperationCanceledException is passed back to the
 * caller.
 */
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.Services.ProjectSync.Runtime;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.ViewModels.ProjectSync;

internal sealed class ProjectSyncUiRuntime : IDisposable
{
    /// <summary>
    /// Wait between polls; the first poll runs at once, or after 5 seconds when started by a
    /// live-output change.
    /// </summary>
    internal static readonly TimeSpan StatusRefreshInterval = TimeSpan.FromSeconds(30);
    private readonly CloudSyncRuntimeProjectionAdapter _adapter;
    private readonly ProjectSyncWorkspaceController _controller;
    private readonly PresentationWorkspace _workspace;
    private readonly IProjectSyncPollClock _pollClock;
    /// <summary>
    /// Set only when the live output source is the concrete hub; otherwise no activity events
    /// arrive and polling is never treated as blocked.
    /// </summary>
    private readonly ProjectLiveOutputStateHub? _liveOutputs;
    private readonly ICloudSyncUiDispatcher _dispatcher;
    /// <summary>
    /// Guards _foregroundRequested, _foregroundCancellation and _disposed, which are touched from
    /// callers, event handlers and the poll loop's finally block.
    /// </summary>
    private readonly object _refreshSync = new();
    private PresentationDocumentSession? _observedDocument;
    /// <summary>
    /// Non-null while a poll loop owns it; a new loop is started only when this is null, and a
    /// finishing loop clears it only if it still holds that loop's source.
    /// </summary>
    private CancellationTokenSource? _foregroundCancellation;
    private bool _foregroundRequested;
    private bool _disposed;

    internal ProjectSyncUiRuntime(
        ProjectSyncWorkspaceController controller,
        ICloudSyncUiDispatcher dispatcher,
        PresentationWorkspace workspace,
        IProjectArchiveOperations archiveOperations,
        IProjectLiveOutputStateSource liveOutputSource,
        ProjectSyncLinkInteraction linkInteraction,
        ProjectSyncCloudOpenInteraction cloudOpenInteraction,
        INotificationService notifications,
        IProjectSyncPollClock? pollClock = null)
    {
        ArgumentNullException.ThrowIfNull(controller);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(archiveOperations);
        ArgumentNullException.ThrowIfNull(liveOutputSource);
        ArgumentNullException.ThrowIfNull(linkInteraction);
        ArgumentNullException.ThrowIfNull(cloudOpenInteraction);
        ArgumentNullException.ThrowIfNull(notifications);
        _controller = controller;
        _workspace = workspace;
        _dispatcher = dispatcher;
        _pollClock = pollClock ?? new ProjectSyncSystemPollClock();
        // A type test rather than a required parameter, so any other IProjectLiveOutputStateSource
        // still works without activity blocking.
        _liveOutputs = liveOutputSource as ProjectLiveOutputStateHub;
        if (_liveOutputs is not null)
            _liveOutputs.ActivityChanged += OnLiveOutputActivityChanged;
        // Apply, link, conflict and review actions are lambdas that capture the constructor
        // arguments; sync now, unlink, open and refresh pass the collaborators' own methods
        // straight through.
        Actions = new ProjectSyncUiActions(
            controller.SyncNowAsync,
            cancellationToken =>
                RunApplyAsync(
                    controller,
                    workspace,
                    archiveOperations,
                    liveOutputSource,
                    notifications,
                    cancellationToken),
            cancellationToken =>
                RunLinkAsync(
                    controller,
                    workspace,
                    linkInteraction,
                    notifications,
                    cancellationToken),
            controller.UnlinkAsync,
            cloudOpenInteraction.OpenAsync,
            (choice, cancellationToken) =>
                RunResolveConflictAsync(
                    controller,
                    workspace,
                    archiveOperations,
                    liveOutputSource,
                    notifications,
                    choice,
                    cancellationToken),
            () => cloudOpenInteraction.CanOpen,
            controller.RefreshStatusAsync,
            SetForegroundActive,
            cancellationToken =>
                RunReviewAsync(
                    controller,
                    workspace,
                    archiveOperations,
                    liveOutputSource,
                    notifications,
                    publishLocal: true,
                    cancellationToken),
            cancellationToken =>
                RunReviewAsync(
                    controller,
                    workspace,
                    archiveOperations,
                    liveOutputSource,
                    notifications,
                    publishLocal: false,
                    cancellationToken));
        // Seeded from a converted snapshot of the current projection, because the adapter that
        // takes later updates is created only after this view model exists.
        ViewModel = new CloudSyncStatusViewModel(
            Actions,
            CloudSyncRuntimeProjectionAdapter.Convert(controller.Projection));
        _adapter = new CloudSyncRuntimeProjectionAdapter(
            controller,
            ViewModel,
            dispatcher,
            _liveOutputs);
        _workspace.ProjectSaved += OnProjectSavedAsync;
        _workspace.PropertyChanged += OnWorkspacePropertyChanged;
        // Initial call so the dirty flag reflects a document already open when the runtime is
        // constructed.
        ObserveActiveDocument();
    }

    internal ProjectSyncUiActions Actions { get; }
    internal CloudSyncStatusViewModel ViewModel { get; }

    /// <summary>
    /// Records the request under the lock and then re-evaluates the loop; no delay, so switching
    /// the foreground on polls immediately. Calls after Dispose are ignored.
    /// </summary>
    internal void SetForegroundActive(bool isActive)
    {
        lock (_refreshSync)
        {
            if (_disposed)
                return;
            _foregroundRequested = isActive;
        }

        UpdateForegroundRefresh(delayFirstRefresh: false);
    }

    /// <summary>
    /// Blocking may have started or ended; if polling resumes, the first refresh waits 5 seconds.
    /// </summary>
    private void OnLiveOutputActivityChanged(object? sender, EventArgs args)
    {
        UpdateForegroundRefresh(delayFirstRefresh: true);
    }

    /// <summary>
    /// Decides under the lock whether a loop should run: if foreground is requested and not
    /// blocked, a source is created only when none exists, otherwise the current source is detached
    /// for cancelling. Example: foreground on and hub idle with no source gives a new loop; a
    /// second identical call finds the source set and does nothing; the hub turning blocked
    /// detaches and cancels it.
    /// </summary>
    private void UpdateForegroundRefresh(bool delayFirstRefresh)
    {
        CancellationTokenSource? toCancel = null;
        CancellationTokenSource? answer = null;
        lock (_refreshSync)
        {
            if (_disposed)
                return;
            // Comparing with true treats a missing hub as not blocked.
            var blocked = _liveOutputs?.IsPresentationActivityBlocked == true;
            if (_foregroundRequested && !blocked)
            {
                if (_foregroundCancellation is null)
                    answer = _foregroundCancellation = new CancellationTokenSource();
            }
            else
            {
                toCancel = _foregroundCancellation;
                _foregroundCancellation = null;
            }
        }

        // Cancel can run registered callbacks synchronously, so it happens only after the lock is
        // released, as does starting the new loop.
        CancelForeground(toCancel);
        if (answer is not null)
            _ = RunForegroundRefreshAsync(answer, delayFirstRefresh);
    }

    /// <summary>
    /// ObjectDisposedException is ignored because the loop's finally block may already have
    /// disposed the detached source.
    /// </summary>
    private static void CancelForeground(CancellationTokenSource? cancellation)
    {
        if (cancellation is null) return;
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Runs an optional 5-second delay, then refreshes and waits StatusRefreshInterval in a loop
    /// until the owner's token is cancelled. A refresh failure does not stop polling; only
    /// cancellation of this token, or an error outside a refresh, ends the loop.
    /// </summary>
    private async Task RunForegroundRefreshAsync(
        CancellationTokenSource owner,
        bool delayFirstRefresh)
    {
        var cancellationToken = owner.Token;
        try
        {
            if (delayFirstRefresh)
            {
                await _pollClock.DelayAsync(TimeSpan.FromSeconds(5), cancellationToken)
                    .ConfigureAwait(false);
            }
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await _controller.RefreshStatusAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (
                    !cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception refreshException) when (
                    refreshException is not OperationCanceledException)
                {
                    DiagnosticsLogger.Error(nameof(ProjectSyncUiRuntime), refreshException);
                }
                // Throws once the token is cancelled, which leaves the loop through the outer
                // catch.
                await _pollClock.DelayAsync(StatusRefreshInterval, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            // Errors outside a refresh call, such as a delay that fails for another reason, are
            // logged and end this loop.
            DiagnosticsLogger.Error(nameof(ProjectSyncUiRuntime), exception);
            return;
        }
        finally
        {
            // The field is cleared only if it still holds this loop's source, so a newer source
            // created after this one was detached is kept; the owner is disposed whatever
            // happened.
            lock (_refreshSync)
            {
                if (ReferenceEquals(_foregroundCancellation, owner))
                    _foregroundCancellation = null;
                owner.Dispose();
            }
        }
    }

    /// <summary>
    /// Setting _disposed under the lock makes later foreground calls return early. Cancelling the
    /// current source lets its loop stop and dispose it; the unsubscriptions and disposals then run
    /// outside the lock.
    /// </summary>
    public void Dispose()
    {
        lock (_refreshSync)
        {
            if (_disposed)
                return;
            _disposed = true;
            _foregroundCancellation?.Cancel();
            _foregroundCancellation = null;
        }

        if (_liveOutputs is not null)
            _liveOutputs.ActivityChanged -= OnLiveOutputActivityChanged;
        _workspace.ProjectSaved -= OnProjectSavedAsync;
        _workspace.PropertyChanged -= OnWorkspacePropertyChanged;
        if (_observedDocument is not null)
            _observedDocument.PropertyChanged -= OnObservedDocumentPropertyChanged;
        _adapter.Dispose();
        ViewModel.Dispose();
    }

    /// <summary>
    /// Only a change of the active document needs a new subscription.
    /// </summary>
    private void OnWorkspacePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(PresentationWorkspace.ActiveDocument)) return;
        DispatchObserveActiveDocument();
    }

    /// <summary>
    /// Both a dirty-state change and a new saved version re-push the dirty flag to the view model.
    /// </summary>
    private void OnObservedDocumentPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(PresentationDocumentSession.IsDirty)
            or nameof(PresentationDocumentSession.SavedContentVersion))
            DispatchObserveActiveDocument();
    }

    /// <summary>
    /// Events can arrive on any thread; ObserveActiveDocument changes subscriptions and the view
    /// model, so it runs on the dispatcher, directly when already there and posted otherwise.
    /// </summary>
    private void DispatchObserveActiveDocument()
    {
        if (_dispatcher.CheckAccess())
            ObserveActiveDocument();
        else
            _dispatcher.Post(ObserveActiveDocument);
    }

    /// <summary>
    /// When the active document changes, the handler moves from the old document to the new one, so
    /// at most one document is observed. The dirty flag is pushed on every call, as null when no
    /// document is active.
    /// </summary>
    private void ObserveActiveDocument()
    {
        // A call posted before Dispose may run after it, so this check keeps it from
        // resubscribing.
        if (_disposed) return;
        var active = _workspace.ActiveDocument;
        if (!ReferenceEquals(active, _observedDocument))
        {
            if (_observedDocument is not null)
                _observedDocument.PropertyChanged -= OnObservedDocumentPropertyChanged;
            _observedDocument = active;
            if (active is not null)
                active.PropertyChanged += OnObservedDocumentPropertyChanged;
        }
        ViewModel.SetCurrentDocumentDirty(active?.IsDirty);
    }

    /// <summary>
    /// Forwards the save result to the controller unless disposed; Volatile.Read sees a _disposed
    /// flag set on another thread. The work is synchronous, so a completed ValueTask is returned.
    /// </summary>
    private ValueTask OnProjectSavedAsync(object? sender, ProjectSavedEventArgs args)
    {
        if (!Volatile.Read(ref _disposed))
            _controller.NotifyDocumentSaved(args.Result);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Runs the controller's apply and reports any outcome other than completion as a warning.
    /// Cancellation is rethrown to the caller; any other exception is logged and shown as the
    /// generic not-completed warning.
    /// </summary>
    internal static async Task RunApplyAsync(
        ProjectSyncWorkspaceController controller,
        PresentationWorkspace workspace,
        IProjectArchiveOperations archiveOperations,
        IProjectLiveOutputStateSource liveOutputSource,
        INotificationService notifications,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var outcome = await controller.ApplyAsync(
                workspace,
                archiveOperations,
                liveOutputSource,
                cancellationToken);
            ShowApplyOutcome(notifications, outcome);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(ProjectSyncUiRuntime), exception);
            ShowApplyWarning(notifications, "ProjectSync_Apply_NotCompleted");
        }
    }

    /// <summary>
    /// Shared by both review actions: publishLocal is true for ReviewPublishAsync and false for
    /// ReviewApplyAsync. Outcomes and errors are handled as in RunApplyAsync, but there is no
    /// up-front cancellation check.
    /// </summary>
    private static async Task RunReviewAsync(
        ProjectSyncWorkspaceController controller,
        PresentationWorkspace workspace,
        IProjectArchiveOperations archiveOperations,
        IProjectLiveOutputStateSource liveOutputSource,
        INotificationService notifications,
        bool publishLocal,
        CancellationToken cancellationToken)
    {
        try
        {
            var outcome = await controller.ReviewLocalFileAsync(
                publishLocal,
                workspace,
                archiveOperations,
                liveOutputSource,
                cancellationToken);
            ShowApplyOutcome(notifications, outcome);
        }
        catch (OperationCanceledException)
        { throw; }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(ProjectSyncUiRuntime), exception);
            ShowApplyWarning(notifications, "ProjectSync_Apply_NotCompleted");
        }
    }

    /// <summary>
    /// A completed outcome shows nothing. Blocked, rejected and failed outcomes map to their own
    /// message keys, and any other outcome type gets the generic key.
    /// </summary>
    internal static void ShowApplyOutcome(
        INotificationService notifications,
        ProjectSyncWorkspaceApplyOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        if (outcome is ProjectSyncWorkspaceApplyCompleted)
            return;
        var messageKey = outcome switch
        {
            ProjectSyncWorkspaceApplyBlocked blocked
                => GetApplyBlockedMessageKey(blocked.Snapshot),
            ProjectSyncWorkspaceApplyRejected rejected
                => GetApplyFailureMessageKey(rejected.ReasonCode),
            ProjectSyncWorkspaceApplyFailed failed
                => GetApplyFailureMessageKey(failed.ProblemCode),
            _ => "ProjectSync_Apply_NotCompleted",
        };
        ShowApplyWarning(notifications, messageKey);
    }

    /// <summary>
    /// Dirty wins over LiveOutput wherever they appear in the list; otherwise only the first
    /// block's kind is used, and an empty list gives the generic key. Example: [Saving, Dirty]
    /// yields Dirty, while [Loading, Saving] yields Loading.
    /// </summary>
    private static string GetApplyBlockedMessageKey(ProjectMutationSnapshot snapshot)
    {
        if (snapshot.Blocks.Any(block => block.Kind == ProjectMutationBlockKind.Dirty))
            return "ProjectSync_Apply_Dirty";
        if (snapshot.Blocks.Any(block => block.Kind == ProjectMutationBlockKind.LiveOutput))
            return "ProjectSync_Apply_LiveOutput";
        return snapshot.Blocks.FirstOrDefault()?.Kind switch
        {
            ProjectMutationBlockKind.Saving => "ProjectSync_Apply_Saving",
            ProjectMutationBlockKind.Loading => "ProjectSync_Apply_Loading",
            ProjectMutationBlockKind.Closing => "ProjectSync_Apply_Closing",
            ProjectMutationBlockKind.MutationLeaseHeld => "ProjectSync_Link_OperationBusy",
            _ => "ProjectSync_Apply_NotCompleted",
        };
    }

    /// <summary>
    /// Maps controller reason and problem codes to localization keys; any unlisted code falls back
    /// to the generic not-completed message.
    /// </summary>
    private static string GetApplyFailureMessageKey(string code) => code switch
    {
        "no_active_binding" => "ProjectSync_Apply_NoBinding",
        "operation_in_progress" => "ProjectSync_Link_OperationBusy",
        "recovery_required" => "ProjectSync_Apply_RecoveryRequired",
        "binding_fenced" => "ProjectSync_Apply_BindingChanged",
        "head_changed" => "ProjectSync_Apply_HeadChanged",
        "local_version_changed" => "ProjectSync_Apply_LocalVersionChanged",
        "identity_changed" => "ProjectSync_Link_IdentityRequired",
        "local_changed" => "ProjectSync_Apply_Dirty",
        "local_pending" => "ProjectSync_Problem_local_pending",
        "format_unsupported" => "ProjectSync_Problem_format_unsupported",
        "cloud_sign_in_required" => "ProjectSync_Problem_cloud_sign_in_required",
        "primary_cloud_unavailable" => "ProjectSync_Problem_primary_cloud_unavailable",
        _ => "ProjectSync_Apply_NotCompleted",
    };

    /// <summary>
    /// The title is always the apply not-completed title; only the body depends on the key.
    /// </summary>
    private static void ShowApplyWarning(INotificationService notifications, string messageKey)
    {
        notifications.ShowWarning(
            LocalizationManager.Instance.Get("ProjectSync_Apply_NotCompletedTitle"),
            LocalizationManager.Instance.Get(messageKey));
    }

    /// <summary>
    /// Needs an active document, asks the user to choose a publish target titled after it, and then
    /// hands the selection to the controller. A null selection means the user backed out, so no
    /// message is shown. Cancellation is rethrown to the caller, and other errors are logged and
    /// shown as the generic link failure.
    /// </summary>
    internal static async Task RunLinkAsync(
        ProjectSyncWorkspaceController controller,
        PresentationWorkspace workspace,
        ProjectSyncLinkInteraction linkInteraction,
        INotificationService notifications,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var document = workspace.ActiveDocument;
            if (document is null)
            {
                // No active document is reported with the same local_changed message as a document
                // switch.
                ShowLinkFailure(notifications, "local_changed");
                return;
            }

            var selection = await linkInteraction.ChoosePublishNewAsync(
                document.Title,
                cancellationToken);
            if (selection is null)
                return;
            // The active document can change while the chooser is open, so the selection is
            // applied only if the same document is still active.
            if (!ReferenceEquals(workspace.ActiveDocument, document))
            {
                ShowLinkFailure(notifications, "local_changed");
                return;
            }

            // On a false result the reason is read from the projection's problem code; a null code
            // falls back to the generic link message.
            if (!await controller.RunUnboundSelectionAsync(selection, cancellationToken))
                ShowLinkFailure(notifications, controller.Projection.Problem?.Code);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(ProjectSyncUiRuntime), exception);
            ShowLinkFailure(notifications);
        }
    }

    /// <summary>
    /// Maps the UI choice onto a slot choice before calling the controller. An unknown choice
    /// throws ArgumentOutOfRangeException, which the general catch logs and reports as a conflict
    /// failure.
    /// </summary>
    internal static async Task RunResolveConflictAsync(
        ProjectSyncWorkspaceController controller,
        PresentationWorkspace workspace,
        IProjectArchiveOperations archiveOperations,
        IProjectLiveOutputStateSource liveOutputSource,
        INotificationService notifications,
        CloudSyncConflictChoice choice,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var outcome = await controller.ResolveConflictAsync(
                workspace,
                archiveOperations,
                liveOutputSource,
                choice switch
                {
                    CloudSyncConflictChoice.SlotOne => ProjectSyncConflictSlotChoice.SlotOne,
                    CloudSyncConflictChoice.SlotTwo => ProjectSyncConflictSlotChoice.SlotTwo,
                    _ => throw new ArgumentOutOfRangeException(nameof(choice)),
                },
                cancellationToken);
            if (outcome is ProjectSyncWorkspaceApplyCompleted)
                return;
            // For these two rejection codes the projection decides the message: if there is no
            // problem and the state is Synced or RemoteAvailable, an info notice is shown,
            // otherwise a conflict failure. All other non-completed outcomes go through
            // ShowApplyOutcome.
            if (outcome is ProjectSyncWorkspaceApplyRejected
                {
                    ReasonCode: "resolve_not_completed" or "no_active_binding"
                })
            {
                var projection = controller.Projection;
                if (projection.Problem is null
                    && projection.State is ProjectSyncUiState.Synced or ProjectSyncUiState.RemoteAvailable)
                    notifications.ShowInfo(
                        LocalizationManager.Instance.Get("ProjectSync_Conflict_StateUpdatedTitle"),
                        LocalizationManager.Instance.Get("ProjectSync_Conflict_StateUpdated"));
                else
                    ShowConflictFailure(notifications, projection.Problem?.Code);
                return;
            }
            ShowApplyOutcome(notifications, outcome);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(ProjectSyncUiRuntime), exception);
            ShowConflictFailure(notifications);
        }
    }

    /// <summary>
    /// Only two codes get specific text; null or any other code gives the generic conflict message.
    /// </summary>
    private static void ShowConflictFailure(INotificationService notifications, string? code = null)
    {
        var messageKey = code switch
        {
            "identity_changed" => "ProjectSync_Link_IdentityRequired",
            "operation_in_progress" => "ProjectSync_Link_OperationBusy",
            _ => "ProjectSync_Conflict_NotCompleted",
        };
        notifications.ShowWarning(
            LocalizationManager.Instance.Get("ProjectSync_Conflict_NotCompletedTitle"),
            LocalizationManager.Instance.Get(messageKey));
    }

    /// <summary>
    /// Like ShowConflictFailure, but it also maps local_changed and uses the link failure title.
    /// </summary>
    private static void ShowLinkFailure(INotificationService notifications, string? code = null)
    {
        var messageKey = code switch
        {
            "identity_changed" => "ProjectSync_Link_IdentityRequired",
            "local_changed" => "ProjectSync_Link_LocalChanged",
            "operation_in_progress" => "ProjectSync_Link_OperationBusy",
            _ => "ProjectSync_Link_NotCompleted",
        };
        notifications.ShowWarning(
            LocalizationManager.Instance.Get("ProjectSync_Link_FailedTitle"),
            LocalizationManager.Instance.Get(messageKey));
    }
}
