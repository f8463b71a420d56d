/*
 * Coordinates one start and one stop of an output around a lock-protected lifecycle state. Start
 * runs its operation once and gives every concurrent caller the same task. Stop also hands out one
 * shared task: it first runs an optional stop request, then waits for any start to settle, and
 * only then runs the stop operation, treating a cancelled start as a clean stop. States only move
 * forward, so an instance that has begun stopping, has stopped or has faulted cannot start again.
 * RetainFirst keeps the first teardown failure and logs any later, different one.
 */
using System.Runtime.ExceptionServices;

namespace CallaVia.Studio.Engine.Windows.Components;

internal sealed class OutputStartStopCoordinator
{
    /// <summary>
    /// Guards _state, _startTask and _stopTask; it is held only for field updates, never across an
    /// await or a caller's delegate.
    /// </summary>
    private readonly Lock _gate = new();
    private OutputLifecycleState _state;
    private Task? _startTask;
    private Task? _stopTask;

    public Task Start(Func<Task> startOperation)
    {
        ArgumentNullException.ThrowIfNull(startOperation);
        TaskCompletionSource owner;
        using (_gate.EnterScope())
        {
            // A repeated Start while starting or running returns the existing task, so
            // startOperation runs at most once per instance.
            if (_state is OutputLifecycleState.Starting or OutputLifecycleState.Running)
                return _startTask!;
            if (_state != OutputLifecycleState.Idle)
                throw new InvalidOperationException($"Output cannot start from terminal lifecycle state {_state}.");
            // RunContinuationsAsynchronously keeps awaiters' continuations off the thread that
            // completes owner inside RunStartAsync.
            owner = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _startTask = owner.Task;
            _state = OutputLifecycleState.Starting;
        }
        // Discarding the task is sound here because RunStartAsync catches every exception,
        // including a synchronous throw from startOperation, and reports it through owner.
        _ = RunStartAsync(startOperation, owner);
        return owner.Task;
    }

    public Task Stop(
        Func<Task> stopOperation,
        bool hasActiveWork = false,
        Action? requestStopBeforeJoin = null)
    {
        ArgumentNullException.ThrowIfNull(stopOperation);
        Task startTask;
        TaskCompletionSource owner;
        ExceptionDispatchInfo? requestStopFailure = null;
        using (_gate.EnterScope())
        {
            // Stop is idempotent: the second and later callers get the first stop's task, whatever
            // arguments they pass.
            if (_stopTask is not null) return _stopTask;
            // Never started and no active work: mark Stopped at once without calling
            // stopOperation; any later Start then throws.
            if (_state == OutputLifecycleState.Idle && !hasActiveWork)
            {
                _state = OutputLifecycleState.Stopped;
                _stopTask = Task.CompletedTask;
                return _stopTask;
            }
            // Idle but with active work: act as if a start had already completed, so the stop
            // operation still runs.
            if (_state == OutputLifecycleState.Idle)
            {
                _state = OutputLifecycleState.Running;
                _startTask = Task.CompletedTask;
            }
            owner = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _stopTask = owner.Task;
            // Read under the lock so RunStopAsync joins the start that was current when this stop
            // claimed _stopTask.
            startTask = _startTask!;
        }
        // Runs outside the lock and before the join, so it can cancel a start still in progress; a
        // throw is captured rather than raised so the stop still proceeds.
        try { requestStopBeforeJoin?.Invoke(); }
        catch (Exception failure) { requestStopFailure = ExceptionDispatchInfo.Capture(failure); }
        _ = RunStopAsync(startTask, stopOperation, owner, requestStopFailure);
        return owner.Task;
    }

    private async Task RunStartAsync(Func<Task> startOperation, TaskCompletionSource owner)
    {
        try
        {
            await startOperation().ConfigureAwait(false);
            // State becomes Running before owner completes, so code awaiting Start observes
            // Running.
            using (_gate.EnterScope()) _state = OutputLifecycleState.Running;
            owner.TrySetResult();
        }
        catch (Exception ex)
        {
            using (_gate.EnterScope()) _state = OutputLifecycleState.Faulted;
            owner.TrySetException(ex);
        }
    }

    private async Task RunStopAsync(
        Task startTask,
        Func<Task> stopOperation,
        TaskCompletionSource owner,
        ExceptionDispatchInfo? requestStopFailure)
    {
        // stopOperation never runs after a start that faulted or was cancelled.
        try { await startTask.ConfigureAwait(false); }
        catch (OperationCanceledException) when (requestStopFailure is not null)
        {
            // The start was cancelled and the stop request threw: that request failure becomes the
            // stop's result.
            using (_gate.EnterScope()) _state = OutputLifecycleState.Faulted;
            owner.TrySetException(requestStopFailure.SourceException);
            return;
        }
        catch (OperationCanceledException)
        {
            // Cancellation with no request failure counts as a clean stop, as when the request
            // cancelled a pending start.
            using (_gate.EnterScope()) _state = OutputLifecycleState.Stopped;
            owner.TrySetResult();
            return;
        }
        catch (Exception ex)
        {
            using (_gate.EnterScope()) _state = OutputLifecycleState.Faulted;
            owner.TrySetException(ex);
            return;
        }
        using (_gate.EnterScope()) _state = OutputLifecycleState.Stopping;
        try
        {
            await stopOperation().ConfigureAwait(false);
            // Even after a successful stop operation, an earlier request failure still faults the
            // stop.
            if (requestStopFailure is not null)
            {
                using (_gate.EnterScope()) _state = OutputLifecycleState.Faulted;
                owner.TrySetException(requestStopFailure.SourceException);
                return;
            }
            using (_gate.EnterScope()) _state = OutputLifecycleState.Stopped;
            owner.TrySetResult();
        }
        catch (Exception ex)
        {
            using (_gate.EnterScope()) _state = OutputLifecycleState.Faulted;
            owner.TrySetException(ex);
        }
    }

    /// <summary>
    /// Idle moves to Starting or Stopped, then on to Running, Stopping, Stopped or Faulted; nothing
    /// sets Idle again.
    /// </summary>
    private enum OutputLifecycleState { Idle, Starting, Running, Stopping, Stopped, Faulted }
}

internal static class OutputTerminalFailurePolicy
{
    /// <summary>
    /// The first call stores failure in primary and returns true; later calls return false and log
    /// failure unless it is the very exception object already held.
    /// </summary>
    internal static bool RetainFirst(
        ref ExceptionDispatchInfo? primary,
        Exception failure,
        string owner,
        string phase)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // owner and phase feed only the log text, yet both are checked on every call.
        if (string.IsNullOrWhiteSpace(owner)) throw new ArgumentException("Output owner name is required.", nameof(owner));
        if (string.IsNullOrWhiteSpace(phase)) throw new ArgumentException("Output teardown phase is required.", nameof(phase));
        if (primary is null)
        {
            primary = ExceptionDispatchInfo.Capture(failure);
            return true;
        }
        if (!ReferenceEquals(primary.SourceException, failure))
            Engine.Diagnostics.DiagnosticsLogger.Error(
                owner,
                $"Secondary terminal failure during {phase}; primary retained: {failure}");
        return false;
    }
}
