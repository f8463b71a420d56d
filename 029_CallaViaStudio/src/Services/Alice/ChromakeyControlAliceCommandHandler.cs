/*
 * Handles the "chromakey.control" intent: maps an on/off action from the slots to a bool and sets
 * the chromakey control service's enabled state on the UI thread, answering with a spoken
 * confirmation. A missing or unknown action fails with INVALID_SLOTS.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Alice;
using CallaVia.Studio.Core;
using CallaVia.Studio.Services.CameraSources;

namespace CallaVia.Studio.Services.Alice;

public sealed class ChromakeyControlAliceCommandHandler : AliceCommandHandlerBase
{
    public ChromakeyControlAliceCommandHandler(IServiceProvider services) : base(services) { }

    public override string Intent => "chromakey.control";

    public override Task<AliceCommandResult> ExecuteAsync(JsonElement slots, CancellationToken cancellationToken)
    {
        if (!TryAction(slots, out var action))
            return Task.FromResult(AliceCommandResult.Failure("Не указано действие с хромакеем", "INVALID_SLOTS"));

        // Both English and Russian verbs map to the same flag; unmatched words yield null.
        var enabled = action switch
        {
            "on" or "enable" or "включи" or "включить" => true,
            "off" or "disable" or "выключи" or "выключить" => false,
            _ => (bool?)null
        };
        if (enabled is null)
            return Task.FromResult(AliceCommandResult.Failure("Неизвестное действие с хромакеем", "INVALID_SLOTS"));

        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The token is checked again once the queued call actually runs on the UI thread; a
            // throw here faults the task returned by GetTask.
            cancellationToken.ThrowIfCancellationRequested();
            var chromakey = Services.GetRequiredService<ChromakeyControlService>();
            chromakey.SetEnabled(enabled.Value);
            return AliceCommandResult.Success(enabled.Value ? "Хромакей включён" : "Хромакей выключен");
        }).GetTask();
    }
}
