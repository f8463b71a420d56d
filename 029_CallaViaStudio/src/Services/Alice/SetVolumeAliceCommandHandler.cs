using System.Globalization;
using System.Text.Json;
using Avalonia.Threading;
using CallaVia.Studio.Alice;
using CallaVia.Studio.Audio;
using Microsoft.Extensions.DependencyInjection;

namespace CallaVia.Studio.Services.Alice;

public sealed class SetVolumeAliceCommandHandler : AliceCommandHandlerBase
{
    public SetVolumeAliceCommandHandler(IServiceProvider services) : base(services) { }

    public override string Intent => "volume.set";

    /// <summary>Sets the mixer's master fader from a "level" slot in percent (0–100).</summary>
    public override Task<AliceCommandResult> ExecuteAsync(JsonElement slots, CancellationToken cancellationToken)
    {
        if (!TryLevel(slots, out var level))
            return Task.FromResult(AliceCommandResult.Failure("Не указана громкость от 0 до 100", "INVALID_SLOTS"));

        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            Services.GetRequiredService<IAudioMixerService>().MasterVolume = (float)(level / 100.0);
            return AliceCommandResult.Success($"Громкость {level.ToString("0", CultureInfo.InvariantCulture)}%");
        }).GetTask();
    }

    /// <summary>A number or numeric text in the range 0–100; anything else fails.</summary>
    internal static bool TryLevel(JsonElement slots, out double level)
    {
        level = 0;
        if (slots.ValueKind != JsonValueKind.Object || !slots.TryGetProperty("level", out var value))
            return false;
        var parsed = value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetDouble(out level),
            JsonValueKind.String => double.TryParse(value.GetString()?.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out level),
            _ => false
        };
        return parsed && level is >= 0 and <= 100;
    }
}
