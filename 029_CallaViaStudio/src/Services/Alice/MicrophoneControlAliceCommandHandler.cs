using System.Text.Json;
using Avalonia.Threading;
using CallaVia.Studio.Alice;
using CallaVia.Studio.Audio;
using Microsoft.Extensions.DependencyInjection;

namespace CallaVia.Studio.Services.Alice;

public sealed class MicrophoneControlAliceCommandHandler : AliceCommandHandlerBase
{
    public MicrophoneControlAliceCommandHandler(IServiceProvider services) : base(services) { }

    public override string Intent => "microphone.control";

    /// <summary>Mutes or unmutes every microphone channel of the mixer.</summary>
    public override Task<AliceCommandResult> ExecuteAsync(JsonElement slots, CancellationToken cancellationToken)
    {
        if (!TryAction(slots, out var action))
            return Task.FromResult(AliceCommandResult.Failure("Не указано действие с микрофоном", "INVALID_SLOTS"));

        var enabled = action switch
        {
            "unmute" or "включи звук" => true,
            "mute" or "заглуши" or "отключи" => false,
            _ => ParseSwitch(action)
        };
        if (enabled is null)
            return Task.FromResult(AliceCommandResult.Failure("Неизвестное действие с микрофоном", "INVALID_SLOTS"));

        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var mixer = Services.GetRequiredService<IAudioMixerService>();
            var microphones = mixer.Channels.Where(channel => channel.Kind == AudioChannelKind.Microphone).ToList();
            if (microphones.Count == 0)
                return AliceCommandResult.Failure("Микрофон не подключён", "DEVICE_UNREACHABLE");
            foreach (var microphone in microphones)
                microphone.Muted = !enabled.Value;
            return AliceCommandResult.Success(enabled.Value ? "Микрофон включён" : "Микрофон выключен");
        }).GetTask();
    }
}
