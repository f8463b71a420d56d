/*
 * Maps intent names to command handlers and runs the handler that matches an incoming intent.
 * Every outcome, including an unknown intent, cancellation or a handler exception, becomes an
 * AliceCommandResult, so callers never see a handler's exception. Handlers are indexed once in the
 * constructor, and lookup is case-sensitive ordinal.
 */
using System.Text.Json;

namespace CallaVia.Studio.Alice;

public sealed class AliceCommandRegistry
{
    private readonly Dictionary<string, IAliceCommandHandler> _handlers =
        new(StringComparer.Ordinal);

    public AliceCommandRegistry(IEnumerable<IAliceCommandHandler> handlers)
    {
        ArgumentNullException.ThrowIfNull(handlers);
        foreach (var handler in handlers)
        {
            // Null entries are skipped, and a second handler with the same intent under ordinal
            // comparison aborts construction.
            if (handler is null) continue;
            if (!_handlers.TryAdd(handler.Intent, handler))
                throw new ArgumentException(
                    $"Дублирующийся Alice intent '{handler.Intent}'",
                    nameof(handlers));
        }
    }

    /// <summary>
    /// Each read returns a fresh sorted copy, so callers cannot change the registry through it.
    /// </summary>
    public IReadOnlyList<string> AvailableIntents =>
        _handlers.Keys.OrderBy(static intent => intent, StringComparer.Ordinal).ToArray();

    public async Task<AliceCommandResult> ExecuteAsync(
        string intent,
        JsonElement slots,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(intent) ||
            !_handlers.TryGetValue(intent, out var handler))
        {
            return AliceCommandResult.Failure(
                "Команда не поддерживается",
                "UNKNOWN_INTENT");
        }
        try
        {
            return await handler.ExecuteAsync(slots, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (
            cancellationToken.IsCancellationRequested)
        {
            // Only cancellation requested through the caller's token counts as CANCELLED; an
            // OperationCanceledException raised by a handler on its own falls through to
            // EXECUTION_FAILED.
            return AliceCommandResult.Failure("Команда отменена", "CANCELLED");
        }
        catch (Exception)
        {
            // Враждебный пользовательский скрипт не должен раскрывать внутренние
            // детали в телеметрию/ошибку облака.
            return AliceCommandResult.Failure(
                "Не удалось выполнить команду",
                "EXECUTION_FAILED");
        }
    }
}
