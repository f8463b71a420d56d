/*
 * Turns runtime sync projections from a source into UI status projections and hands them to a
 * status view model through the UI dispatcher. The constructor subscribes to the source's change
 * event and, when a live-output hub is given, to its activity event, then pushes the current
 * projection at once. Each dispatch passes a sequence check under the lock, bumps a generation
 * counter, and converts outside the lock. It is checked again on the UI side, so only the newest
 * dispatch reaches the view model. Dispose also bumps the generation, so posted work still waiting
 * in the queue is dropped.
 */
using System.Globalization;

using CallaVia.Studio.Services.ProjectSync.Runtime;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.ViewModels.ProjectSync;

/// <summary>
/// Converts authoritative service projections to complete UI snapshots. It owns no mutable
/// user draft, exposes no service-mutating command, and retains only the runtime signal.
/// </summary>
public sealed class CloudSyncRuntimeProjectionAdapter : IDisposable
{
    private readonly Lock _sync = new();
    private readonly IProjectSyncRuntimeProjectionSource _source;
    private readonly CloudSyncStatusViewModel _viewModel;
    private readonly ICloudSyncUiDispatcher _dispatcher;
    private readonly ProjectLiveOutputStateHub? _liveOutputs;
    /// <summary>
    /// Starts at -1 so the first projection, even one with sequence 0, passes both the
    /// strictly-less check and the equal check in DispatchProjection.
    /// </summary>
    private long _highestObservedSequence = -1;
    /// <summary>
    /// Incremented by every accepted dispatch and by Dispose; a posted apply runs only if the value
    /// it captured still equals this one.
    /// </summary>
    private long _dispatchGeneration;
    private bool _disposed;

    public CloudSyncRuntimeProjectionAdapter(
        IProjectSyncRuntimeProjectionSource source,
        CloudSyncStatusViewModel viewModel,
        ICloudSyncUiDispatcher dispatcher,
        ProjectLiveOutputStateHub? liveOutputs = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _liveOutputs = liveOutputs;
        _source.ProjectionChanged += OnProjectionChanged;
        if (_liveOutputs is not null)
        {
            _liveOutputs.ActivityChanged += OnLiveOutputActivityChanged;
        }
        // If the initial dispatch throws, both handlers are removed before rethrowing, so a failed
        // constructor leaves no handler attached to the source or the hub.
        try
        {
            DispatchProjection(_source.Projection);
        }
        catch
        {
            _source.ProjectionChanged -= OnProjectionChanged;
            if (_liveOutputs is not null)
            {
                _liveOutputs.ActivityChanged -= OnLiveOutputActivityChanged;
            }
            throw;
        }
    }

    public void Dispose()
    {
        using (_sync.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Bumping the generation makes any ApplyDispatchedProjection that was posted but has
            // not yet run return without touching the view model.
            _dispatchGeneration = checked(_dispatchGeneration + 1);
        }

        // Unsubscribing happens outside the lock; a handler that still runs afterwards returns
        // early because _disposed is already set.
        _source.ProjectionChanged -= OnProjectionChanged;
        if (_liveOutputs is not null)
        {
            _liveOutputs.ActivityChanged -= OnLiveOutputActivityChanged;
        }
    }

    /// <summary>
    /// Static and free of side effects, so it can run off the UI thread. A missing binding epoch
    /// becomes 0, and the problem's title and code are passed on only when a problem is present.
    /// </summary>
    public static CloudSyncStatusProjection Convert(ProjectSyncRuntimeProjection projection)
    {
        ArgumentNullException.ThrowIfNull(projection);

        var state = ConvertState(projection.State);
        var authoritativeHead = projection.AuthoritativeHead is null
            ? null
            : ConvertHead(projection.AuthoritativeHead);
        CloudSyncConflictProjection? conflict = null;

        // Conflict is kept only when both the conflict details and the authoritative head exist;
        // otherwise it is downgraded to Error, because the conflict projection needs a head and
        // the status projection rejects Conflict without a conflict object.
        if (state == CloudSyncVisualState.Conflict)
        {
            if (projection.Conflict is null || authoritativeHead is null)
            {
                state = CloudSyncVisualState.Error;
            }
            else
            {
                conflict = ConvertConflict(projection.Conflict, authoritativeHead, projection.ReplicaId);
            }
        }

        return new CloudSyncStatusProjection(
            state,
            projection.BindingEpoch ?? 0,
            projection.Sequence,
            ConvertCapabilities(projection.Capabilities),
            authoritativeHead,
            conflict,
            projection.Problem?.Title,
            shouldWarnOnClose: projection.ShouldWarnOnClose,
            accessVersion: projection.AccessVersion,
            problemCode: projection.Problem?.Code,
            isReadOnly: projection.IsReadOnly);
    }

    private void OnProjectionChanged(object? sender, ProjectSyncRuntimeProjectionChangedEventArgs eventArgs)
    {
        ArgumentNullException.ThrowIfNull(eventArgs);
        DispatchProjection(eventArgs.Projection);
    }

    /// <summary>
    /// Live-output activity does not change the sequence, so the current projection is dispatched
    /// again with force, letting the paused overlay be applied or lifted at the same sequence.
    /// </summary>
    private void OnLiveOutputActivityChanged(object? sender, EventArgs args)
    {
        DispatchProjection(_source.Projection, force: true);
    }

    // The highest observed sequence is only a monotonic dispatch guard.
    private void DispatchProjection(ProjectSyncRuntimeProjection projection, bool force = false)
    {
        long generation;
        using (_sync.EnterScope())
        {
            // Older sequences are always dropped, and an equal sequence is dropped unless forced.
            // Example with highest 5: sequence 4 returns, 5 returns unless force is set, and 6
            // passes and raises the highest to 6.
            if (_disposed
                || projection.Sequence < _highestObservedSequence
                || (!force && projection.Sequence == _highestObservedSequence))
            {
                return;
            }

            _highestObservedSequence = Math.Max(_highestObservedSequence, projection.Sequence);
            // checked makes overflow throw instead of wrapping around to a value that could match
            // an older generation.
            generation = _dispatchGeneration = checked(_dispatchGeneration + 1);
        }

        // Conversion and the live-output check run outside the lock, so the lock guards only the
        // two counters.
        var converted = Convert(projection);
        // While the hub blocks presentation activity, the state is replaced by PausedLiveOutput
        // with no capabilities and no conflict; head, problem, access, read-only and close-warning
        // values are kept.
        if (_liveOutputs?.IsPresentationActivityBlocked == true)
        {
            converted = new CloudSyncStatusProjection(
                CloudSyncVisualState.PausedLiveOutput,
                converted.BindingEpoch,
                converted.Sequence,
                CloudSyncCapabilities.None,
                converted.AuthoritativeHead,
                problemText: converted.ProblemText,
                shouldWarnOnClose: converted.ShouldWarnOnClose,
                accessVersion: converted.AccessVersion,
                problemCode: converted.ProblemCode,
                isReadOnly: converted.IsReadOnly);
        }
        // On the UI thread the apply runs inline; otherwise it is posted, capturing the converted
        // projection and its generation.
        if (_dispatcher.CheckAccess())
        {
            ApplyDispatchedProjection(converted, generation);
        }
        else
        {
            _dispatcher.Post(() => ApplyDispatchedProjection(converted, generation));
        }
    }

    /// <summary>
    /// Runs on the UI thread. Under the lock it drops stale work: after Dispose, when a newer
    /// dispatch has raised the generation, or when the projection's sequence is no longer the
    /// highest seen. Only then is the view model updated, outside the lock.
    /// </summary>
    private void ApplyDispatchedProjection(CloudSyncStatusProjection projection, long generation)
    {
        using (_sync.EnterScope())
        {
            if (_disposed
                || generation != _dispatchGeneration
                || projection.Sequence != _highestObservedSequence)
            {
                return;
            }
        }

        _viewModel.ApplyProjection(projection);
    }

    /// <summary>
    /// Maps each state one to one; any unlisted value throws ArgumentOutOfRangeException, which
    /// during the constructor's initial dispatch unsubscribes both handlers and rethrows.
    /// </summary>
    private static CloudSyncVisualState ConvertState(ProjectSyncUiState state) => state switch
    {
        ProjectSyncUiState.Unlinked => CloudSyncVisualState.Unlinked,
        ProjectSyncUiState.Checking => CloudSyncVisualState.Checking,
        ProjectSyncUiState.Synced => CloudSyncVisualState.Synced,
        ProjectSyncUiState.LocalPending => CloudSyncVisualState.LocalPending,
        ProjectSyncUiState.Syncing => CloudSyncVisualState.Syncing,
        ProjectSyncUiState.RemoteAvailable => CloudSyncVisualState.RemoteAvailable,
        ProjectSyncUiState.Conflict => CloudSyncVisualState.Conflict,
        ProjectSyncUiState.Offline => CloudSyncVisualState.Offline,
        ProjectSyncUiState.Error => CloudSyncVisualState.Error,
        ProjectSyncUiState.PausedLiveOutput => CloudSyncVisualState.PausedLiveOutput,
        ProjectSyncUiState.Detached => CloudSyncVisualState.Detached,
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
    };

    /// <summary>
    /// Push and pull go into the first two positional parameters, CanSyncNow and CanApply;
    /// CanOpenOther is never set here and stays false.
    /// </summary>
    private static CloudSyncCapabilities ConvertCapabilities(
        ProjectSyncRuntimeCapabilities capabilities)
        => new(
            capabilities.CanPush,
            capabilities.CanPull,
            canLink: capabilities.CanLink,
            canUnlink: capabilities.CanUnlink,
            canResolveConflict: capabilities.CanResolveConflict);

    /// <summary>
    /// Missing labels become empty strings, which the revision constructor turns into a dash. The
    /// revision number uses invariant culture, and the head is marked as Cloud origin with isHead
    /// false.
    /// </summary>
    private static CloudSyncRevisionViewModel ConvertHead(ProjectSyncHeadProjection head)
        => new(
            head.Source.ToString(),
            head.DeviceLabel ?? string.Empty,
            head.ActorLabel ?? string.Empty,
            head.ServerTime,
            head.Length,
            head.Revision.ToString(CultureInfo.InvariantCulture),
            origin: CloudSyncRevisionOrigin.Cloud,
            isHead: false);

    /// <summary>
    /// The conflict key joins the conflict ID in N format and its version with a colon, so a new
    /// version of the same conflict yields a different key.
    /// </summary>
    private static CloudSyncConflictProjection ConvertConflict(
        ProjectSyncConflictProjection conflict,
        CloudSyncRevisionViewModel head,
        Guid? currentReplicaId)
        => new(
            $"{conflict.ConflictId:N}:{conflict.Version}",
            head,
            ConvertSlot(conflict.SlotOne, currentReplicaId),
            ConvertSlot(conflict.SlotTwo, currentReplicaId));

    private static CloudSyncRevisionViewModel ConvertSlot(
        ProjectSyncConflictSlotProjection slot,
        Guid? currentReplicaId)
    {
        // A slot with no origin replica is Cloud, one whose origin equals the current replica is
        // ThisDevice, and any other is OtherCopy; with a null current replica, any slot that has
        // an origin becomes OtherCopy.
        var origin = slot.OriginReplicaId.HasValue
            ? slot.OriginReplicaId.Value == currentReplicaId
                ? CloudSyncRevisionOrigin.ThisDevice
                : CloudSyncRevisionOrigin.OtherCopy
            : CloudSyncRevisionOrigin.Cloud;

        // A slot without a revision shows a dash, and ReferencesAuthoritativeHead becomes IsHead,
        // which the conflict projection uses to choose its head label.
        return new CloudSyncRevisionViewModel(
            slot.Source.ToString(),
            slot.DeviceLabel ?? string.Empty,
            slot.ActorLabel ?? string.Empty,
            slot.ServerTime,
            slot.Length,
            slot.Revision?.ToString(CultureInfo.InvariantCulture) ?? "—",
            origin,
            slot.ReferencesAuthoritativeHead);
    }
}
