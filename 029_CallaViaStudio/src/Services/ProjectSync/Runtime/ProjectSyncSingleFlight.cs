/*
 * Lets only one sync activity (push, pull, mutation or refresh) run at a time, with an optional
 * write admission that can refuse or cancel it. TryRunAsync first asks the admission for entry and
 * links its token with the caller's token. It then moves the lock-guarded state from Idle to the
 * activity's running state, or returns Busy if another activity holds it. After the operation
 * finishes or throws, the state returns to Idle. StateChanged is raised outside the lock when the
 * state is claimed and again when it is released. An exception from an observer is logged and
 * never reaches the operation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.ProjectSync.Runtime;

// CallaVia.Studio project synchronization runtime module.
internal sealed class ProjectSyncSingleFlight
{
    /// <summary>
    /// When this is null, calls skip admission entirely and the activity token stays
    /// CancellationToken.None.
    /// </summary>
    private readonly IPresentationWriteAdmission? _activityAdmission;
    private readonly Lock _gate = new();
    /// <summary>
    /// This is read and written only while holding _gate.
    /// </summary>
    private ProjectSyncOperationState _state;

    internal ProjectSyncSingleFlight(
        IPresentationWriteAdmission? activityAdmission = null)
    {
        _activityAdmission = activityAdmission;
    }

    internal event EventHandler? StateChanged;

    internal ProjectSyncOperationState State
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _state;
            }
        }
    }

    internal async Task<ProjectSyncSingleFlightResult<T>> TryRunAsync<T>(
        ProjectSyncOperationActivity activity,
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Rejects integers cast to the enum that match no defined member.
        if (!Enum.IsDefined(activity))
        {
            throw new ArgumentOutOfRangeException(nameof(activity));
        }

        // The caller's cancellation is checked before admission, so an already-cancelled call
        // never takes the admission.
        cancellationToken.ThrowIfCancellationRequested();
        var activityToken = CancellationToken.None;
        var admission = _activityAdmission?.TryEnter(out activityToken);
        try
        {
            // Only a refusal from an existing gate returns Suspended. With no gate configured,
            // admission is also null but the call proceeds.
            if (_activityAdmission is not null && admission is null)
            {
                return ProjectSyncSingleFlightResult<T>.Suspended();
            }
            // Either the caller's token or the admission's token can cancel the operation.
            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, activityToken);
            cancellationToken = linkedCancellation.Token;

            var runningState = activity switch
            {
                ProjectSyncOperationActivity.Push => ProjectSyncOperationState.Pushing,
                ProjectSyncOperationActivity.Pull => ProjectSyncOperationState.Pulling,
                ProjectSyncOperationActivity.Mutation =>
                    ProjectSyncOperationState.Mutating,
                ProjectSyncOperationActivity.Refresh =>
                    ProjectSyncOperationState.Refreshing,
                _ => throw new ArgumentOutOfRangeException(nameof(activity))
            };
            // The check and the claim happen under one lock, so two concurrent callers cannot both
            // leave Idle. For example, a Pull during a Push returns Busy(Pushing). A Busy result
            // raises no StateChanged.
            using (_gate.EnterScope())
            {
                if (_state != ProjectSyncOperationState.Idle)
                {
                    return ProjectSyncSingleFlightResult<T>.Busy(_state);
                }
                _state = runningState;
            }

            try
            {
                PublishStateChanged();
                var value = await operation(cancellationToken).ConfigureAwait(false);
                return ProjectSyncSingleFlightResult<T>.Completed(value);
            }
            finally
            {
                // State resets on success, on cancellation and on failure. An exception from the
                // operation still propagates to the caller rather than becoming a result.
                using (_gate.EnterScope())
                {
                    _state = ProjectSyncOperationState.Idle;
                }
                PublishStateChanged();
            }
        }
        finally
        {
            // The outer finally releases the admission on every path after entry: Busy, completion
            // or exception.
            admission?.Dispose();
        }
    }

    private void PublishStateChanged()
    {
        // The delegate is read once, so handlers that unsubscribe concurrently cannot make it null
        // mid-loop.
        var handlers = StateChanged;
        if (handlers == null)
        {
            return;
        }
        // Each handler is invoked separately, so one that throws does not stop the rest. Only the
        // exception's type name is logged.
        foreach (EventHandler handler in handlers.GetInvocationList())
        {
            try
            {
                handler(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Warn(
                    nameof(ProjectSyncSingleFlight),
                    $"State observer failed: {exception.GetType().Name}");
            }
        }
    }
}
