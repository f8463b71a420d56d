using System.Text.Json;
using CallaVia.Studio.Alice;
using CallaVia.Studio.Services.StreamDeck;
using Microsoft.Extensions.DependencyInjection;

namespace CallaVia.Studio.Services.Alice;

public sealed class StreamingControlAliceCommandHandler : AliceCommandHandlerBase
{
    public StreamingControlAliceCommandHandler(IServiceProvider services) : base(services) { }

    public override string Intent => "streaming.control";

    /// <summary>
    /// The studio only toggles, so the spoken start or stop is compared with the current state first;
    /// asking for the state it is already in changes nothing.
    /// </summary>
    public override Task<AliceCommandResult> ExecuteAsync(JsonElement slots, CancellationToken cancellationToken)
    {
        if (!TryAction(slots, out var action))
            return Task.FromResult(AliceCommandResult.Failure("Не указано действие с трансляцией", "INVALID_SLOTS"));
        if (ParseSwitch(action) is not { } start)
            return Task.FromResult(AliceCommandResult.Failure("Неизвестное действие с трансляцией", "INVALID_SLOTS"));

        var snapshot = Services.GetRequiredService<IStudioCommandDispatcher>().CurrentSnapshot;
        if (!snapshot.IsStreamingChanging && snapshot.IsStreaming == start)
            return Task.FromResult(AliceCommandResult.Success(start ? "Трансляция уже идёт" : "Трансляция не идёт"));

        return DispatchAsync(StreamDeckActionIds.ToggleStreaming, start ? "Трансляция начата" : "Трансляция остановлена", cancellationToken);
    }
}
