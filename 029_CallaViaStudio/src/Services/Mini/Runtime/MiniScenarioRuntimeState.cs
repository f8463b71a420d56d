/*
 * Holds the Mini runtime's scenario session state and take lifecycle state as one immutable value,
 * together with high-water marks for the last scenario and take generations and a per-take receipt
 * inventory. Each transition method returns a new instance, and the private constructor checks the
 * invariants on every build. Generations are non-negative, an open scenario's snapshot generation
 * equals the scenario mark, and a non-idle take owns the current take generation and appears in
 * the inventory. Take ids are only ever added, never removed, so a used id cannot start another
 * take, and receipts can be recorded only against the current take generation.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Domain.Mini.Takes;

namespace CallaVia.Studio.Services.Mini.Runtime;

internal sealed partial class MiniScenarioRuntimeState
{
    /// <summary>
    /// The receipt flags are bits in one byte per take id, so both can be held at once: 0 means
    /// none, 1 publication, 2 rejection and 3 both.
    /// </summary>
    private const byte PublicationReceipt = 1 << 0;
    private const byte RejectionReceipt = 1 << 1;

    /// <summary>
    /// The starting point is a closed session, an idle take, both marks at 0 and no take ids used.
    /// </summary>
    public static MiniScenarioRuntimeState Initial { get; } = new(
        ScenarioSessionState.Closed,
        MiniTakeLifecycleState.Idle,
        0,
        0,
        ImmutableDictionary<MiniTakeId, byte>.Empty);

    private readonly long _lastScenarioGeneration;
    private readonly long _lastTakeGeneration;
    private readonly ImmutableDictionary<MiniTakeId, byte> _takeReceipts;

    private MiniScenarioRuntimeState(
        ScenarioSessionState scenario,
        MiniTakeLifecycleState take,
        long lastScenarioGeneration,
        long lastTakeGeneration,
        ImmutableDictionary<MiniTakeId, byte> takeReceipts)
    {
        ArgumentNullException.ThrowIfNull(scenario);
        ArgumentNullException.ThrowIfNull(take);
        ArgumentNullException.ThrowIfNull(takeReceipts);
        if (lastScenarioGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(lastScenarioGeneration),
                lastScenarioGeneration,
                "Last scenario generation cannot be negative.");
        }

        // Example: a snapshot with generation 5 requires lastScenarioGeneration 5; a scenario
        // without a snapshot skips this check.
        if (scenario.Snapshot is not null &&
            lastScenarioGeneration != scenario.Snapshot.Generation)
        {
            throw new ArgumentException(
                "An open scenario must own the latest session generation.",
                nameof(lastScenarioGeneration));
        }

        if (lastTakeGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(lastTakeGeneration),
                lastTakeGeneration,
                "Last take generation cannot be negative.");
        }

        // An idle take is exempt from both take checks, which lets Initial exist with an empty
        // inventory.
        if (take.Phase != MiniTakePhase.Idle &&
            take.SessionGeneration != lastTakeGeneration)
        {
            throw new ArgumentException(
                "The active take must own the latest take generation.",
                nameof(take));
        }

        if (take.Phase != MiniTakePhase.Idle &&
            !takeReceipts.ContainsKey(take.TakeId))
        {
            throw new ArgumentException(
                "An active take must be present in the runtime identity inventory.",
                nameof(takeReceipts));
        }

        Scenario = scenario;
        Take = take;
        _lastScenarioGeneration = lastScenarioGeneration;
        _lastTakeGeneration = lastTakeGeneration;
        _takeReceipts = takeReceipts;
    }

    public ScenarioSessionState Scenario { get; }

    public MiniTakeLifecycleState Take { get; }

    internal bool HasPublicationReceipt(
        long generation,
        MiniTakeId takeId)
    {
        ArgumentNullException.ThrowIfNull(takeId);
        // A receipt from an older take generation reads as absent even though its bits remain
        // stored.
        return generation == _lastTakeGeneration &&
               _takeReceipts.TryGetValue(takeId, out byte receipt) &&
               (receipt & PublicationReceipt) != 0;
    }

    internal bool HasRejectionReceipt(
        long generation,
        MiniTakeId takeId)
    {
        ArgumentNullException.ThrowIfNull(takeId);
        return generation == _lastTakeGeneration &&
               _takeReceipts.TryGetValue(takeId, out byte receipt) &&
               (receipt & RejectionReceipt) != 0;
    }

    internal bool HasUsedTakeId(MiniTakeId takeId)
    {
        ArgumentNullException.ThrowIfNull(takeId);
        return _takeReceipts.ContainsKey(takeId);
    }

    internal bool IsNewScenarioGeneration(long generation)
        => generation > _lastScenarioGeneration;

    internal bool IsNewTakeGeneration(long generation)
        => generation > _lastTakeGeneration;

    /// <summary>
    /// Generation 0 is never current, so the Initial state reports no current take generation.
    /// </summary>
    internal bool IsCurrentTakeGeneration(long generation)
        => generation > 0 && generation == _lastTakeGeneration;

    internal MiniScenarioRuntimeState OpenSession(
        ScenarioSessionState scenario)
    {
        ArgumentNullException.ThrowIfNull(scenario);
        ScenarioSessionSnapshot snapshot = scenario.Snapshot ?? throw new ArgumentException(
            "An opened session requires a snapshot.",
            nameof(scenario));
        // Example: with the mark at 4, opening generation 5 succeeds and moves the mark to 5,
        // while opening 4 or 3 throws.
        if (!IsNewScenarioGeneration(snapshot.Generation))
        {
            throw new ArgumentOutOfRangeException(
                nameof(scenario),
                "Opened session generation must advance the high-water mark.");
        }

        // Opening a session keeps the current take state, the take mark and the inventory.
        return new(
            scenario,
            Take,
            snapshot.Generation,
            _lastTakeGeneration,
            _takeReceipts);
    }

    /// <summary>
    /// Closing keeps the scenario mark, so a later open must still use a higher generation than any
    /// opened before.
    /// </summary>
    internal MiniScenarioRuntimeState CloseSession()
        => new(
            ScenarioSessionState.Closed,
            Take,
            _lastScenarioGeneration,
            _lastTakeGeneration,
            _takeReceipts);

    /// <summary>
    /// A plain transition changes neither mark nor the inventory; the constructor still rejects a
    /// non-idle take whose generation or id does not match.
    /// </summary>
    internal MiniScenarioRuntimeState Transition(
        ScenarioSessionState scenario,
        MiniTakeLifecycleState take)
        => new(
            scenario,
            take,
            _lastScenarioGeneration,
            _lastTakeGeneration,
            _takeReceipts);

    internal MiniScenarioRuntimeState TransitionStartingTake(
        ScenarioSessionState scenario,
        MiniTakeLifecycleState take,
        MiniTakeId takeId)
    {
        ArgumentNullException.ThrowIfNull(takeId);
        {
            if (take.SessionGeneration is not { } generation)
            {
                throw new ArgumentException(
                    "A starting take requires a generation.",
                    nameof(take));
            }

            // The generation may equal the current mark or exceed it; example: with the mark at 3,
            // generation 3 or 4 is accepted and 2 throws.
            if (!IsNewTakeGeneration(generation) &&
                generation != _lastTakeGeneration)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(take),
                    "A take generation cannot move backwards.");
            }

            ImmutableDictionary<MiniTakeId, byte> receipts = _takeReceipts;
            // The id check covers every id ever started along this chain of states, not just the
            // active take.
            if (receipts.ContainsKey(takeId))
            {
                throw new ArgumentException(
                    "A take identifier cannot be reused within one runtime lifetime.",
                    nameof(takeId));
            }

            // The new id enters the inventory with no receipt bits, and the take mark moves to the
            // take's generation.
            return new(
                scenario,
                take,
                _lastScenarioGeneration,
                generation,
                receipts.Add(takeId, 0));
        }
    }

    internal MiniScenarioRuntimeState TransitionWithPublicationReceipt(
        ScenarioSessionState scenario,
        MiniTakeLifecycleState take,
        long generation,
        MiniTakeId takeId)
    {
        ArgumentNullException.ThrowIfNull(takeId);
        ImmutableDictionary<MiniTakeId, byte> receipts = AddReceipt(
            generation,
            takeId,
            PublicationReceipt);
        return new(
            scenario,
            take,
            _lastScenarioGeneration,
            _lastTakeGeneration,
            receipts);
    }

    internal MiniScenarioRuntimeState TransitionWithRejectionReceipt(
        ScenarioSessionState scenario,
        MiniTakeLifecycleState take,
        long generation,
        MiniTakeId takeId)
    {
        ArgumentNullException.ThrowIfNull(takeId);
        ImmutableDictionary<MiniTakeId, byte> receipts = AddReceipt(
            generation,
            takeId,
            RejectionReceipt);
        return new(
            scenario,
            take,
            _lastScenarioGeneration,
            _lastTakeGeneration,
            receipts);
    }

    /// <summary>
    /// Throws unless the generation is the current take mark and the id is already in the
    /// inventory; otherwise it ORs the flag in, so recording the same receipt twice leaves the byte
    /// unchanged. Example: an existing 1 combined with RejectionReceipt gives 3.
    /// </summary>
    private ImmutableDictionary<MiniTakeId, byte> AddReceipt(
        long generation,
        MiniTakeId takeId,
        byte receipt)
    {
        if (generation != _lastTakeGeneration ||
            !_takeReceipts.TryGetValue(takeId, out byte existing))
        {
            throw new InvalidOperationException(
                "A completion receipt requires the exact current take generation and a used take identity.");
        }

        return _takeReceipts.SetItem(takeId, (byte)(existing | receipt));
    }

    /// <summary>
    /// Builds an inventory holding only the given take's id with no receipt bits, or an empty one
    /// when the take or its id is null.
    /// </summary>
    private static ImmutableDictionary<MiniTakeId, byte> CreateInitialReceipts(
        MiniTakeLifecycleState take)
    {
        MiniTakeId? takeId = take?.TakeId;
        return takeId is null
            ? ImmutableDictionary<MiniTakeId, byte>.Empty
            : ImmutableDictionary<MiniTakeId, byte>.Empty.Add(takeId, 0);
    }
}

/// <summary>
/// Pairs the result of a take command with the effect envelopes it produced.
/// </summary>
internal sealed class MiniScenarioRuntimeTakeTransition
{
    internal MiniScenarioRuntimeTakeTransition(
        MiniTakeCommandResult result,
        ImmutableArray<MiniScenarioRuntimeEffectEnvelope> effects)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A default ImmutableArray wraps no array and throws on most use, so it is refused here;
        // an empty array is accepted.
        if (effects.IsDefault)
        {
            throw new ArgumentException(
                "Effect envelopes must be an initialized immutable array.",
                nameof(effects));
        }

        Result = result;
        Effects = effects;
    }

    internal MiniTakeCommandResult Result { get; }

    internal ImmutableArray<MiniScenarioRuntimeEffectEnvelope> Effects { get; }
}
