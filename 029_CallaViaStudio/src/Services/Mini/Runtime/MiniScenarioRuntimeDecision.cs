/*
 * Defines what the reducer returns and the side effects it can ask for. A decision pairs the next
 * state with either a rejection reason or a list of effects, never both, and its constructor
 * enforces that along with initialized, non-null input. Effects are created only through static
 * factories: the parameterless kinds are shared instances, and a countdown carries its seconds.
 * The coordinator wraps each effect in an envelope stamped with the session generation and take id
 * it belongs to.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Mini.Takes;

namespace CallaVia.Studio.Services.Mini.Runtime;

internal sealed class MiniScenarioRuntimeDecision
{
    public MiniScenarioRuntimeDecision(
        MiniScenarioRuntimeState nextState,
        ImmutableArray<MiniScenarioRuntimeEffect> effects,
        MiniScenarioRuntimeRejectionReason rejectionReason)
    {
        ArgumentNullException.ThrowIfNull(nextState);
        // A default ImmutableArray would throw when enumerated below, so it is rejected first with
        // a clear message.
        if (effects.IsDefault)
        {
            throw new ArgumentException("Effects must be an initialized immutable array.", nameof(effects));
        }

        foreach (var effect in effects)
        {
            if (effect is null)
            {
                throw new ArgumentException("Effects cannot contain null values.", nameof(effects));
            }
        }

        // Casting an arbitrary integer to the enum would otherwise slip through and later hit the
        // coordinator's mapping switch.
        if (!Enum.IsDefined(rejectionReason))
        {
            throw new ArgumentOutOfRangeException(nameof(rejectionReason), rejectionReason, "Runtime rejection reason is not defined.");
        }

        // A rejected decision still carries a next state, but the coordinator never commits it;
        // effects are allowed only on acceptance.
        if (rejectionReason != MiniScenarioRuntimeRejectionReason.None && !effects.IsEmpty)
        {
            throw new ArgumentException("A rejected decision cannot contain effects.", nameof(effects));
        }

        NextState = nextState;
        Effects = effects;
        RejectionReason = rejectionReason;
    }

    public MiniScenarioRuntimeState NextState { get; }

    public ImmutableArray<MiniScenarioRuntimeEffect> Effects { get; }

    public MiniScenarioRuntimeRejectionReason RejectionReason { get; }

    /// <summary>
    /// None is the only accepting reason; every other defined value is a rejection.
    /// </summary>
    public bool IsAccepted => RejectionReason == MiniScenarioRuntimeRejectionReason.None;
}

internal sealed class MiniScenarioRuntimeEffect
{
    /// <summary>
    /// Shared singletons for the parameterless kinds, so repeated calls to one factory return the
    /// same instance, with CountdownSeconds null.
    /// </summary>
    private static readonly MiniScenarioRuntimeEffect StartRecordingEffect = new(
        MiniScenarioRuntimeEffectKind.StartRecording,
        null);
    private static readonly MiniScenarioRuntimeEffect StopRecordingEffect = new(
        MiniScenarioRuntimeEffectKind.StopRecording,
        null);
    private static readonly MiniScenarioRuntimeEffect RejectPublishedTakeEffect = new(
        MiniScenarioRuntimeEffectKind.RejectPublishedTake,
        null);
    private static readonly MiniScenarioRuntimeEffect ResetScrollEffect = new(
        MiniScenarioRuntimeEffectKind.ResetScroll,
        null);

    private MiniScenarioRuntimeEffect(MiniScenarioRuntimeEffectKind kind, int? countdownSeconds)
    {
        Kind = kind;
        CountdownSeconds = countdownSeconds;
    }

    public MiniScenarioRuntimeEffectKind Kind { get; }

    public int? CountdownSeconds { get; }

    public static MiniScenarioRuntimeEffect BeginCountdown(int countdownSeconds)
    {
        // Only 3, 5, 10 and 15 are allowed; 0, which the coordinator accepts as a countdown
        // choice, throws here.
        if (countdownSeconds != 3 && countdownSeconds != 5 && countdownSeconds != 10 && countdownSeconds != 15)
        {
            throw new ArgumentOutOfRangeException(
                nameof(countdownSeconds),
                countdownSeconds,
                "A countdown effect requires 3, 5, 10, or 15 seconds.");
        }

        return new MiniScenarioRuntimeEffect(MiniScenarioRuntimeEffectKind.BeginCountdown, countdownSeconds);
    }

    public static MiniScenarioRuntimeEffect StartRecording()
    {
        return StartRecordingEffect;
    }

    public static MiniScenarioRuntimeEffect StopRecording()
    {
        return StopRecordingEffect;
    }

    public static MiniScenarioRuntimeEffect RejectPublishedTake()
    {
        return RejectPublishedTakeEffect;
    }

    public static MiniScenarioRuntimeEffect ResetScroll()
    {
        return ResetScrollEffect;
    }
}

/// <summary>
/// Ties an effect to the take it was issued for; its generation and id are the pair the
/// coordinator's Report methods expect back.
/// </summary>
internal sealed class MiniScenarioRuntimeEffectEnvelope
{
    internal MiniScenarioRuntimeEffectEnvelope(
        long sessionGeneration,
        MiniTakeId takeId,
        MiniScenarioRuntimeEffect effect)
    {
        // A generation of 0 or less means no session, matching the positivity test in the
        // coordinator's TryGetTakeIdentity.
        if (sessionGeneration <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sessionGeneration),
                sessionGeneration,
                "An effect requires a positive session generation.");
        }

        ArgumentNullException.ThrowIfNull(takeId);
        ArgumentNullException.ThrowIfNull(effect);

        SessionGeneration = sessionGeneration;
        TakeId = takeId;
        Effect = effect;
    }

    internal long SessionGeneration { get; }

    internal MiniTakeId TakeId { get; }

    internal MiniScenarioRuntimeEffect Effect { get; }
}
