/*
 * Turns each runtime signal for a scenario session into a decision that holds the next state, the
 * effects to carry out and a rejection reason. A rejected signal returns the input state with no
 * effects. Reduce dispatches by signal kind to one handler per kind. Each handler checks the take
 * phase, then the signal's session generation and take id, and builds the next state through the
 * state's Transition methods. A take normally moves from Idle to CountingDown (skipped for a zero
 * countdown), then Starting, Recording and Finalizing, and returns to Idle once publication
 * succeeds. Starting over sends the finished take through Rejecting and then begins the pending
 * take; effects such as StartRecording or RejectPublishedTake are answered later by further
 * signals.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Domain.Mini.Takes;

namespace CallaVia.Studio.Services.Mini.Runtime;

/// <summary>
/// Holds no state of its own; each result depends only on the passed state, the signal and what the
/// state's methods return.
/// </summary>
internal static class MiniScenarioRuntimeReducer
{
    /// <summary>
    /// Signal kinds without a case below throw InvalidOperationException instead of producing a
    /// rejection decision.
    /// </summary>
    public static MiniScenarioRuntimeDecision Reduce(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(signal);
        return signal.Kind switch
        {
            MiniScenarioRuntimeSignalKind.Open => ReduceOpen(state, signal),
            MiniScenarioRuntimeSignalKind.Close => ReduceClose(state),
            MiniScenarioRuntimeSignalKind.ResetScroll => ReduceResetScroll(state),
            MiniScenarioRuntimeSignalKind.Start => ReduceStart(state, signal),
            MiniScenarioRuntimeSignalKind.CountdownElapsed => ReduceCountdownElapsed(state, signal),
            MiniScenarioRuntimeSignalKind.RecordingStarted => ReduceRecordingStarted(state, signal),
            MiniScenarioRuntimeSignalKind.CancelCountdown => ReduceCancelCountdown(state, signal),
            MiniScenarioRuntimeSignalKind.Stop => ReduceStop(state, signal),
            MiniScenarioRuntimeSignalKind.StartOver => ReduceStartOver(state, signal),
            MiniScenarioRuntimeSignalKind.PublicationSucceeded => ReducePublicationSucceeded(state, signal),
            MiniScenarioRuntimeSignalKind.RejectionSucceeded => ReduceRejectionSucceeded(state, signal),
            MiniScenarioRuntimeSignalKind.Fail => ReduceFailure(state, signal),
            _ => throw new InvalidOperationException("Runtime signal kind is not supported.")
        };
    }

    /// <summary>
    /// Opening requires that no scenario is open and that the state reports the snapshot's
    /// generation as new; the session starts with the teleprompter at Start.
    /// </summary>
    private static MiniScenarioRuntimeDecision ReduceOpen(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal)
    {
        // An open session is recognised by a non-null snapshot; this check runs first, so
        // reopening while open reports ScenarioAlreadyOpen even for a stale generation.
        if (state.Scenario.Snapshot is not null)
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.ScenarioAlreadyOpen);
        }

        if (!state.IsNewScenarioGeneration(signal.Snapshot.Generation))
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.StaleSession);
        }

        var scenario = new ScenarioSessionState(signal.Snapshot, ScenarioTeleprompterPosition.Start);
        return Accept(state.OpenSession(scenario));
    }

    /// <summary>
    /// Closing with no snapshot is rejected as NoOpenScenario; the take phase is not checked here.
    /// </summary>
    private static MiniScenarioRuntimeDecision ReduceClose(MiniScenarioRuntimeState state)
    {
        return state.Scenario.Snapshot is null
            ? Reject(state, MiniScenarioRuntimeRejectionReason.NoOpenScenario)
            : Accept(state.CloseSession());
    }

    /// <summary>
    /// Rewinds the teleprompter to Start whenever a scenario is open and leaves the take lifecycle
    /// unchanged. The ResetScroll effect is emitted only when the document has non-whitespace text,
    /// so an empty script moves the position without asking for a scroll.
    /// </summary>
    private static MiniScenarioRuntimeDecision ReduceResetScroll(MiniScenarioRuntimeState state)
    {
        var snapshot = state.Scenario.Snapshot;
        if (snapshot is null)
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.NoOpenScenario);
        }

        var scenario = new ScenarioSessionState(snapshot, ScenarioTeleprompterPosition.Start);
        return !HasScenarioText(state.Scenario)
            ? Accept(state.Transition(scenario, state.Take))
            : Accept(state.Transition(scenario, state.Take), ImmutableArray.Create(
            MiniScenarioRuntimeEffect.ResetScroll()));
    }

    /// <summary>
    /// Only an Idle take can start, and the state must accept the generation as new for takes; the
    /// null-forgiving reads assume Start signals carry a generation, a take id and a countdown.
    /// </summary>
    private static MiniScenarioRuntimeDecision ReduceStart(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal)
    {
        if (state.Take.Phase != MiniTakePhase.Idle)
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.InvalidState);
        }

        var generation = signal.SessionGeneration!.Value;
        if (!state.IsNewTakeGeneration(generation))
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.StaleSession);
        }

        // BeginTake still refuses a take id the state has already used.
        return BeginTake(
            state,
            generation,
            signal.TakeId!,
            signal.CountdownSeconds!.Value);
    }

    /// <summary>
    /// Moves CountingDown to Starting for the same generation and take and emits StartRecording;
    /// because the phase is checked first, a late elapse after a cancel (take now Idle) reports
    /// InvalidState rather than StaleTake.
    /// </summary>
    private static MiniScenarioRuntimeDecision ReduceCountdownElapsed(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal)
    {
        if (state.Take.Phase != MiniTakePhase.CountingDown)
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.InvalidState);
        }

        var identityReason = GetIdentityRejection(state, signal);
        if (identityReason != MiniScenarioRuntimeRejectionReason.None)
        {
            return Reject(state, identityReason);
        }

        var lifecycle = new MiniTakeLifecycleState(
            MiniTakePhase.Starting,
            state.Take.SessionGeneration,
            state.Take.TakeId);
        return Accept(
            state.Transition(state.Scenario, lifecycle),
            ImmutableArray.Create(MiniScenarioRuntimeEffect.StartRecording()));
    }

    /// <summary>
    /// Starting becomes Recording with no effects; a zero-second take reaches Starting straight
    /// from BeginTake, so this is also its first confirmation.
    /// </summary>
    private static MiniScenarioRuntimeDecision ReduceRecordingStarted(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal)
    {
        if (state.Take.Phase != MiniTakePhase.Starting)
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.InvalidState);
        }

        var identityReason = GetIdentityRejection(state, signal);
        if (identityReason != MiniScenarioRuntimeRejectionReason.None)
        {
            return Reject(state, identityReason);
        }

        var lifecycle = new MiniTakeLifecycleState(
            MiniTakePhase.Recording,
            state.Take.SessionGeneration,
            state.Take.TakeId);
        return Accept(state.Transition(state.Scenario, lifecycle));
    }

    /// <summary>
    /// Valid only while counting down; the take is dropped by returning the Idle lifecycle, and no
    /// effect is emitted.
    /// </summary>
    private static MiniScenarioRuntimeDecision ReduceCancelCountdown(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal)
    {
        if (state.Take.Phase != MiniTakePhase.CountingDown)
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.InvalidState);
        }

        var identityReason = GetIdentityRejection(state, signal);
        return identityReason != MiniScenarioRuntimeRejectionReason.None
            ? Reject(state, identityReason)
            : Accept(state.Transition(state.Scenario, MiniTakeLifecycleState.Idle));
    }

    /// <summary>
    /// Stops a Recording take with the AcceptAndPublish intent, which ReducePublicationSucceeded
    /// later reads to return to Idle instead of discarding.
    /// </summary>
    private static MiniScenarioRuntimeDecision ReduceStop(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal)
    {
        if (state.Take.Phase != MiniTakePhase.Recording)
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.InvalidState);
        }

        var identityReason = GetIdentityRejection(state, signal);
        if (identityReason != MiniScenarioRuntimeRejectionReason.None)
        {
            return Reject(state, identityReason);
        }

        var lifecycle = new MiniTakeLifecycleState(
            MiniTakePhase.Finalizing,
            state.Take.SessionGeneration,
            state.Take.TakeId,
            MiniTakeTerminalIntent.AcceptAndPublish);
        return Accept(
            state.Transition(state.Scenario, lifecycle),
            ImmutableArray.Create(MiniScenarioRuntimeEffect.StopRecording()));
    }

    /// <summary>
    /// Restarts from Recording or Failed. From Recording the next take does not begin at once: the
    /// current take is stopped with the Discard intent, and the next take id and countdown are
    /// parked until ReduceRejectionSucceeded begins them. From Failed it either retries a failed
    /// discard or begins the next take directly.
    /// </summary>
    private static MiniScenarioRuntimeDecision ReduceStartOver(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal)
    {
        if (state.Take.Phase is not (MiniTakePhase.Recording or MiniTakePhase.Failed))
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.InvalidState);
        }

        var identityReason = GetIdentityRejection(state, signal);
        if (identityReason != MiniScenarioRuntimeRejectionReason.None)
        {
            return Reject(state, identityReason);
        }

        // After a failed discard the pending restart is fixed: the intent must still be Discard
        // and the signal must repeat the same next take id and countdown. Example: with pending id
        // X and countdown 3, StartOver with X and 3 passes, while X and 5 is InvalidState.
        if (state.Take.Phase == MiniTakePhase.Failed &&
            state.Take.FailureCode == MiniTakeFailureCode.PublishedTakeDiscardFailed &&
            (state.Take.TerminalIntent != MiniTakeTerminalIntent.Discard ||
             state.Take.PendingRestartTakeId != signal.NextTakeId ||
             state.Take.PendingRestartCountdownSeconds != signal.CountdownSeconds))
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.InvalidState);
        }

        // Retries the rejection by returning to Rejecting with all pending data kept; no take is
        // begun here, and the used-id check below is not reached.
        if (state.Take.Phase == MiniTakePhase.Failed &&
            state.Take.FailureCode == MiniTakeFailureCode.PublishedTakeDiscardFailed)
        {
            var lifecycle = new MiniTakeLifecycleState(
                MiniTakePhase.Rejecting,
                state.Take.SessionGeneration,
                state.Take.TakeId,
                state.Take.TerminalIntent,
                state.Take.PendingRestartTakeId,
                state.Take.PendingRestartCountdownSeconds);
            return Accept(
                state.Transition(state.Scenario, lifecycle),
                ImmutableArray.Create(MiniScenarioRuntimeEffect.RejectPublishedTake()));
        }

        // A reused next id is refused here, before the Recording take is stopped, rather than
        // after its discard.
        if (state.HasUsedTakeId(signal.NextTakeId))
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.InvalidState);
        }

        // Any other failed take is simply replaced: the next take begins under the same session
        // generation, with no discard of the failed one.
        if (state.Take.Phase == MiniTakePhase.Failed)
        {
            return BeginTake(
                state,
                state.Take.SessionGeneration!.Value,
                signal.NextTakeId!,
                signal.CountdownSeconds!.Value);
        }

        // Finalizing with the Discard intent; StopRecording leads to a publication completion,
        // which ReducePublicationSucceeded turns into a rejection.
        var restart = state.Transition(
            state.Scenario,
            new MiniTakeLifecycleState(
                MiniTakePhase.Finalizing,
                state.Take.SessionGeneration,
                state.Take.TakeId,
                MiniTakeTerminalIntent.Discard,
                signal.NextTakeId,
                signal.CountdownSeconds));
        return Accept(restart, ImmutableArray.Create(MiniScenarioRuntimeEffect.StopRecording()));
    }

    /// <summary>
    /// Only the session generation is checked before the take id, so that a mismatch can be
    /// classified: a pair that already holds a publication receipt is a DuplicateCompletion, and
    /// anything else is a StaleTake.
    /// </summary>
    private static MiniScenarioRuntimeDecision ReducePublicationSucceeded(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal)
    {
        var identityReason = GetSessionRejection(state, signal);
        if (identityReason != MiniScenarioRuntimeRejectionReason.None)
        {
            return Reject(state, identityReason);
        }

        var generation = signal.SessionGeneration!.Value;
        var takeId = signal.TakeId!;
        if (state.Take.TakeId != takeId)
        {
            var reason = state.HasPublicationReceipt(generation, takeId)
                ? MiniScenarioRuntimeRejectionReason.DuplicateCompletion
                : MiniScenarioRuntimeRejectionReason.StaleTake;
            return Reject(state, reason);
        }

        // Rejecting means this take's publication was already handled and its discard is under
        // way, so another completion is a duplicate.
        if (state.Take.Phase == MiniTakePhase.Rejecting)
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.DuplicateCompletion);
        }

        // A completion that arrives while still Recording is treated as if Stop had come first:
        // the local state is replaced by Finalizing with AcceptAndPublish, so the checks below see
        // that phase. Idle, CountingDown, Starting and Failed are InvalidState.
        if (state.Take.Phase == MiniTakePhase.Recording)
        {
            state = state.Transition(
                state.Scenario,
                new MiniTakeLifecycleState(
                    MiniTakePhase.Finalizing,
                    state.Take.SessionGeneration,
                    state.Take.TakeId,
                    MiniTakeTerminalIntent.AcceptAndPublish));
        }
        else if (state.Take.Phase != MiniTakePhase.Finalizing)
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.InvalidState);
        }

        // An accepted take returns to Idle and stores a publication receipt for its generation and
        // take id, which turns any repeat into DuplicateCompletion; the teleprompter rewinds, and
        // ResetScroll is emitted only when there is script text.
        if (state.Take.TerminalIntent == MiniTakeTerminalIntent.AcceptAndPublish)
        {
            if (HasScenarioText(state.Scenario))
            {
                var reset = new ScenarioSessionState(
                    state.Scenario.Snapshot!,
                    ScenarioTeleprompterPosition.Start);
                return Accept(
                    state.TransitionWithPublicationReceipt(
                        reset,
                        MiniTakeLifecycleState.Idle,
                        generation,
                        takeId),
                    ImmutableArray.Create(MiniScenarioRuntimeEffect.ResetScroll()));
            }

            return Accept(state.TransitionWithPublicationReceipt(
                state.Scenario,
                MiniTakeLifecycleState.Idle,
                generation,
                takeId));
        }

        // Discard intent: the take moves to Rejecting with the pending restart kept, records the
        // publication receipt and requests RejectPublishedTake.
        var lifecycle = new MiniTakeLifecycleState(
            MiniTakePhase.Rejecting,
            state.Take.SessionGeneration,
            state.Take.TakeId,
            MiniTakeTerminalIntent.Discard,
            state.Take.PendingRestartTakeId,
            state.Take.PendingRestartCountdownSeconds);
        return Accept(
            state.TransitionWithPublicationReceipt(state.Scenario, lifecycle, generation, takeId),
            ImmutableArray.Create(MiniScenarioRuntimeEffect.RejectPublishedTake()));
    }

    /// <summary>
    /// Mirrors publication: the session is checked first, then a mismatched take id is a duplicate
    /// when a rejection receipt exists and stale otherwise; only a Rejecting take may complete.
    /// </summary>
    private static MiniScenarioRuntimeDecision ReduceRejectionSucceeded(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal)
    {
        var identityReason = GetSessionRejection(state, signal);
        if (identityReason != MiniScenarioRuntimeRejectionReason.None)
        {
            return Reject(state, identityReason);
        }

        var generation = signal.SessionGeneration!.Value;
        var takeId = signal.TakeId!;
        if (state.Take.TakeId != takeId)
        {
            var reason = state.HasRejectionReceipt(generation, takeId)
                ? MiniScenarioRuntimeRejectionReason.DuplicateCompletion
                : MiniScenarioRuntimeRejectionReason.StaleTake;
            return Reject(state, reason);
        }

        if (state.Take.Phase != MiniTakePhase.Rejecting)
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.InvalidState);
        }

        // With CompleteWithoutRestart the pending restart is dropped, and the take returns to Idle
        // with a rejection receipt.
        if (signal.CompleteWithoutRestart)
        {
            return Accept(state.TransitionWithRejectionReceipt(
                state.Scenario,
                MiniTakeLifecycleState.Idle,
                generation,
                takeId));
        }

        // Otherwise the parked id and countdown begin the next take under the same generation. The
        // receipt is added to BeginTake's resulting state and its effects are kept. If BeginTake
        // rejects, that rejection is returned as is, with no receipt and the take still Rejecting.
        var restart = BeginTake(
            state,
            state.Take.SessionGeneration!.Value,
            state.Take.PendingRestartTakeId!,
            state.Take.PendingRestartCountdownSeconds!.Value);
        return restart.IsAccepted
            ? Accept(
                restart.NextState.TransitionWithRejectionReceipt(
                    restart.NextState.Scenario,
                    restart.NextState.Take,
                    generation,
                    takeId),
                restart.Effects)
            : restart;
    }

    /// <summary>
    /// Idle and Failed are refused. Each other phase accepts only one failure code, so, for
    /// example, RecordingFailed during Finalizing is InvalidState.
    /// </summary>
    private static MiniScenarioRuntimeDecision ReduceFailure(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal)
    {
        if (state.Take.Phase is MiniTakePhase.Idle or MiniTakePhase.Failed)
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.InvalidState);
        }

        var identityReason = GetIdentityRejection(state, signal);
        if (identityReason != MiniScenarioRuntimeRejectionReason.None)
        {
            return Reject(state, identityReason);
        }

        // The null-forgiving read assumes Fail signals carry a failure code.
        var failureCode = signal.FailureCode!.Value;
        if (!IsFailureValidForPhase(state.Take.Phase, failureCode))
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.InvalidState);
        }

        // The intent and pending restart carry over into Failed, so StartOver can retry a failed
        // discard with the same restart.
        var lifecycle = new MiniTakeLifecycleState(
            MiniTakePhase.Failed,
            state.Take.SessionGeneration,
            state.Take.TakeId,
            state.Take.TerminalIntent,
            state.Take.PendingRestartTakeId,
            state.Take.PendingRestartCountdownSeconds,
            failureCode);
        return Accept(state.Transition(state.Scenario, lifecycle));
    }

    /// <summary>
    /// Shared start of a take for Start, for StartOver from Failed and for the restart after a
    /// rejection. A zero countdown skips CountingDown and requests StartRecording at once. Example:
    /// countdown 3 with script text gives CountingDown with ResetScroll then BeginCountdown(3);
    /// countdown 0 without text gives Starting with only StartRecording.
    /// </summary>
    private static MiniScenarioRuntimeDecision BeginTake(
        MiniScenarioRuntimeState state,
        long generation,
        MiniTakeId takeId,
        int countdownSeconds)
    {
        if (state.HasUsedTakeId(takeId))
        {
            return Reject(state, MiniScenarioRuntimeRejectionReason.InvalidState);
        }

        // The teleprompter is rewound only when there is text, matching whether ResetScroll is
        // emitted.
        var hasScenarioText = HasScenarioText(state.Scenario);
        var scenario = hasScenarioText
            ? new ScenarioSessionState(
                state.Scenario.Snapshot!,
                ScenarioTeleprompterPosition.Start)
            : state.Scenario;

        var lifecycle = new MiniTakeLifecycleState(
            countdownSeconds == 0 ? MiniTakePhase.Starting : MiniTakePhase.CountingDown,
            generation,
            takeId);
        var startEffect = countdownSeconds == 0
            ? MiniScenarioRuntimeEffect.StartRecording()
            : MiniScenarioRuntimeEffect.BeginCountdown(countdownSeconds);
        // ResetScroll is placed ahead of the countdown or recording start in the effect list.
        var effects = hasScenarioText
            ? ImmutableArray.Create(MiniScenarioRuntimeEffect.ResetScroll(), startEffect)
            : ImmutableArray.Create(startEffect);
        return Accept(state.TransitionStartingTake(scenario, lifecycle, takeId), effects);
    }

    /// <summary>
    /// The session generation is checked before the take id, so a signal from another generation
    /// reports StaleSession even if its take id also differs.
    /// </summary>
    private static MiniScenarioRuntimeRejectionReason GetIdentityRejection(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal)
    {
        var session = GetSessionRejection(state, signal);
        return session == MiniScenarioRuntimeRejectionReason.None
            ? GetTakeRejection(state, signal)
            : session;
    }

    /// <summary>
    /// Compares against the current take generation, not the scenario generation; returns only
    /// StaleSession or None.
    /// </summary>
    private static MiniScenarioRuntimeRejectionReason GetSessionRejection(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal)
    {
        var generation = signal.SessionGeneration!.Value;
        if (!state.IsCurrentTakeGeneration(generation))
        {
            return MiniScenarioRuntimeRejectionReason.StaleSession;
        }

        return MiniScenarioRuntimeRejectionReason.None;
    }

    /// <summary>
    /// False when no scenario is open or the text is empty or whitespace-only.
    /// </summary>
    private static bool HasScenarioText(ScenarioSessionState scenario) =>
        !string.IsNullOrWhiteSpace(scenario.Snapshot?.Document.Text);

    /// <summary>
    /// Any difference between the current take id and the signal's take id is StaleTake.
    /// </summary>
    private static MiniScenarioRuntimeRejectionReason GetTakeRejection(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeSignal signal) =>
        state.Take.TakeId != signal.TakeId
            ? MiniScenarioRuntimeRejectionReason.StaleTake
            : MiniScenarioRuntimeRejectionReason.None;

    /// <summary>
    /// Each active phase allows exactly one failure code, and CountingDown and Starting share
    /// RecordingStartFailed. Idle and Failed map to false, although ReduceFailure already rejects
    /// them earlier.
    /// </summary>
    private static bool IsFailureValidForPhase(
        MiniTakePhase phase,
        MiniTakeFailureCode failureCode)
    {
        return phase switch
        {
            MiniTakePhase.CountingDown => failureCode == MiniTakeFailureCode.RecordingStartFailed,
            MiniTakePhase.Starting => failureCode == MiniTakeFailureCode.RecordingStartFailed,
            MiniTakePhase.Recording => failureCode == MiniTakeFailureCode.RecordingFailed,
            MiniTakePhase.Finalizing => failureCode == MiniTakeFailureCode.PublicationFailed,
            MiniTakePhase.Rejecting => failureCode == MiniTakeFailureCode.PublishedTakeDiscardFailed,
            _ => false
        };
    }

    /// <summary>
    /// A default ImmutableArray throws on most member access, so omitted effects become Empty; the
    /// reason None marks acceptance.
    /// </summary>
    private static MiniScenarioRuntimeDecision Accept(
        MiniScenarioRuntimeState state,
        ImmutableArray<MiniScenarioRuntimeEffect> effects = default) =>
        new(
            state,
            effects.IsDefault ? ImmutableArray<MiniScenarioRuntimeEffect>.Empty : effects,
            MiniScenarioRuntimeRejectionReason.None);

    /// <summary>
    /// Returns the input state unchanged with no effects, so a rejected signal changes nothing
    /// beyond reporting its reason.
    /// </summary>
    private static MiniScenarioRuntimeDecision Reject(
        MiniScenarioRuntimeState state,
        MiniScenarioRuntimeRejectionReason reason) =>
        new(state, ImmutableArray<MiniScenarioRuntimeEffect>.Empty, reason);
}
