/*
 * Runs an action and, if it throws, runs the rollback, records both failures and calls
 * ThrowIfFailed; if that returns, the original exception is rethrown unchanged.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Commands;

internal static class TransactionalHistoryCommand
{
    internal static void Apply(Action apply, Action rollback)
    {
        try { apply(); }
        catch (Exception primary)
        {
            ContentNotificationDispatch failures = default;
            failures.Record(primary);
            try { rollback(); }
            catch (Exception rollbackFailure) { failures.Record(rollbackFailure); }
            failures.ThrowIfFailed();
            throw;
        }
    }
}
