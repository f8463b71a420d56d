/*
 * Pairs a lifecycle state snapshot with a rejection reason, where None means the command was
 * accepted. Instances come only from the two factories: Accepted fixes the reason to None and
 * Rejected refuses None, so IsAccepted always agrees with the factory that built the result.
 */
namespace CallaVia.Studio.Domain.Mini.Takes;

/// <summary>
/// Outcome of one mini recording lifecycle command and its immutable resulting diagnostic state.
/// </summary>
public sealed class MiniTakeCommandResult
{
    private MiniTakeCommandResult(
        MiniTakeLifecycleState state,
        MiniTakeRejectionReason rejectionReason)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Enum.IsDefined rejects values cast from integers outside the declared members, such as
        // (MiniTakeRejectionReason)99.
        if (!Enum.IsDefined(rejectionReason))
        {
            throw new ArgumentOutOfRangeException(
                nameof(rejectionReason),
                rejectionReason,
                "Take rejection reason is not defined.");
        }

        State = state;
        RejectionReason = rejectionReason;
    }

    public MiniTakeLifecycleState State { get; }

    public MiniTakeRejectionReason RejectionReason { get; }

    public bool IsAccepted => RejectionReason == MiniTakeRejectionReason.None;

    public static MiniTakeCommandResult Accepted(MiniTakeLifecycleState state) =>
        new(state, MiniTakeRejectionReason.None);

    public static MiniTakeCommandResult Rejected(
        MiniTakeLifecycleState state,
        MiniTakeRejectionReason rejectionReason)
    {
        // Without this check, Rejected called with None would produce a result whose IsAccepted is
        // true.
        if (rejectionReason == MiniTakeRejectionReason.None)
        {
            throw new ArgumentException(
                "A rejected take command requires a rejection reason.",
                nameof(rejectionReason));
        }

        return new(state, rejectionReason);
    }
}
