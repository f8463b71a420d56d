/*
 * Timeout exception recording which GPU recovery participant overran which phase deadline,
 * exposing all three values to callers.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// The message prints milliseconds with up to three decimals, dropping trailing zeros: 250 ms shows
/// "250" and 12.3456 ms shows "12.346".
/// </summary>
internal sealed class GpuRecoveryPhaseTimeoutException(
    string participantId,
    GpuRecoveryPhase phase,
    TimeSpan deadline)
    : TimeoutException($"GPU recovery participant '{participantId}' exceeded its {deadline.TotalMilliseconds:0.###} ms {phase} deadline.")
{
    internal string ParticipantId { get; } = participantId;

    internal GpuRecoveryPhase Phase { get; } = phase;

    internal TimeSpan Deadline { get; } = deadline;
}
