/*
 * Represents one immutable runtime signal: a kind plus whichever of snapshot, session generation,
 * take ids, countdown and failure code that kind needs, with every other field null. Instances
 * come only from the static factories because the constructor is private. Each factory validates
 * its inputs, so a signal with a non-positive generation, a null take id, an unsupported countdown
 * or an undefined failure code cannot be built. Open carries a snapshot, Close and ResetScroll
 * carry nothing, and Start and StartOver carry a countdown. The remaining factories carry a
 * generation and take id, with Fail adding a failure code.
 */
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Domain.Mini.Takes;

namespace CallaVia.Studio.Services.Mini.Runtime;

/// <summary>
/// Carries runtime-owned sequential Mini signals only. It deliberately exposes
/// no sink publication category, audio payload, transcript chunk, speech
/// request, model correlation, replay geometry, or cancellation-token concept.
/// </summary>
internal sealed class MiniScenarioRuntimeSignal
{
    /// <summary>
    /// Optional fields arrive as null, and CompleteWithoutRestart stays false unless a factory
    /// passes true.
    /// </summary>
    private MiniScenarioRuntimeSignal(
        MiniScenarioRuntimeSignalKind kind,
        ScenarioSessionSnapshot? snapshot,
        long? sessionGeneration,
        MiniTakeId? takeId,
        MiniTakeId? nextTakeId,
        int? countdownSeconds,
        MiniTakeFailureCode? failureCode,
        bool completeWithoutRestart = false)
    {
        Kind = kind;
        Snapshot = snapshot;
        SessionGeneration = sessionGeneration;
        TakeId = takeId;
        NextTakeId = nextTakeId;
        CountdownSeconds = countdownSeconds;
        FailureCode = failureCode;
        CompleteWithoutRestart = completeWithoutRestart;
    }

    public MiniScenarioRuntimeSignalKind Kind { get; }

    public ScenarioSessionSnapshot? Snapshot { get; }

    public long? SessionGeneration { get; }

    public MiniTakeId? TakeId { get; }

    public MiniTakeId? NextTakeId { get; }

    public int? CountdownSeconds { get; }

    public MiniTakeFailureCode? FailureCode { get; }

    /// <summary>
    /// Only orchestrated speech restart sets this: it restores editing after a
    /// current visible rejection without a second countdown. Public input and
    /// direct status effects always leave the fail-closed value false.
    /// </summary>
    public bool CompleteWithoutRestart { get; }

    /// <summary>
    /// Open is the only factory that sets Snapshot; it leaves the generation and take fields null.
    /// </summary>
    public static MiniScenarioRuntimeSignal Open(ScenarioSessionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return new(
            MiniScenarioRuntimeSignalKind.Open,
            snapshot,
            null,
            null,
            null,
            null,
            null);
    }

    public static MiniScenarioRuntimeSignal Close()
        => CreateParameterless(MiniScenarioRuntimeSignalKind.Close);

    public static MiniScenarioRuntimeSignal ResetScroll()
        => CreateParameterless(MiniScenarioRuntimeSignalKind.ResetScroll);

    /// <summary>
    /// Example: Start(1, id, 3) passes, Start(0, id, 3) throws for the generation, and Start(1, id,
    /// 4) throws for the countdown.
    /// </summary>
    public static MiniScenarioRuntimeSignal Start(
        long sessionGeneration,
        MiniTakeId takeId,
        int countdownSeconds)
    {
        ValidateIdentity(sessionGeneration, takeId);
        ValidateCountdown(countdownSeconds);
        return new(
            MiniScenarioRuntimeSignalKind.Start,
            null,
            sessionGeneration,
            takeId,
            null,
            countdownSeconds,
            null);
    }

    public static MiniScenarioRuntimeSignal CountdownElapsed(
        long sessionGeneration,
        MiniTakeId takeId)
        => CreateOutcome(
            MiniScenarioRuntimeSignalKind.CountdownElapsed,
            sessionGeneration,
            takeId);

    public static MiniScenarioRuntimeSignal CancelCountdown(
        long sessionGeneration,
        MiniTakeId takeId)
        => CreateOutcome(
            MiniScenarioRuntimeSignalKind.CancelCountdown,
            sessionGeneration,
            takeId);

    public static MiniScenarioRuntimeSignal RecordingStarted(
        long sessionGeneration,
        MiniTakeId takeId)
        => CreateOutcome(
            MiniScenarioRuntimeSignalKind.RecordingStarted,
            sessionGeneration,
            takeId);

    public static MiniScenarioRuntimeSignal Stop(
        long sessionGeneration,
        MiniTakeId takeId)
        => CreateOutcome(
            MiniScenarioRuntimeSignalKind.Stop,
            sessionGeneration,
            takeId);

    /// <summary>
    /// StartOver keeps both the current and the next take id; the explicit null check runs before
    /// ValidateIdentity, so a null current id throws before the generation is checked.
    /// </summary>
    public static MiniScenarioRuntimeSignal StartOver(
        long sessionGeneration,
        MiniTakeId currentTakeId,
        MiniTakeId nextTakeId,
        int countdownSeconds)
    {
        ArgumentNullException.ThrowIfNull(currentTakeId);
        ValidateIdentity(sessionGeneration, currentTakeId);
        ArgumentNullException.ThrowIfNull(nextTakeId);
        // Reusing the current id is refused, so a restart always names a different take.
        if (currentTakeId == nextTakeId)
        {
            throw new ArgumentException(
                "A restarted take requires a new take identifier.",
                nameof(nextTakeId));
        }

        ValidateCountdown(countdownSeconds);
        return new(
            MiniScenarioRuntimeSignalKind.StartOver,
            null,
            sessionGeneration,
            currentTakeId,
            nextTakeId,
            countdownSeconds,
            null);
    }

    public static MiniScenarioRuntimeSignal PublicationSucceeded(
        long sessionGeneration,
        MiniTakeId takeId)
        => CreateOutcome(
            MiniScenarioRuntimeSignalKind.PublicationSucceeded,
            sessionGeneration,
            takeId);

    public static MiniScenarioRuntimeSignal RejectionSucceeded(
        long sessionGeneration,
        MiniTakeId takeId)
        => CreateOutcome(
            MiniScenarioRuntimeSignalKind.RejectionSucceeded,
            sessionGeneration,
            takeId);

    /// <summary>
    /// Yields the same RejectionSucceeded kind as RejectionSucceeded, but it is the only factory
    /// that sets CompleteWithoutRestart to true.
    /// </summary>
    public static MiniScenarioRuntimeSignal RejectionSucceededWithoutRestart(
        long sessionGeneration,
        MiniTakeId takeId)
    {
        ValidateIdentity(sessionGeneration, takeId);
        return new(
            MiniScenarioRuntimeSignalKind.RejectionSucceeded,
            null,
            sessionGeneration,
            takeId,
            null,
            null,
            null,
            true);
    }

    public static MiniScenarioRuntimeSignal Fail(
        long sessionGeneration,
        MiniTakeId takeId,
        MiniTakeFailureCode failureCode)
    {
        ValidateIdentity(sessionGeneration, takeId);
        // Enum.IsDefined rejects a value cast from an integer that matches no named member of the
        // enum.
        if (!Enum.IsDefined(failureCode))
        {
            throw new ArgumentOutOfRangeException(
                nameof(failureCode),
                failureCode,
                "Take failure code is not defined.");
        }

        return new(
            MiniScenarioRuntimeSignalKind.Fail,
            null,
            sessionGeneration,
            takeId,
            null,
            null,
            failureCode);
    }

        private static MiniScenarioRuntimeSignal CreateParameterless(
        MiniScenarioRuntimeSignalKind kind)
        => new(kind, null, null, null, null, null, null);

    /// <summary>
    /// Shared builder for signals that carry only a generation and a take id; CountdownElapsed,
    /// CancelCountdown, RecordingStarted, Stop, PublicationSucceeded and RejectionSucceeded all
    /// route here.
    /// </summary>
    private static MiniScenarioRuntimeSignal CreateOutcome(
        MiniScenarioRuntimeSignalKind kind,
        long sessionGeneration,
        MiniTakeId takeId)
    {
        ValidateIdentity(sessionGeneration, takeId);
        return new(
            kind,
            null,
            sessionGeneration,
            takeId,
            null,
            null,
            null);
    }

    /// <summary>
    /// The generation must be at least 1, so a signal can never carry the zero take generation held
    /// by the initial runtime state.
    /// </summary>
    private static void ValidateIdentity(long sessionGeneration, MiniTakeId takeId)
    {
        if (sessionGeneration <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sessionGeneration),
                sessionGeneration,
                "Session generation must be positive.");
        }

        ArgumentNullException.ThrowIfNull(takeId);
    }

    /// <summary>
    /// Only these five countdown lengths are accepted; any other value, including a negative one,
    /// throws.
    /// </summary>
    private static void ValidateCountdown(int countdownSeconds)
    {
        if (countdownSeconds is not 0 and not 3 and not 5 and not 10 and not 15)
        {
            throw new ArgumentOutOfRangeException(
                nameof(countdownSeconds),
                countdownSeconds,
                "Countdown must be 0, 3, 5, 10, or 15 seconds.");
        }
    }
}
