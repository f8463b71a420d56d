/*
 * Defines the value types a scenario session passes around: a teleprompter offset, a snapshot
 * pairing a document with a generation number, the session state built from these, and the result
 * of a session command. Each constructor validates its input and throws, so no invalid instance
 * can exist. A state with no snapshot stands for a closed session and must sit at the start
 * position. A command result always carries the state, and it counts as accepted only when its
 * rejection reason is None.
 */
namespace CallaVia.Studio.Domain.Mini.Scenarios;

public readonly record struct ScenarioTeleprompterPosition
    : IEquatable<ScenarioTeleprompterPosition>
{
    private readonly double offset;

    public ScenarioTeleprompterPosition(double offset)
    {
        // IsFinite rejects NaN and both infinities before the sign check.
        if (!double.IsFinite(offset) || offset < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(offset),
                offset,
                "Teleprompter position must be finite and nonnegative.");
        }

        this.offset = offset;
    }

    /// <summary>
    /// The default struct has offset 0, so Start and new ScenarioTeleprompterPosition(0) are equal.
    /// </summary>
    public static ScenarioTeleprompterPosition Start => default;

    public double Offset => offset;
}

public sealed class ScenarioSessionSnapshot
{
    public ScenarioSessionSnapshot(long generation, ScenarioDocument document)
    {
        // Zero and negative generations are rejected, so every snapshot has a generation of at
        // least 1.
        if (generation <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(generation),
                generation,
                "Session generation must be positive.");
        }

        ArgumentNullException.ThrowIfNull(document);
        Generation = generation;
        Document = document;
    }

    public long Generation { get; }

    public ScenarioDocument Document { get; }
}

public sealed class ScenarioSessionState
{
    public ScenarioSessionState(
        ScenarioSessionSnapshot? snapshot,
        ScenarioTeleprompterPosition position)
    {
        // A closed session, meaning one with no snapshot, must be at the start position; an open
        // session may be at any position.
        if (snapshot is null && position != ScenarioTeleprompterPosition.Start)
        {
            throw new ArgumentException(
                "A closed scenario session cannot have a teleprompter position.",
                nameof(position));
        }

        Snapshot = snapshot;
        Position = position;
    }

    /// <summary>
    /// A shared instance of the closed state, with no snapshot and the start position.
    /// </summary>
    public static ScenarioSessionState Closed { get; } = new(
        snapshot: null,
        position: ScenarioTeleprompterPosition.Start);

    public ScenarioSessionSnapshot? Snapshot { get; }

    public ScenarioTeleprompterPosition Position { get; }
}

public sealed class ScenarioSessionCommandResult
{
    private ScenarioSessionCommandResult(
        ScenarioSessionState state,
        ScenarioSessionRejectionReason rejectionReason)
    {
        ArgumentNullException.ThrowIfNull(state);
        // This rejects values cast from integers that are not declared members of the enum.
        if (!Enum.IsDefined(rejectionReason))
        {
            throw new ArgumentOutOfRangeException(
                nameof(rejectionReason),
                rejectionReason,
                "Scenario session rejection reason is not defined.");
        }

        State = state;
        RejectionReason = rejectionReason;
    }

    public ScenarioSessionState State { get; }

    public ScenarioSessionRejectionReason RejectionReason { get; }

    /// <summary>
    /// Accepted and Rejected are the only factories, and Rejected refuses None, so this is true
    /// exactly for results made by Accepted.
    /// </summary>
    public bool IsAccepted => RejectionReason == ScenarioSessionRejectionReason.None;

    public static ScenarioSessionCommandResult Accepted(ScenarioSessionState state) =>
        new(state, ScenarioSessionRejectionReason.None);

    public static ScenarioSessionCommandResult Rejected(
        ScenarioSessionState state,
        ScenarioSessionRejectionReason rejectionReason)
    {
        if (rejectionReason == ScenarioSessionRejectionReason.None)
        {
            throw new ArgumentException(
                "A rejected scenario session command requires a rejection reason.",
                nameof(rejectionReason));
        }

        return new ScenarioSessionCommandResult(state, rejectionReason);
    }
}
