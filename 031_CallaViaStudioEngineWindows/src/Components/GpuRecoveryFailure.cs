/*
 * Records which GPU recovery phase failed for which participant, exposing the exception's full
 * type name, message and HResult.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

internal sealed record GpuRecoveryFailure(
    GpuRecoveryPhase Phase,
    string ParticipantId,
    Exception Exception)
{
    internal string ExceptionType => Exception.GetType().FullName
        ?? Exception.GetType().Name;
    internal string Message => Exception.Message;
    internal int HResult => Exception.HResult;
}
