/*
 * Serializes every scenario-session and take command behind one lock. Each command becomes a
 * runtime signal for MiniScenarioRuntimeReducer.Reduce, and the returned state is committed only
 * when the decision is accepted. Session commands return a ScenarioSessionCommandResult carrying
 * the scenario state. Take commands return a transition whose effects are stamped with a session
 * generation and take id, which callers hand back through the Report methods. Two high-water
 * counters issue fresh generations for opens and take starts, and after Deactivate every other
 * non-private member throws ObjectDisposedException.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Domain.Mini.Takes;

namespace CallaVia.Studio.Services.Mini.Runtime;

internal sealed class MiniScenarioRuntimeCoordinator
{
    /// <summary>
    /// Guards every field below; each method holds it for its whole body, so State and TakeState
    /// never observe a half-applied decision.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Combined scenario and take state; replaced only under the lock, by an accepted decision, a
    /// scroll report, or Deactivate.
    /// </summary>
    private MiniScenarioRuntimeState _state = MiniScenarioRuntimeState.Initial;
    /// <summary>
    /// Highest session generation committed by an accepted Open; it starts at 0, so the first open
    /// is generation 1.
    /// </summary>
    private long _generationHighWater;
    /// <summary>
    /// Highest take generation committed by an accepted StartTake; StartOver and the Report methods
    /// leave it unchanged.
    /// </summary>
    private long _takeGenerationHighWater;
    /// <summary>
    /// Cleared once by Deactivate and never set back.
    /// </summary>
    private bool _active = true;

    internal MiniScenarioRuntimeCoordinator()
    {
    }

    internal ScenarioSessionState State
    {
        get
        {
            using var scope = _gate.EnterScope();
            EnsureActive();
            return _state.Scenario;
        }
    }

    internal MiniTakeLifecycleState TakeState
    {
        get
        {
            using var scope = _gate.EnterScope();
            EnsureActive();
            return _state.Take;
        }
    }

    internal ScenarioSessionCommandResult Open(ScenarioDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        using var scope = _gate.EnterScope();
        EnsureActive();
        // With no scenario open the candidate is one past the high water, e.g. 0 becomes 1 and,
        // after a close, 1 becomes 2, with checked throwing OverflowException at long.MaxValue;
        // with one already open the current high water is reused, floored at 1, and in both cases
        // it is stored only if the reducer accepts.
        var generation = _state.Scenario.Snapshot is null
            ? checked(_generationHighWater + 1)
            : Math.Max(1, _generationHighWater);
        var snapshot = new ScenarioSessionSnapshot(generation, document);
        var decision = MiniScenarioRuntimeReducer.Reduce(_state, MiniScenarioRuntimeSignal.Open(snapshot));
        return ApplySessionDecision(decision, generation);
    }

    internal ScenarioSessionCommandResult Close()
    {
        using var scope = _gate.EnterScope();
        EnsureActive();
        var decision = MiniScenarioRuntimeReducer.Reduce(_state, MiniScenarioRuntimeSignal.Close());
        return ApplySessionDecision(decision, null);
    }

    /// <summary>
    /// Records a scroll position without the reducer: the open snapshot is kept, the take state is
    /// carried over as is, and the only rejection is having no scenario open.
    /// </summary>
    internal ScenarioSessionRejectionReason ReportScrollPosition(ScenarioTeleprompterPosition position)
    {
        using var scope = _gate.EnterScope();
        EnsureActive();
        var snapshot = _state.Scenario.Snapshot;
        if (snapshot is null)
        {
            return ScenarioSessionRejectionReason.NoOpenScenario;
        }

        var nextScenario = new ScenarioSessionState(snapshot, position);
        _state = _state.Transition(nextScenario, _state.Take);
        return ScenarioSessionRejectionReason.None;
    }

    internal ScenarioSessionCommandResult ResetScroll()
    {
        using var scope = _gate.EnterScope();
        EnsureActive();
        var decision = MiniScenarioRuntimeReducer.Reduce(_state, MiniScenarioRuntimeSignal.ResetScroll());
        return ApplySessionDecision(decision, null);
    }

    internal MiniScenarioRuntimeTakeTransition StartTake(int countdownSeconds, Func<MiniTakeId> takeIdFactory)
    {
        ArgumentNullException.ThrowIfNull(takeIdFactory);

        using var scope = _gate.EnterScope();
        EnsureActive();
        // A take that has already left NotStarted and an unsupported countdown are both reported
        // as InvalidState, before the reducer or the id factory runs.
        if (_state.Take.Phase != MiniTakePhase.NotStarted)
        {
            return RejectTake(MiniTakeRejectionReason.InvalidState);
        }

        if (!IsSupportedCountdown(countdownSeconds))
        {
            return RejectTake(MiniTakeRejectionReason.InvalidState);
        }

        // The candidate is one past the take high water, e.g. 4 after three accepted starts, and
        // is committed only on acceptance; the id factory is still invoked, under the lock, even
        // when the reducer then rejects.
        var generation = checked(_takeGenerationHighWater + 1);
        var decision = MiniScenarioRuntimeReducer.Reduce(
            _state,
            MiniScenarioRuntimeSignal.Start(generation, takeIdFactory(), countdownSeconds));
        var transition = ApplyTakeDecision(decision);
        if (transition.Result.IsAccepted)
        {
            _takeGenerationHighWater = generation;
        }

        return transition;
    }

    internal MiniScenarioRuntimeTakeTransition CancelCountdown()
    {
        using var scope = _gate.EnterScope();
        EnsureActive();
        // Cancelling needs the current take's generation and id; without both the command is
        // rejected as InvalidState and the reducer is not consulted.
        if (!TryGetTakeIdentity(out var generation, out var takeId))
        {
            return RejectTake(GetMissingIdentityRejection());
        }

        var decision = MiniScenarioRuntimeReducer.Reduce(
            _state,
            MiniScenarioRuntimeSignal.CancelCountdown(generation, takeId));
        return ApplyTakeDecision(decision);
    }

    internal MiniScenarioRuntimeTakeTransition StopTake()
    {
        using var scope = _gate.EnterScope();
        EnsureActive();
        // Same identity precondition as CancelCountdown.
        if (!TryGetTakeIdentity(out var generation, out var takeId))
        {
            return RejectTake(GetMissingIdentityRejection());
        }

        var decision = MiniScenarioRuntimeReducer.Reduce(_state, MiniScenarioRuntimeSignal.Stop(generation, takeId));
        return ApplyTakeDecision(decision);
    }

    internal MiniScenarioRuntimeTakeTransition StartOver(int countdownSeconds, Func<MiniTakeId> takeIdFactory)
    {
        ArgumentNullException.ThrowIfNull(takeIdFactory);

        using var scope = _gate.EnterScope();
        EnsureActive();
        if (!TryGetTakeIdentity(out var generation, out var takeId))
        {
            return RejectTake(GetMissingIdentityRejection());
        }

        // A take that failed with PublicationRejected restarts with the id and countdown stored in
        // its state, so the caller's countdown is not validated and the factory is not called;
        // this path relies on the failed state carrying both pending values.
        var restartFromPublicationRejection = _state.Take.Phase == MiniTakePhase.Failed &&
            _state.Take.FailureCode == MiniTakeFailureCode.PublicationRejected;
        if (!restartFromPublicationRejection && !IsSupportedCountdown(countdownSeconds))
        {
            return RejectTake(MiniTakeRejectionReason.InvalidState);
        }

        var restartTakeId = restartFromPublicationRejection
            ? _state.Take.PendingRestartTakeId!
            : takeIdFactory();
        var restartCountdownSeconds = restartFromPublicationRejection
            ? _state.Take.PendingRestartCountdownSeconds!.Value
            : countdownSeconds;
        var decision = MiniScenarioRuntimeReducer.Reduce(
            _state,
            MiniScenarioRuntimeSignal.StartOver(
                generation,
                takeId,
                restartTakeId,
                restartCountdownSeconds));
        return ApplyTakeDecision(decision);
    }

    /// <summary>
    /// The Report methods receive the generation and id stamped on an earlier effect envelope and
    /// pass them to the reducer unchanged; the reducer judges whether they still match, and any
    /// rejection is translated by MapTakeRejection.
    /// </summary>
    internal MiniScenarioRuntimeTakeTransition ReportFailure(
        long sessionGeneration,
        MiniTakeId takeId,
        MiniTakeFailureCode failureCode)
    {
        using var scope = _gate.EnterScope();
        EnsureActive();
        var decision = MiniScenarioRuntimeReducer.Reduce(
            _state,
            MiniScenarioRuntimeSignal.Fail(sessionGeneration, takeId, failureCode));
        return ApplyTakeDecision(decision);
    }

    internal MiniScenarioRuntimeTakeTransition ReportCountdownElapsed(long sessionGeneration, MiniTakeId takeId)
    {
        using var scope = _gate.EnterScope();
        EnsureActive();
        var decision = MiniScenarioRuntimeReducer.Reduce(
            _state,
            MiniScenarioRuntimeSignal.CountdownElapsed(sessionGeneration, takeId));
        return ApplyTakeDecision(decision);
    }

    internal MiniScenarioRuntimeTakeTransition ReportRecordingStarted(long sessionGeneration, MiniTakeId takeId)
    {
        using var scope = _gate.EnterScope();
        EnsureActive();
        var decision = MiniScenarioRuntimeReducer.Reduce(
            _state,
            MiniScenarioRuntimeSignal.RecordingStarted(sessionGeneration, takeId));
        return ApplyTakeDecision(decision);
    }

    internal MiniScenarioRuntimeTakeTransition ReportPublicationSucceeded(long sessionGeneration, MiniTakeId takeId)
    {
        using var scope = _gate.EnterScope();
        EnsureActive();
        var decision = MiniScenarioRuntimeReducer.Reduce(
            _state,
            MiniScenarioRuntimeSignal.PublicationSucceeded(sessionGeneration, takeId));
        return ApplyTakeDecision(decision);
    }

    /// <summary>
    /// restart, true by default, chooses between the signal that restarts after a successful
    /// rejection and the one that does not.
    /// </summary>
    internal MiniScenarioRuntimeTakeTransition ReportRejectionSucceeded(
        long sessionGeneration,
        MiniTakeId takeId,
        bool restart = true)
    {
        using var scope = _gate.EnterScope();
        EnsureActive();
        var decision = MiniScenarioRuntimeReducer.Reduce(
            _state,
            restart
                ? MiniScenarioRuntimeSignal.RejectionSucceeded(sessionGeneration, takeId)
                : MiniScenarioRuntimeSignal.RejectionSucceededWithoutRestart(sessionGeneration, takeId));
        return ApplyTakeDecision(decision);
    }

    /// <summary>
    /// Idempotent: a second call returns at once, and the lock keeps it from racing a command that
    /// is mid-flight.
    /// </summary>
    internal void Deactivate()
    {
        using var scope = _gate.EnterScope();
        if (!_active)
        {
            return;
        }

        _active = false;
        _state = _state.CloseSession();
    }

    /// <summary>
    /// Commits an accepted decision and, for Open only, its generation; Close and ResetScroll pass
    /// null so the session high water stays put, and a rejection leaves _state untouched and
    /// reports the current scenario with the mapped reason.
    /// </summary>
    private ScenarioSessionCommandResult ApplySessionDecision(MiniScenarioRuntimeDecision decision, long? acceptedGeneration)
    {
        if (decision.IsAccepted)
        {
            _state = decision.NextState;
            if (acceptedGeneration is { } generation)
            {
                _generationHighWater = generation;
            }

            return ScenarioSessionCommandResult.Accepted(_state.Scenario);
        }

        return ScenarioSessionCommandResult.Rejected(
            _state.Scenario,
            MapSessionRejection(decision.RejectionReason));
    }

    /// <summary>
    /// Rejected decisions return the current take state and no effects; accepted ones replace the
    /// state and wrap each effect in an envelope.
    /// </summary>
    private MiniScenarioRuntimeTakeTransition ApplyTakeDecision(MiniScenarioRuntimeDecision decision)
    {
        if (!decision.IsAccepted)
        {
            return new MiniScenarioRuntimeTakeTransition(
                MiniTakeCommandResult.Rejected(_state.Take, MapTakeRejection(decision.RejectionReason)),
                []);
        }

        // Identity is captured before the state is replaced because the next take state may no
        // longer carry a generation or id while its effects still need one; the new values win,
        // the old ones are the fallback, and effects with neither throw.
        var previousGeneration = _state.Take.SessionGeneration;
        var previousTakeId = _state.Take.TakeId;
        _state = decision.NextState;
        if (decision.Effects.IsEmpty)
        {
            return new MiniScenarioRuntimeTakeTransition(
                MiniTakeCommandResult.Accepted(_state.Take),
                []);
        }

        var generation = _state.Take.SessionGeneration ??
            previousGeneration ??
            throw new InvalidOperationException("A take effect requires an active session generation.");
        var takeId = _state.Take.TakeId ??
            previousTakeId ??
            throw new InvalidOperationException("A take effect requires an active take identifier.");
        // Capacity equals the effect count and exactly one envelope is added per effect, which
        // MoveToImmutable requires.
        var envelopes = ImmutableArray.CreateBuilder<MiniScenarioRuntimeEffectEnvelope>(decision.Effects.Length);
        foreach (var effect in decision.Effects)
        {
            envelopes.Add(new MiniScenarioRuntimeEffectEnvelope(generation, takeId, effect));
        }

        return new MiniScenarioRuntimeTakeTransition(
            MiniTakeCommandResult.Accepted(_state.Take),
            envelopes.MoveToImmutable());
    }

    /// <summary>
    /// Rejects without consulting the reducer, echoing the current take state with no effects.
    /// </summary>
    private MiniScenarioRuntimeTakeTransition RejectTake(MiniTakeRejectionReason reason)
    {
        return new MiniScenarioRuntimeTakeTransition(
            MiniTakeCommandResult.Rejected(_state.Take, reason),
            []);
    }

    /// <summary>
    /// A missing generation reads as 0, so only a positive generation together with a non-null id
    /// counts as an identity.
    /// </summary>
    private bool TryGetTakeIdentity(out long generation, out MiniTakeId takeId)
    {
        generation = _state.Take.SessionGeneration ?? 0;
        takeId = _state.Take.TakeId!;
        return generation > 0 && takeId is not null;
    }

    private MiniTakeRejectionReason GetMissingIdentityRejection()
    {
        return MiniTakeRejectionReason.InvalidState;
    }

    /// <summary>
    /// 0 passes here, but BeginCountdown throws for it, so a zero countdown must never be turned
    /// into a countdown effect.
    /// </summary>
    private static bool IsSupportedCountdown(int countdownSeconds)
    {
        return countdownSeconds is 0 or 3 or 5 or 10 or 15;
    }

    /// <summary>
    /// Only the three reasons a session command can meet are mapped; any other, None included,
    /// throws InvalidOperationException.
    /// </summary>
    private static ScenarioSessionRejectionReason MapSessionRejection(MiniScenarioRuntimeRejectionReason reason)
    {
        return reason switch
        {
            MiniScenarioRuntimeRejectionReason.NoOpenScenario => ScenarioSessionRejectionReason.NoOpenScenario,
            MiniScenarioRuntimeRejectionReason.ScenarioAlreadyOpen => ScenarioSessionRejectionReason.ScenarioAlreadyOpen,
            MiniScenarioRuntimeRejectionReason.TakeInProgress => ScenarioSessionRejectionReason.TakeInProgress,
            _ => throw new InvalidOperationException("Runtime produced a rejection that is not valid for the scenario session port.")
        };
    }

    /// <summary>
    /// ScenarioAlreadyOpen and TakeInProgress have no take-side counterpart and collapse into
    /// InvalidState; None and undefined values throw.
    /// </summary>
    private static MiniTakeRejectionReason MapTakeRejection(MiniScenarioRuntimeRejectionReason reason)
    {
        return reason switch
        {
            MiniScenarioRuntimeRejectionReason.NoOpenScenario => MiniTakeRejectionReason.NoOpenScenario,
            MiniScenarioRuntimeRejectionReason.ScenarioAlreadyOpen => MiniTakeRejectionReason.InvalidState,
            MiniScenarioRuntimeRejectionReason.TakeInProgress => MiniTakeRejectionReason.InvalidState,
            MiniScenarioRuntimeRejectionReason.StaleSession => MiniTakeRejectionReason.StaleSession,
            MiniScenarioRuntimeRejectionReason.StaleTake => MiniTakeRejectionReason.StaleTake,
            MiniScenarioRuntimeRejectionReason.DuplicateCompletion => MiniTakeRejectionReason.DuplicateCompletion,
            MiniScenarioRuntimeRejectionReason.InvalidState => MiniTakeRejectionReason.InvalidState,
            _ => throw new InvalidOperationException("Runtime produced a rejection that is not valid for the take controller port.")
        };
    }

    private void EnsureActive()
    {
        ObjectDisposedException.ThrowIf(!_active, this);
    }
}
