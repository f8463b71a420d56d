/*
 * Validated snapshot of one recording take's lifecycle: phase, session generation, take
 * identifier, terminal intent, an optional pending restart (a new take identifier plus a
 * countdown) and an optional failure code. The constructor runs four validators in order (enum
 * ranges, identity, pending-restart pairing, then per-phase combinations) and assigns properties
 * only after all of them pass, so every constructed instance satisfies each rule. The static Idle
 * instance is a shared snapshot that carries no identity or terminal data.
 */
namespace CallaVia.Studio.Domain.Mini.Takes;

/// <summary>Immutable diagnostic snapshot of the serialized recording-take lifecycle.</summary>
public sealed class MiniTakeLifecycleState
{
    public MiniTakeLifecycleState(
        MiniTakePhase phase,
        long? sessionGeneration,
        MiniTakeId? takeId,
        MiniTakeTerminalIntent terminalIntent = MiniTakeTerminalIntent.None,
        MiniTakeId? pendingRestartTakeId = null,
        int? pendingRestartCountdownSeconds = null,
        MiniTakeFailureCode? failureCode = null)
    {
        // Enum checks run first, so the later phase switch and failure-code patterns only ever see
        // declared values.
        ValidateEnums(phase, terminalIntent, failureCode);
        ValidateIdentity(phase, sessionGeneration, takeId);
        ValidatePendingRestart(takeId, pendingRestartTakeId, pendingRestartCountdownSeconds);
        ValidatePhase(
            phase,
            terminalIntent,
            pendingRestartTakeId,
            pendingRestartCountdownSeconds,
            failureCode);

        Phase = phase;
        SessionGeneration = sessionGeneration;
        TakeId = takeId;
        TerminalIntent = terminalIntent;
        PendingRestartTakeId = pendingRestartTakeId;
        PendingRestartCountdownSeconds = pendingRestartCountdownSeconds;
        FailureCode = failureCode;
    }

    /// <summary>
    /// Shared idle snapshot built through the same constructor, so it passes the Idle rules: no
    /// generation, take, intent, restart or failure.
    /// </summary>
    public static MiniTakeLifecycleState Idle { get; } = new(
        MiniTakePhase.Idle,
        sessionGeneration: null,
        takeId: null,
        MiniTakeTerminalIntent.None,
        pendingRestartTakeId: null,
        pendingRestartCountdownSeconds: null,
        failureCode: null);

    public MiniTakePhase Phase { get; }

    public long? SessionGeneration { get; }

    public MiniTakeId? TakeId { get; }

    public MiniTakeTerminalIntent TerminalIntent { get; }

    public MiniTakeId? PendingRestartTakeId { get; }

    public int? PendingRestartCountdownSeconds { get; }

    public MiniTakeFailureCode? FailureCode { get; }

    private static void ValidateEnums(
        MiniTakePhase phase,
        MiniTakeTerminalIntent terminalIntent,
        MiniTakeFailureCode? failureCode)
    {
        if (!Enum.IsDefined(phase))
        {
            throw new ArgumentOutOfRangeException(nameof(phase), phase, "Take phase is not defined.");
        }

        if (!Enum.IsDefined(terminalIntent))
        {
            throw new ArgumentOutOfRangeException(
                nameof(terminalIntent),
                terminalIntent,
                "Take terminal intent is not defined.");
        }

        if (failureCode is not null && !Enum.IsDefined(failureCode.Value))
        {
            throw new ArgumentOutOfRangeException(
                nameof(failureCode),
                failureCode,
                "Take failure code is not defined.");
        }
    }

    private static void ValidateIdentity(
        MiniTakePhase phase,
        long? sessionGeneration,
        MiniTakeId? takeId)
    {
        // Idle must carry neither a generation nor a take; every other phase needs a generation of
        // at least 1 and a take identifier. For example, phase Recording with generation 0 throws
        // ArgumentOutOfRangeException.
        if (phase == MiniTakePhase.Idle)
        {
            if (sessionGeneration is not null || takeId is not null)
            {
                throw new ArgumentException("Idle take state cannot retain an active identity.");
            }
        }
        else if (sessionGeneration is null or <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sessionGeneration),
                sessionGeneration,
                "An active take state requires a positive session generation.");
        }
        else
        {
            ArgumentNullException.ThrowIfNull(takeId);
        }
    }

    private static void ValidatePendingRestart(
        MiniTakeId? takeId,
        MiniTakeId? pendingRestartTakeId,
        int? pendingRestartCountdownSeconds)
    {
        // The two pending-restart values must be null together or set together; an identifier
        // without a countdown throws.
        if ((pendingRestartTakeId is null) != pendingRestartCountdownSeconds is null)
        {
            throw new ArgumentException(
                "Pending restart take identifier and countdown must be specified together.");
        }

        // The countdown must be one of 0, 3, 5, 10 or 15 seconds; 0 is allowed, so a restart with
        // a zero-second countdown is representable.
        if (pendingRestartCountdownSeconds is not null and not (0 or 3 or 5 or 10 or 15))
        {
            throw new ArgumentOutOfRangeException(
                nameof(pendingRestartCountdownSeconds),
                pendingRestartCountdownSeconds,
                "Pending restart countdown must be 0, 3, 5, 10, or 15 seconds.");
        }

        // Record equality compares identifiers by their Guid value, so a restart that reuses the
        // current take's Guid is rejected even when the two instances differ.
        if (pendingRestartTakeId is not null && pendingRestartTakeId == takeId)
        {
            throw new ArgumentException(
                "Pending restart take identifier must differ from the current take identifier.",
                nameof(pendingRestartTakeId));
        }
    }

    private static void ValidatePhase(
        MiniTakePhase phase,
        MiniTakeTerminalIntent terminalIntent,
        MiniTakeId? pendingRestartTakeId,
        int? pendingRestartCountdownSeconds,
        MiniTakeFailureCode? failureCode)
    {
        // After ValidatePendingRestart both values are either set or null, so this reduces to
        // whether a restart is queued.
        bool pendingRestart = pendingRestartTakeId is not null && pendingRestartCountdownSeconds is not null;

        switch (phase)
        {
            case MiniTakePhase.Idle:
                Require(
                    terminalIntent == MiniTakeTerminalIntent.None && !pendingRestart && failureCode is null,
                    "Idle take state cannot retain intent, pending restart, or failure.");
                break;

            // The three pre-terminal phases share Idle's rule: no intent, restart or failure is
            // held until a take reaches Publishing, Discarding or Faulted.
            case MiniTakePhase.Countdown:
            case MiniTakePhase.Starting:
            case MiniTakePhase.Recording:
                Require(
                    terminalIntent == MiniTakeTerminalIntent.None && !pendingRestart && failureCode is null,
                    "Countdown, starting, and recording states cannot retain terminal data.");
                break;

            // Publishing either keeps the take with no restart queued or rejects it with a restart
            // already queued; intent None is refused here.
            case MiniTakePhase.Publishing:
                Require(
                    failureCode is null,
                    "Publishing state cannot retain a failure.");
                Require(
                    (terminalIntent == MiniTakeTerminalIntent.Keep && !pendingRestart)
                        || (terminalIntent == MiniTakeTerminalIntent.RejectAndRestart && pendingRestart),
                    "Publishing state requires a complete terminal intent.");
                break;

            // Discarding is accepted only as reject-and-restart, so it always carries the queued
            // restart and never a failure.
            case MiniTakePhase.Discarding:
                Require(
                    terminalIntent == MiniTakeTerminalIntent.RejectAndRestart && pendingRestart && failureCode is null,
                    "Discarding state requires a pending restart and no failure.");
                break;

            // Each intent is tied to the stages it could have failed in: None goes with Starting
            // or Recording failures, Keep with Publishing, and RejectAndRestart with Publishing or
            // Discarding plus a pending restart. For example, Faulted with Keep and failure
            // Discarding throws.
            case MiniTakePhase.Faulted:
                Require(failureCode is not null, "Faulted state requires a failure code.");
                Require(
                    terminalIntent switch
                    {
                        MiniTakeTerminalIntent.None => !pendingRestart
                            && failureCode is MiniTakeFailureCode.Starting or MiniTakeFailureCode.Recording,
                        MiniTakeTerminalIntent.Keep => !pendingRestart
                            && failureCode == MiniTakeFailureCode.Publishing,
                        MiniTakeTerminalIntent.RejectAndRestart => pendingRestart
                            && failureCode is MiniTakeFailureCode.Publishing or MiniTakeFailureCode.Discarding,
                        _ => false,
                    },
                    "Faulted state terminal data does not match its failure stage.");
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(phase), phase, "Take phase is not defined.");
        }
    }

    /// <summary>
    /// Shared guard that turns a failed rule into an ArgumentException without a parameter name,
    /// since each rule spans several arguments.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new ArgumentException(message);
        }
    }
}
