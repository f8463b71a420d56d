/*
 * Serializes take commands and executor outcomes through one lock, so the coordinator's take state
 * machine only advances under _gate. Each command or reported outcome yields a transition, and its
 * effects go to the effect queue. The queue runs them on a background consumer and reports results
 * back through the IMiniTakeOutcomeSink methods, which close the loop. StateChanged is raised
 * outside the lock and only for accepted transitions. Disposal cancels a countdown or stops a
 * recording, waits for the queue to drain, and stops any recording that started meanwhile. It then
 * closes outcome intake, disposes the queue and releases the runtime lease.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.Mini.Runtime;

namespace CallaVia.Studio.Services.Mini.Takes;

internal sealed class MiniTakeController : IMiniTakeController, IMiniTakeOutcomeSink, IAsyncDisposable
{
    private readonly MiniScenarioRuntimeCoordinator _coordinator;
    private readonly MiniTakeEffectQueue _effects;
    private readonly Func<MiniTakeId> _takeIdFactory;
    private readonly MiniScenarioRuntimeLease? _runtimeLease;
    private readonly Lock _gate = new();
    /// <summary>
    /// Shared by every DisposeAsync caller, so repeated calls await the same completion.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// Set under the lock on the first dispose. After that, every public command throws
    /// ObjectDisposedException, and rejection outcomes stop asking for a restart.
    /// </summary>
    private bool _disposeStarted;

    internal event Action? StateChanged;
    /// <summary>
    /// Once set, outcomes reported by the queue are dropped, so no new transitions or effects
    /// follow queue disposal.
    /// </summary>
    private bool _outcomesClosed;

    internal MiniTakeController(
        MiniScenarioRuntimeCoordinator coordinator,
        IMiniTakeEffectExecutor effectExecutor,
        Func<MiniTakeId>? takeIdFactory = null,
        MiniScenarioRuntimeLease? runtimeLease = null)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(effectExecutor);
        _coordinator = coordinator;
        _takeIdFactory = takeIdFactory ?? CreateTakeId;
        _runtimeLease = runtimeLease;
        // The queue is given this controller as its outcome sink, so executor results re-enter
        // through ProcessOutcome.
        _effects = new MiniTakeEffectQueue(effectExecutor, this);
    }

    public MiniTakeLifecycleState State
    {
        get
        {
            using var scope = _gate.EnterScope();
            // Reading the state after disposal has begun throws instead of returning the terminal
            // phase.
            EnsureActive();
            return _coordinator.TakeState;
        }
    }

    public MiniTakeCommandResult Start(int countdownSeconds) => Execute(() => _coordinator.StartTake(countdownSeconds, _takeIdFactory));

    public MiniTakeCommandResult CancelCountdown()
    {
        MiniTakeCommandResult result;
        using (var scope = _gate.EnterScope())
        {
            EnsureActive();
            // Captured before the transition, so the executor cancel targets the countdown that
            // was running when the command arrived.
            var previous = _coordinator.TakeState;
            var transition = _coordinator.CancelCountdown();
            _effects.Enqueue(transition.Effects);
            if (transition.Result.IsAccepted &&
                previous.SessionGeneration is { } generation &&
                previous.TakeId is { } takeId)
            {
                // The executor's countdown is cancelled only when the coordinator accepted the
                // cancel and the prior state had both a generation and a take id.
                _effects.CancelCountdown(generation, takeId);
            }

            result = transition.Result;
        }

        // Raised after leaving _gate, so handlers run without holding the lock that queue outcomes
        // also need.
        RaiseStateChanged(result.IsAccepted);
        return result;
    }

    public MiniTakeCommandResult Stop() => Execute(_coordinator.StopTake);

    public MiniTakeCommandResult StartOver(int countdownSeconds) => Execute(() => _coordinator.StartOver(countdownSeconds, _takeIdFactory));

    internal Task WaitForEffectsAsync(CancellationToken cancellationToken)
    {
        using var scope = _gate.EnterScope();
        EnsureActive();
        // Returns the drain task that exists at the moment of the call. With no pending batches,
        // it is already complete.
        return _effects.WaitForDrainAsync(cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        Task disposeTask;
        TaskCompletionSource? starter = null;
        using (var scope = _gate.EnterScope())
        {
            // Only the first caller starts the terminal transition and the background completion.
            if (_disposeTask is null)
            {
                _disposeStarted = true;
                BeginTerminalTransition();
                // RunContinuationsAsynchronously keeps awaiters' continuations from running inline
                // on the thread that finishes disposal.
                starter = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeTask = starter.Task;
            }

            disposeTask = _disposeTask;
        }

        if (starter is not null)
        {
            // Not awaited, because CompleteDisposeAsync routes every exception into starter and
            // callers observe it through disposeTask.
            _ = CompleteDisposeAsync(starter);
        }

        return new ValueTask(disposeTask);
    }

    /// <summary>
    /// Runs under _gate. A countdown is cancelled in both the coordinator and the executor, and a
    /// recording is asked to stop. Other phases need nothing. The null-forgiving operators rely on
    /// a countdown state carrying a generation and a take id.
    /// </summary>
    private void BeginTerminalTransition()
    {
        var state = _coordinator.TakeState;
        switch (state.Phase)
        {
            case MiniTakePhase.Countdown:
                var transition = _coordinator.CancelCountdown();
                _effects.Enqueue(transition.Effects);
                _effects.CancelCountdown(state.SessionGeneration!.Value, state.TakeId!);
                break;
            case MiniTakePhase.Recording:
                var stop = _coordinator.StopTake();
                _effects.Enqueue(stop.Effects);
                break;
        }
    }

    private async Task CompleteDisposeAsync(TaskCompletionSource starter)
    {
        try
        {
            // Lets the cancel or stop effects, and the outcomes they report, settle first.
            await _effects.WaitForDrainAsync(CancellationToken.None).ConfigureAwait(false);
            var stopAccepted = false;
            using (var scope = _gate.EnterScope())
            {
                // A start effect still in flight can report RecordingStarted during the drain and
                // move the take into Recording, so the phase is checked again and stopped here.
                if (_coordinator.TakeState.Phase is MiniTakePhase.Recording)
                {
                    var transition = _coordinator.StopTake();
                    _effects.Enqueue(transition.Effects);
                    stopAccepted = transition.Result.IsAccepted;
                }
            }

            if (stopAccepted)
            {
                await _effects.WaitForDrainAsync(CancellationToken.None).ConfigureAwait(false);
            }

            using (var scope = _gate.EnterScope())
            {
                // From here on, outcome reports are ignored, so none of them calls Enqueue on a
                // queue that throws ObjectDisposedException once closed.
                _outcomesClosed = true;
            }

            await _effects.DisposeAsync().ConfigureAwait(false);
            starter.TrySetResult();
        }
        catch (Exception exception)
        {
            // A failure reaches every DisposeAsync awaiter through the shared task.
            starter.TrySetException(exception);
        }
        finally
        {
            // The lease is released whether disposal succeeded or failed.
            _runtimeLease?.Dispose();
        }
    }

    /// <summary>
    /// Shared path for Start, Stop and StartOver: transition under the lock, queue its effects,
    /// then notify outside the lock.
    /// </summary>
    private MiniTakeCommandResult Execute(Func<MiniScenarioRuntimeTakeTransition> transitionFactory)
    {
        ArgumentNullException.ThrowIfNull(transitionFactory);
        MiniTakeCommandResult result;
        using (var scope = _gate.EnterScope())
        {
            EnsureActive();
            var transition = transitionFactory();
            _effects.Enqueue(transition.Effects);
            result = transition.Result;
        }

        RaiseStateChanged(result.IsAccepted);
        return result;
    }

    void IMiniTakeOutcomeSink.CountdownElapsed(long sessionGeneration, MiniTakeId takeId) =>
        ProcessOutcome(() => _coordinator.ReportCountdownElapsed(sessionGeneration, takeId));

    void IMiniTakeOutcomeSink.RecordingStarted(long sessionGeneration, MiniTakeId takeId) =>
        ProcessOutcome(() => _coordinator.ReportRecordingStarted(sessionGeneration, takeId));

    void IMiniTakeOutcomeSink.PublicationSucceeded(long sessionGeneration, MiniTakeId takeId) =>
        ProcessOutcome(() => _coordinator.ReportPublicationSucceeded(sessionGeneration, takeId));

    void IMiniTakeOutcomeSink.RejectionSucceeded(long sessionGeneration, MiniTakeId takeId) =>
        ProcessOutcome(() => _coordinator.ReportRejectionSucceeded(
            sessionGeneration, takeId, restart: !_disposeStarted));

    void IMiniTakeOutcomeSink.Failed(
        MiniScenarioRuntimeEffectEnvelope effect,
        MiniTakeFailureCode failureCode,
        Exception exception)
    {
        DiagnosticsLogger.Error(nameof(MiniTakeController), exception);
        // The failure is reported with the generation and take id of the effect that failed.
        ProcessOutcome(() => _coordinator.ReportFailure(effect.SessionGeneration, effect.TakeId, failureCode));
    }

    private void ProcessOutcome(Func<MiniScenarioRuntimeTakeTransition> transitionFactory)
    {
        ArgumentNullException.ThrowIfNull(transitionFactory);
        bool result;
        using (var scope = _gate.EnterScope())
        {
            // Outcomes arriving after close change nothing and raise no event.
            if (_outcomesClosed)
            {
                return;
            }
            var transition = transitionFactory();
            _effects.Enqueue(transition.Effects);
            result = transition.Result.IsAccepted;
        }

        RaiseStateChanged(result);
    }

    private void RaiseStateChanged(bool changed)
    {
        // Each subscriber is called separately, so one that throws does not stop the rest. Only
        // the exception's type name is logged.
        if (!changed || StateChanged is not { } handlers) return;
        foreach (var subscriber in handlers.GetInvocationList().Cast<Action>())
        {
            try { subscriber(); }
            catch (Exception exception) { DiagnosticsLogger.Warn(nameof(MiniTakeController), "StateChanged subscriber failed with " + exception.GetType().Name + "."); }
        }
    }

    /// <summary>
    /// Default factory used when no takeIdFactory is supplied.
    /// </summary>
    private static MiniTakeId CreateTakeId() => new(Guid.NewGuid());

    private void EnsureActive() => ObjectDisposedException.ThrowIf(_disposeStarted, this);
}
