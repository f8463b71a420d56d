using System.Windows.Input;
using Avalonia.Threading;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.ProjectSync.Runtime;

namespace CallaVia.Studio.ViewModels.ProjectSync;

/// <summary>
/// Represents the user-visible Cloud synchronization state in the shared multi-window application workspace.
/// </summary>
/// <remarks>
/// Staleness rule: projections may arrive from a background thread. All mutations occur on the
/// Avalonia UI thread and ignore projections older than the currently applied projection.
/// </remarks>
public sealed class CloudSyncStatusViewModel : BaseViewModel, IDisposable
{
    private readonly ProjectSyncUiActions _actions;
    private readonly AsyncCommand _syncNowCommand;
    private readonly AsyncCommand _applyCommand;
    private readonly AsyncCommand _linkCommand;
    private readonly AsyncCommand _unlinkCommand;
    private readonly AsyncCommand _openOtherCommand;
    private readonly AsyncCommand _reviewPublishCommand;
    private readonly AsyncCommand _reviewApplyCommand;
    private readonly AsyncCommand _resolveSlotOneCommand;
    private readonly AsyncCommand _resolveSlotTwoCommand;
    private readonly Command _openConflictCommand;
    private readonly Command _postponeConflictCommand;
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private CloudSyncStatusProjection _projection;
    private string? _postponedConflictKey;
    private bool? _currentDocumentDirty;
    private bool _disposed;

    /// <summary>
    /// Creates a disconnected status with no presentation actions.
    /// </summary>
    public CloudSyncStatusViewModel()
        : this(ProjectSyncUiActions.None, CloudSyncStatusProjection.ProductionDefault)
    {
    }

    /// <summary>
    /// Creates a status whose commands are backed by the supplied actions.
    /// </summary>
    /// <param name="actions">Command-boundary actions for this window's active workspace.</param>
    /// <param name="initialProjection">Initial actual state; disconnected windows may pass
    /// <see cref="CloudSyncStatusProjection.ProductionDefault"/>.</param>
    public CloudSyncStatusViewModel(ProjectSyncUiActions actions, CloudSyncStatusProjection initialProjection)
    {
        // A window with no backing actions passes ProjectSyncUiActions.None, never null. Each Can*
        // property then reports false through its null action check.
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
        _projection = initialProjection ?? throw new ArgumentNullException(nameof(initialProjection));

        _syncNowCommand = new AsyncCommand(
            () => ExecuteActionAsync("SyncNow", _actions.SyncNowAsync),
            () => CanSyncNow);
        _applyCommand = new AsyncCommand(
            () => ExecuteActionAsync("Apply", _actions.ApplyAsync),
            () => CanApply);
        _linkCommand = new AsyncCommand(
            () => ExecuteActionAsync("Link", _actions.LinkAsync),
            () => CanLink);
        _unlinkCommand = new AsyncCommand(
            () => ExecuteActionAsync("Unlink", _actions.UnlinkAsync),
            () => CanUnlink);
        _openOtherCommand = new AsyncCommand(
            () => ExecuteActionAsync("OpenOther", _actions.OpenOtherAsync),
            () => CanOpenOther);
        _reviewPublishCommand = new AsyncCommand(
            () => ExecuteActionAsync("ReviewPublish", _actions.ReviewPublishAsync),
            () => CanReviewLocalFile);
        _reviewApplyCommand = new AsyncCommand(
            () => ExecuteActionAsync("ReviewApply", _actions.ReviewApplyAsync),
            () => CanReviewLocalFile);
        // Both slots share CanResolveConflict, and ExecuteResolveAsync checks it again at run
        // time. A command invoked after the state left Conflict therefore does nothing.
        _resolveSlotOneCommand = new AsyncCommand(
            () => ExecuteResolveAsync(CloudSyncConflictChoice.SlotOne),
            () => CanResolveConflict);
        _resolveSlotTwoCommand = new AsyncCommand(
            () => ExecuteResolveAsync(CloudSyncConflictChoice.SlotTwo),
            () => CanResolveConflict);
        // These two plain commands depend on IsConflict and the dialog flag. They are refreshed
        // from RaiseProjectionChanged and the IsConflictDialogOpen setter rather than with the
        // async commands.
        _openConflictCommand = new Command(OpenConflict, () => IsConflict);
        _postponeConflictCommand = new Command(PostponeConflict, () => IsConflictDialogOpen);

        // Localized text is cached by bindings, so a culture switch must re-raise every text
        // property. The handler is removed in Dispose.
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
        // A projection that starts in conflict opens the dialog immediately. Passing null as the
        // previous key counts any conflict key as new.
        OpenNewConflictIfRequired(previousConflictKey: null);
    }

    /// <summary>Gets the immutable workspace projection currently displayed by this adapter.</summary>
    public CloudSyncStatusProjection Projection => _projection;

    internal async Task RefreshStatusAsync(CancellationToken cancellationToken)
    {
        // A caller's cancellation throws even after disposal or when no refresh action exists,
        // instead of returning quietly.
        cancellationToken.ThrowIfCancellationRequested();
        // Refresh is optional. With no action supplied, or after disposal, the call completes
        // without work.
        if (_disposed || _actions.RefreshStatusAsync is not { } refreshStatusAsync)
        {
            return;
        }

        // The refresh stops when either the caller cancels or this view model is disposed.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCancellation.Token);
        // ConfigureAwait(true) resumes on the captured context, so a caller on the UI thread
        // continues there.
        await refreshStatusAsync(linkedCancellation.Token).ConfigureAwait(true);
    }

    internal void SetForegroundActive(bool isActive)
    {
        if (!_disposed)
        {
            _actions.SetForegroundActive?.Invoke(isActive);
        }
    }

    /// <summary>Gets the durable visual state.</summary>
    public CloudSyncVisualState State => _projection.State;

    /// <summary>Gets the localized state label.</summary>
    public string StatusText => Localize(IsReadOnlyPending ? "ProjectSync_State_ReadOnly" : GetStatusResourceKey(State));

    /// <summary>Gets whether the current projection reports view-only access.</summary>
    public bool IsReadOnly => _projection.IsReadOnly;

    /// <summary>
    /// A view-only project with pending local changes replaces the normal status and description
    /// texts with the read-only variants.
    /// </summary>
    private bool IsReadOnlyPending => IsReadOnly && IsLocalPending;

    /// <summary>Gets whether the shell has supplied local document dirty truth.</summary>
    public bool HasCurrentDocumentSaveStatus => _currentDocumentDirty is not null;

    /// <summary>Gets the independent local Edit/PendingChanges/Saved status for the current document.</summary>
    public string CurrentDocumentSaveStatusText => _currentDocumentDirty switch
    {
        true => Localize("ProjectSync_Local_Dirty"),
        false when (IsLocalPending || IsSyncing) && !IsReadOnly => Localize("ProjectSync_Local_SavedPending"),
        false => Localize("ProjectSync_Local_Saved"),
        _ => string.Empty
    };

    /// <summary>Gets whether the Cloud access display axis is applicable.</summary>
    public bool HasCloudAccessStatus => State != CloudSyncVisualState.Unlinked;

    /// <summary>Gets the localized access label: unverified, view only, or edit.</summary>
    public string CloudAccessStatusText => !_projection.AccessVersion.HasValue
        ? Localize("ProjectSync_Access_Unverified")
        : IsReadOnly ? Localize("ProjectSync_Access_ViewOnly") : Localize("ProjectSync_Access_Edit");

    /// <summary>
    /// null means the shell has no dirty information, which hides the save status and yields an
    /// empty text. Equal values return early so bindings are not raised for no change.
    /// </summary>
    internal void SetCurrentDocumentDirty(bool? isDirty)
    {
        if (_currentDocumentDirty == isDirty)
        {
            return;
        }

        _currentDocumentDirty = isDirty;
        OnPropertyChanged(nameof(HasCurrentDocumentSaveStatus));
        OnPropertyChanged(nameof(CurrentDocumentSaveStatusText));
    }

    /// <summary>
    /// Gets the localized state description.
    /// </summary>
    public string StatusDescription => Localize(
        IsSyncing ? "ProjectSync_Operation_Busy" :
        IsReadOnlyPending ? "ProjectSync_Problem_read_only" : GetDescriptionResourceKey(State));

    /// <summary>Gets accessible text that includes current status and detail.</summary>
    public string AccessibleStatusText => $"{Localize("ProjectSync_AccessiblePrefix")}: {StatusText}. {DetailText}";

    /// <summary>Gets detail text, using localized description when no actionable problem code is present.</summary>
    public string DetailText => !IsSyncing && !string.IsNullOrWhiteSpace(_projection.ProblemCode)
        ? ProjectSyncProblemCodes.Localize(_projection.ProblemCode)
        : StatusDescription;

    /// <summary>Gets the authoritative head from the projection or its conflict payload.</summary>
    public CloudSyncRevisionViewModel? AuthoritativeHead => _projection.AuthoritativeHead ?? _projection.Conflict?.AuthoritativeHead;

    /// <summary>Gets the optional conflict payload.</summary>
    public CloudSyncConflictProjection? Conflict => _projection.Conflict;

    /// <summary>Gets whether display text can show an authoritative revision.</summary>
    public bool HasAuthoritativeHead => AuthoritativeHead is not null;

    /// <summary>Gets whether the document is unlinked.</summary>
    public bool IsUnlinked => State == CloudSyncVisualState.Unlinked;

    /// <summary>Gets whether status is being checked.</summary>
    public bool IsChecking => State == CloudSyncVisualState.Checking;

    /// <summary>Gets whether local work is synchronized.</summary>
    public bool IsSynced => State == CloudSyncVisualState.Synced;

    /// <summary>Gets whether local changes await upload/publication.</summary>
    public bool IsLocalPending => State == CloudSyncVisualState.LocalPending;

    /// <summary>Gets whether a synchronization operation is in progress.</summary>
    public bool IsSyncing => State == CloudSyncVisualState.Syncing;

    /// <summary>Gets whether a remote revision is available.</summary>
    public bool IsRemoteAvailable => State == CloudSyncVisualState.RemoteAvailable;

    /// <summary>Gets whether unresolved conflict state is current.</summary>
    public bool IsConflict => State == CloudSyncVisualState.Conflict;

    /// <summary>Gets whether work is offline.</summary>
    public bool IsOffline => State == CloudSyncVisualState.Offline;

    /// <summary>Gets whether a synchronization error is current.</summary>
    public bool IsError => State == CloudSyncVisualState.Error;

    /// <summary>Gets whether payload work is paused but account ownership remains current.</summary>
    public bool IsPausedLiveOutput => State == CloudSyncVisualState.PausedLiveOutput;

    /// <summary>Gets whether the cloud owner deliberately removed this local project.</summary>
    public bool IsDetached => State == CloudSyncVisualState.Detached;

    /// <summary>Gets whether a check or synchronization is currently in flight.</summary>
    public bool IsBusy => IsChecking || IsSyncing;

    /// <summary>Gets whether the visible state is healthy.</summary>
    public bool IsHealthy => IsSynced;

    /// <summary>Gets whether a state should be immediately brought to the user's attention.</summary>
    public bool IsAttentionRequired => IsLocalPending || IsRemoteAvailable || IsConflict || IsPausedLiveOutput;

    /// <summary>Gets whether the display state is unavailable rather than merely checking.</summary>
    public bool IsUnavailable => IsOffline || IsError || IsDetached;

    /// <summary>
    /// Gets whether presentation requests a notification-bar conflict alert.
    /// </summary>
    public bool IsConflictBannerVisible => IsConflict;

    /// <summary>Gets whether the shell must prompt before quitting.</summary>
    public bool ShouldWarnOnClose => _projection.ShouldWarnOnClose;

    /// <summary>Gets whether the workspace-wide dialog overlay is visible.</summary>
    public bool IsConflictDialogOpen
    {
        get;
        private set
        {
            if (SetProperty(ref field, value))
            {
                // Postpone is only executable while the dialog is open, so its availability must
                // follow every change of this flag.
                _postponeConflictCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>Gets whether command presentation is applicable; adapters still enforce mutation leases.</summary>
    public bool CanSyncNow => _projection.Capabilities.CanSyncNow && _actions.SyncNowAsync is not null;

    /// <summary>Gets whether applying a fetched cloud revision is applicable.</summary>
    public bool CanApply => _projection.Capabilities.CanApply && _actions.ApplyAsync is not null
        && !IsSynced && !IsLocalPending;

    /// <summary>Gets whether the apply action should be shown.</summary>
    public bool IsApplyVisible => _actions.ApplyAsync is not null
        && (CanApply || IsSynced || IsLocalPending);

    /// <summary>Gets whether linking is applicable.</summary>
    public bool CanLink => _projection.Capabilities.CanLink && _actions.LinkAsync is not null;

    /// <summary>Gets whether unlinking is applicable.</summary>
    public bool CanUnlink => _projection.Capabilities.CanUnlink && _actions.UnlinkAsync is not null;

    /// <summary>Gets whether opening the cloud browser target is applicable and the action is present.</summary>
    public bool CanOpenOther => _actions.OpenOtherAsync is not null && (_actions.CanOpenOther?.Invoke() ?? false);

    /// <summary>Gets whether a specific conflict choice can currently be resolved.</summary>
    public bool CanResolveConflict => IsConflict && _projection.Capabilities.CanResolveConflict
        && _actions.ResolveConflictAsync is not null;

    /// <summary>Gets whether a diverged local document lineage can run diagnostic review.</summary>
    public bool CanReviewLocalFile => _projection.ProblemCode == "local_changed"
        && !IsReadOnly && !IsLocalPending && !IsSyncing
        && _actions.ReviewPublishAsync is not null && _actions.ReviewApplyAsync is not null;

    /// <summary>Gets whether the presentation should show the compact current-workspace action stack.</summary>
    public bool HasCurrentPresentationActions => CanSyncNow || IsApplyVisible || CanLink
        || IsConflict || CanReviewLocalFile;

    /// <summary>Command that runs a sync attempt.</summary>
    public ICommand SyncNowCommand => _syncNowCommand;

    /// <summary>Command that applies the fetched cloud head.</summary>
    public ICommand ApplyCommand => _applyCommand;

    /// <summary>Command that links an unlinked local document.</summary>
    public ICommand LinkCommand => _linkCommand;

    /// <summary>Command that removes the current local link.</summary>
    public ICommand UnlinkCommand => _unlinkCommand;

    /// <summary>Command that requests the cloud-document browser.</summary>
    public ICommand OpenOtherCommand => _openOtherCommand;

    /// <summary>Command that runs the publish review.</summary>
    public ICommand ReviewPublishCommand => _reviewPublishCommand;

    /// <summary>Command that runs the apply review.</summary>
    public ICommand ReviewApplyCommand => _reviewApplyCommand;

    /// <summary>Command that resolves using the first conflict slot.</summary>
    public ICommand ResolveSlotOneCommand => _resolveSlotOneCommand;

    /// <summary>Command that resolves using the second conflict slot.</summary>
    public ICommand ResolveSlotTwoCommand => _resolveSlotTwoCommand;

    /// <summary>Command that opens the conflict dialog.</summary>
    public ICommand OpenConflictCommand => _openConflictCommand;

    /// <summary>Command that dismisses the dialog until the conflict revision changes.</summary>
    public ICommand PostponeConflictCommand => _postponeConflictCommand;

    /// <summary>Applies an immutable projection.</summary>
    /// <param name="projection">The new state and matching command availability.</param>
    /// <remarks>
    /// Safe to call from any thread; application happens on the UI thread. Stale projections are ignored.
    /// </remarks>
    public void ApplyProjection(CloudSyncStatusProjection projection)
    {
        ArgumentNullException.ThrowIfNull(projection);
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Posting re-enters this method on the UI thread, so the disposal and staleness checks
            // run there. Projections posted out of order are still filtered by Sequence.
            Dispatcher.UIThread.Post(() => ApplyProjection(projection));
            return;
        }

        ApplyProjectionCore(projection);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // This runs before _disposed is set because SetForegroundActive does nothing once
        // disposed. Swapping the two lines would leave the actions believing this window is still
        // in the foreground.
        SetForegroundActive(false);
        _disposed = true;
        // Cancelling the lifetime token reaches in-flight command actions and any
        // RefreshStatusAsync call through its linked source. The culture handler is detached
        // before the source is disposed.
        _lifetimeCancellation.Cancel();
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        // Disposal comes last. Later command executions would take a token from a disposed source,
        // so callers stop invoking commands after Dispose.
        _lifetimeCancellation.Dispose();
    }

    private void ApplyProjectionCore(CloudSyncStatusProjection projection)
    {
        if (_disposed)
        {
            return;
        }

        // Only strictly older sequences are dropped. An equal sequence is applied, so the same
        // projection can be reapplied and refreshes every bound property.
        if (projection.Sequence < _projection.Sequence)
        {
            return;
        }

        // The key is captured before the swap so OpenNewConflictIfRequired can tell a new conflict
        // from the one already shown.
        var previousConflictKey = _projection.Conflict?.ConflictKey;
        _projection = projection;
        RaiseProjectionChanged();
        // Command availability is raised after the projection notifications, and the dialog
        // decision comes last. A conflict-opened dialog therefore sees command states that already
        // match the new projection.
        RaiseCommandAvailabilityChanged();
        OpenNewConflictIfRequired(previousConflictKey);
    }

    private void RaiseProjectionChanged()
    {
        OnPropertyChanged(nameof(Projection));
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(IsReadOnly));
        // The save text depends on State and read-only access, not just the dirty flag, so
        // projection changes must raise it too.
        OnPropertyChanged(nameof(CurrentDocumentSaveStatusText));
        OnPropertyChanged(nameof(HasCloudAccessStatus));
        OnPropertyChanged(nameof(CloudAccessStatusText));
        OnPropertyChanged(nameof(StatusDescription));
        OnPropertyChanged(nameof(AccessibleStatusText));
        OnPropertyChanged(nameof(DetailText));
        OnPropertyChanged(nameof(AuthoritativeHead));
        OnPropertyChanged(nameof(Conflict));
        OnPropertyChanged(nameof(HasAuthoritativeHead));
        OnPropertyChanged(nameof(IsUnlinked));
        OnPropertyChanged(nameof(IsChecking));
        OnPropertyChanged(nameof(IsSynced));
        OnPropertyChanged(nameof(IsLocalPending));
        OnPropertyChanged(nameof(IsSyncing));
        OnPropertyChanged(nameof(IsRemoteAvailable));
        OnPropertyChanged(nameof(IsConflict));
        OnPropertyChanged(nameof(IsOffline));
        OnPropertyChanged(nameof(IsError));
        OnPropertyChanged(nameof(IsPausedLiveOutput));
        OnPropertyChanged(nameof(IsDetached));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(IsHealthy));
        OnPropertyChanged(nameof(IsAttentionRequired));
        OnPropertyChanged(nameof(IsUnavailable));
        OnPropertyChanged(nameof(IsConflictBannerVisible));
        OnPropertyChanged(nameof(ShouldWarnOnClose));
        // Open-conflict availability depends only on IsConflict, which every projection can
        // change.
        _openConflictCommand.RaiseCanExecuteChanged();
    }

    private void RaiseCommandAvailabilityChanged()
    {
        OnPropertyChanged(nameof(CanSyncNow));
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(IsApplyVisible));
        OnPropertyChanged(nameof(CanLink));
        OnPropertyChanged(nameof(CanUnlink));
        OnPropertyChanged(nameof(CanOpenOther));
        OnPropertyChanged(nameof(CanResolveConflict));
        OnPropertyChanged(nameof(CanReviewLocalFile));
        OnPropertyChanged(nameof(HasCurrentPresentationActions));
        _syncNowCommand.RaiseCanExecuteChanged();
        _applyCommand.RaiseCanExecuteChanged();
        _linkCommand.RaiseCanExecuteChanged();
        _unlinkCommand.RaiseCanExecuteChanged();
        _openOtherCommand.RaiseCanExecuteChanged();
        _reviewPublishCommand.RaiseCanExecuteChanged();
        _reviewApplyCommand.RaiseCanExecuteChanged();
        _resolveSlotOneCommand.RaiseCanExecuteChanged();
        _resolveSlotTwoCommand.RaiseCanExecuteChanged();
    }

    private void OpenNewConflictIfRequired(string? previousConflictKey)
    {
        var conflictKey = Conflict?.ConflictKey;
        // Leaving conflict, or a conflict without a key, clears the postponement. A later conflict
        // with the same key will open the dialog again.
        if (!IsConflict || conflictKey is null)
        {
            _postponedConflictKey = null;
            IsConflictDialogOpen = false;
            return;
        }

        // The dialog stays closed only when the key matches both the previously applied conflict
        // and the postponed key. A new key, or any reapplied projection for a conflict that was
        // never postponed, opens the dialog again.
        if (!string.Equals(conflictKey, previousConflictKey, StringComparison.Ordinal)
            || !string.Equals(conflictKey, _postponedConflictKey, StringComparison.Ordinal))
        {
            IsConflictDialogOpen = true;
        }
    }

    private void OpenConflict()
    {
        // The command can be invoked even when its availability is stale, so the state is checked
        // again here.
        if (!IsConflict)
        {
            return;
        }

        // An explicit open clears the postponement, so the next projection with the same key will
        // not count as postponed.
        _postponedConflictKey = null;
        IsConflictDialogOpen = true;
    }

    private void PostponeConflict()
    {
        // Remembering the key keeps the dialog closed for later projections of this same conflict
        // until the key changes.
        _postponedConflictKey = Conflict?.ConflictKey;
        IsConflictDialogOpen = false;
    }

    private async Task ExecuteActionAsync(string actionName, Func<CancellationToken, Task>? action)
    {
        if (action is null)
        {
            return;
        }

        // The lifetime token lets Dispose cancel a running action. The actionName is not used by
        // this method.
        await action(_lifetimeCancellation.Token).ConfigureAwait(true);
    }

    private async Task ExecuteResolveAsync(CloudSyncConflictChoice choice)
    {
        // The checks are repeated because the projection may have changed between CanExecute and
        // execution.
        if (!CanResolveConflict || _actions.ResolveConflictAsync is not { } resolve)
        {
            return;
        }

        await resolve(choice, _lifetimeCancellation.Token).ConfigureAwait(true);
    }

    private void OnCultureChanged()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CurrentDocumentSaveStatusText));
        OnPropertyChanged(nameof(CloudAccessStatusText));
        OnPropertyChanged(nameof(StatusDescription));
        OnPropertyChanged(nameof(AccessibleStatusText));
        OnPropertyChanged(nameof(DetailText));
        // Conflict is raised so templates that localize conflict details re-read them after a
        // culture switch.
        OnPropertyChanged(nameof(Conflict));
    }

    private static string Localize(string resourceKey) => LocalizationManager.Instance.Get(resourceKey);

    /// <summary>
    /// An undefined enum value throws here instead of showing an empty label. Adding a state
    /// requires a case in both key maps.
    /// </summary>
    private static string GetStatusResourceKey(CloudSyncVisualState state) => state switch
    {
        CloudSyncVisualState.Unlinked => "ProjectSync_State_Unlinked",
        CloudSyncVisualState.Checking => "ProjectSync_State_Checking",
        CloudSyncVisualState.Synced => "ProjectSync_State_Synced",
        CloudSyncVisualState.LocalPending => "ProjectSync_State_LocalPending",
        CloudSyncVisualState.Syncing => "ProjectSync_State_Syncing",
        CloudSyncVisualState.RemoteAvailable => "ProjectSync_State_RemoteAvailable",
        CloudSyncVisualState.Conflict => "ProjectSync_State_Conflict",
        CloudSyncVisualState.Offline => "ProjectSync_State_Offline",
        CloudSyncVisualState.Error => "ProjectSync_State_Error",
        CloudSyncVisualState.PausedLiveOutput => "ProjectSync_State_PausedLiveOutput",
        CloudSyncVisualState.Detached => "ProjectSync_State_Detached",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
    };

    /// <summary>
    /// This map must be kept in step with GetStatusResourceKey, with one case for every
    /// CloudSyncVisualState.
    /// </summary>
    private static string GetDescriptionResourceKey(CloudSyncVisualState state) => state switch
    {
        CloudSyncVisualState.Unlinked => "ProjectSync_Description_Unlinked",
        CloudSyncVisualState.Checking => "ProjectSync_Description_Checking",
        CloudSyncVisualState.Synced => "ProjectSync_Description_Synced",
        CloudSyncVisualState.LocalPending => "ProjectSync_Description_LocalPending",
        CloudSyncVisualState.Syncing => "ProjectSync_Description_Syncing",
        CloudSyncVisualState.RemoteAvailable => "ProjectSync_Description_RemoteAvailable",
        CloudSyncVisualState.Conflict => "ProjectSync_Description_Conflict",
        CloudSyncVisualState.Offline => "ProjectSync_Description_Offline",
        CloudSyncVisualState.Error => "ProjectSync_Description_Error",
        CloudSyncVisualState.PausedLiveOutput => "ProjectSync_Description_PausedLiveOutput",
        CloudSyncVisualState.Detached => "ProjectSync_Description_Detached",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
    };
}
