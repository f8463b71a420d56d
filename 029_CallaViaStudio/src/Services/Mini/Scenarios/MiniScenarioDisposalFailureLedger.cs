/*
 * Collects cleanup and notification failures that could not be reported when they happened, and
 * throws them together later. A lock guards the state, so captures can come from any thread. Only
 * the first cancellation is kept, while every workspace notification failure is accumulated.
 */
using ArgumentNullException = System.ArgumentNullException;
using AggregateException = System.AggregateException;
using Exception = System.Exception;
using System.Collections.Generic;
using ExceptionDispatchInfo = System.Runtime.ExceptionServices.ExceptionDispatchInfo;

namespace CallaVia.Studio.Services.Mini.Scenarios;

internal sealed class MiniScenarioDisposalFailureLedger
{
    /// <summary>
    /// Guards both the cancellation slot and the failure list.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<Exception> _workspaceNotificationFailures = [];
    private ExceptionDispatchInfo? _cancellationFailure;

    internal void CaptureCancellation(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        using (_gate.EnterScope())
        {
            // ??= keeps the first cancellation and ignores later ones.
            _cancellationFailure ??= ExceptionDispatchInfo.Capture(exception);
        }
    }

    internal void CaptureWorkspaceNotification(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        using (_gate.EnterScope())
        {
            _workspaceNotificationFailures.Add(exception);
        }
    }

    /// <summary>
    /// Each call resets the cancellation slot. Failures are ordered as cancellation, then the save
    /// failure, then the workspace failures. Example: one cancellation plus two workspace failures
    /// throws an AggregateException of the cancellation and a WorkspaceFailure wrapping an
    /// AggregateException of the two. A lone cancellation is rethrown with its original stack, and
    /// nothing is thrown when no failure exists.
    /// </summary>
    internal void ThrowIfAny(Exception? saveNotificationFailure)
    {
        List<Exception> failures;
        ExceptionDispatchInfo? cancellationFailure;
        using (_gate.EnterScope())
        {
            cancellationFailure = _cancellationFailure;
            _cancellationFailure = null;
            // The two extra slots are for the cancellation and the save failure.
            failures = new List<Exception>(_workspaceNotificationFailures.Count + 2);
            if (cancellationFailure is not null)
            {
                failures.Add(cancellationFailure.SourceException);
            }
            if (saveNotificationFailure is not null)
            {
                failures.Add(new MiniScenarioStoreException(
                    MiniScenarioStoreErrorCode.PublishFailed,
                    "Scenario save failure could not be reported.",
                    saveNotificationFailure));
            }
            if (_workspaceNotificationFailures.Count != 0)
            {
                Exception failure = _workspaceNotificationFailures.Count == 1
                    ? _workspaceNotificationFailures[0]
                    : new AggregateException(_workspaceNotificationFailures);
                failures.Add(new MiniScenarioStoreException(
                    MiniScenarioStoreErrorCode.WorkspaceFailure,
                    "Scenario workspace cleanup failure could not be reported.",
                    failure));
            }
        }

        if (failures.Count > 1)
        {
            throw new AggregateException(failures);
        }
        if (failures.Count == 1)
        {
            if (cancellationFailure is not null)
            {
                cancellationFailure.Throw();
            }
            throw failures[0];
        }
    }
}
