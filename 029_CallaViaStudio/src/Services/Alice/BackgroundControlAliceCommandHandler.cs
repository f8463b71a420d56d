/*
 * Handles the "background.control" intent: reads an on/off action from the slots and sets the
 * enabled state of the chromakey control service on the UI thread, returning a spoken
 * confirmation. A missing or unknown action fails with INVALID_SLOTS without touching the service.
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

public sealed class BackgroundControlAliceCommandHandler : AliceCommandHandlerBase
{
    public BackgroundControlAliceCommandHandler(IServiceProvider services) : base(services) { }

    public override string Intent => "background.control";

    public override Task<AliceCommandResult> ExecuteAsync(JsonElement slots, CancellationToken cancellationToken)
    {
        if (!TryAction(slots, out var action))
            return Task.FromResult(AliceCommandResult.Failure("Не указано действие с заменой фона", "INVALID_SLOTS"));

        // English and Russian verbs are accepted; any other word becomes null and is rejected
        // below.
        var enabled = action switch
        {
            "on" or "enable" or "включи" or "включить" => true,
            "off" or "disable" or "выключи" or "выключить" => false,
            _ => (bool?)null
        };
        if (enabled is null)
            return Task.FromResult(AliceCommandResult.Failure("Неизвестное действие с заменой фона", "INVALID_SLOTS"));

        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Checked on the UI thread because the token may be cancelled while the call waits in
            // the dispatcher queue; a throw here faults the returned task.
            cancellationToken.ThrowIfCancellationRequested();
            var chromakey = Services.GetRequiredService<ChromakeyControlService>();
            chromakey.SetEnabled(enabled.Value);
            return AliceCommandResult.Success(enabled.Value ? "Замена фона включена" : "Замена фона выключена");
        }).GetTask();
    }
}
