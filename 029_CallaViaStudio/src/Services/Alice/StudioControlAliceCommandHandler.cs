/*
 * Handles "studio.control": switches every light group on or off through the light view model and,
 * only if all targeted devices succeed, returns a success carrying an AfterResponseSent callback
 * that applies the studio state on the UI thread. Turning off requests application shutdown;
 * turning on brings the main window forward. ExecuteAsync itself changes no window state; that
 * happens only when the callback is invoked.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Alice;
using CallaVia.Studio.Core;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services.Alice;

public sealed class StudioControlAliceCommandHandler : AliceCommandHandlerBase
{
    private readonly Action<bool> _applyState;

    public StudioControlAliceCommandHandler(IServiceProvider services)
        : this(services, ApplyState)
    {
    }

    /// <summary>
    /// Lets code in the assembly pass its own state action in place of ApplyState, which otherwise
    /// needs a running desktop application.
    /// </summary>
    internal StudioControlAliceCommandHandler(IServiceProvider services, Action<bool> applyState) : base(services)
    {
        _applyState = applyState;
    }

    public override string Intent => "studio.control";

    public override async Task<AliceCommandResult> ExecuteAsync(JsonElement slots, CancellationToken cancellationToken)
    {
        if (!TryAction(slots, out var action))
            return AliceCommandResult.Failure("Не указано действие со студией", "INVALID_SLOTS");

        var enabled = action switch
        {
            "on" or "enable" or "включи" or "включить" => true,
            "off" or "disable" or "выключи" or "выключить" => false,
            _ => (bool?)null
        };
        if (enabled is null)
            return AliceCommandResult.Failure("Неизвестное действие со студией", "INVALID_SLOTS");

        cancellationToken.ThrowIfCancellationRequested();
        var result = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var lights = Services.GetRequiredService<LightControlViewModel>();
            return lights.SetGroupStateAsync(null, enabled.Value, cancellationToken);
        });

        // Checked again after the lights switch so a command cancelled meanwhile does not report
        // success.
        cancellationToken.ThrowIfCancellationRequested();
        // Any shortfall fails and leaves the studio as it is; with no devices both counts are 0,
        // so the command still succeeds.
        if (result.SuccessCount != result.TargetCount)
            return AliceCommandResult.Failure("Студия остаётся открытой: часть устройств света недоступна", "DEVICE_UNREACHABLE");

        return AliceCommandResult.Success(enabled.Value ? "Студия включена" : "Свет выключен, завершаю работу студии") with
        {
            AfterResponseSent = token => Dispatcher.UIThread.InvokeAsync(() =>
            {
                token.ThrowIfCancellationRequested();
                _applyState(enabled.Value);
            }).GetTask()
        };
    }

    /// <summary>
    /// Does nothing outside a classic desktop lifetime. Off requests shutdown; on restores a
    /// minimized main window, then shows and activates it, if one exists.
    /// </summary>
    private static void ApplyState(bool enabled)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return;

        if (!enabled)
        {
            App.RequestShutdown(lifetime, "ApplyState");
            return;
        }

        var window = lifetime.MainWindow;
        if (window is null)
            return;
        if (window.WindowState == Avalonia.Controls.WindowState.Minimized)
            window.WindowState = Avalonia.Controls.WindowState.Normal;
        window.Show();
        window.Activate();
    }
}
