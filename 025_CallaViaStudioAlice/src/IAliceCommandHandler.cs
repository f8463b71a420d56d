/*
 * Contract for a handler that executes one intent from its JSON slots.
 */
using System.Text.Json;

namespace CallaVia.Studio.Alice;

public interface IAliceCommandHandler
{
    string Intent { get; }

    Task<AliceCommandResult> ExecuteAsync(JsonElement slots, CancellationToken cancellationToken);
}
