/*
 * Handles "light.control": parses an on/off action and an optional light group from the slots,
 * asks the light view model on the UI thread to switch that group, and turns the reported device
 * counts into a spoken result. Slot errors fail with INVALID_SLOTS; any device that did not
 * succeed fails the command with DEVICE_UNREACHABLE.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Alice;
using CallaVia.Studio.Core;
using CallaVia.Studio.Services.LightControl;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Alice;

public sealed class LightControlAliceCommandHandler : AliceCommandHandlerBase
{
    public LightControlAliceCommandHandler(IServiceProvider services) : base(services) { }

    public override string Intent => "light.control";

    public override async Task<AliceCommandResult> ExecuteAsync(JsonElement slots, CancellationToken cancellationToken)
    {
        if (!TryAction(slots, out var action))
            return AliceCommandResult.Failure("Не указано действие со светом", "INVALID_SLOTS");

        var enabled = action switch
        {
            "on" or "enable" or "включи" or "включить" => true,
            "off" or "disable" or "выключи" or "выключить" => false,
            _ => (bool?)null
        };
        if (enabled is null)
            return AliceCommandResult.Failure("Неизвестное действие со светом", "INVALID_SLOTS");

        if (!TryGroup(slots, out var role))
            return AliceCommandResult.Failure("Неизвестная группа света", "INVALID_SLOTS");

        cancellationToken.ThrowIfCancellationRequested();
        // The lambda returns the view model's task and InvokeAsync awaits it, so result is the
        // group outcome, not a task.
        var result = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var lights = Services.GetRequiredService<LightControlViewModel>();
            return lights.SetGroupStateAsync(role, enabled.Value, cancellationToken);
        });

        // Checked in order: empty group, total failure, partial failure; 3 targets with 2
        // successes gives the partial message.
        if (result.TargetCount == 0)
            return AliceCommandResult.Failure("В этой группе нет устройств", "DEVICE_UNREACHABLE");
        if (result.SuccessCount == 0)
            return AliceCommandResult.Failure("Устройства света недоступны", "DEVICE_UNREACHABLE");
        if (result.SuccessCount != result.TargetCount)
            return AliceCommandResult.Failure("Часть устройств света недоступна", "DEVICE_UNREACHABLE");

        return AliceCommandResult.Success(enabled.Value ? "Свет включён" : "Свет выключен");
    }

    /// <summary>
    /// A missing group slot is valid and leaves role null, meaning all groups; a non-string value
    /// or unknown name fails. Names are trimmed and lowercased, so " Фоновое " maps to Background.
    /// </summary>
    private static bool TryGroup(JsonElement slots, out LightRole? role)
    {
        role = null;
        if (!slots.TryGetProperty("group", out var value))
            return true;
        if (value.ValueKind != JsonValueKind.String)
            return false;

        var name = value.GetString()?.Trim().ToLowerInvariant() ?? "";
        role = name switch
        {
            "all" or "все" or "всё" or "весь" => null,
            "main" or "основной" or "основное" => LightRole.Main,
            "background" or "фоновый" or "фоновое" => LightRole.Background,
            "rim" or "контровой" or "контровое" => LightRole.Rim,
            _ => (LightRole)(-1)
        };
        // (LightRole)(-1) marks an unknown name; role still holds it when false is returned, so
        // callers must check the result.
        return role != (LightRole)(-1);
    }
}
